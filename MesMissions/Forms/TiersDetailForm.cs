/*
 * Shows a dialog that creates or edits one third party: its type, name, address, HTML comments,
 * payment delay, attached files and contacts. The constructor builds a scrolling body of cards and
 * an action bar. On Load, the type list is filled and the record (or creation defaults) is loaded
 * into the fields. Only then are the change handlers wired, so loading never counts as an edit.
 * Appliquer validates and saves, and the first save gives the record an id, which turns on
 * contacts and files. Closing asks about unsaved edits and reports OK whenever a save happened, so
 * the caller can read IdTiersEnregistre.
 */
using MesMissions.Controls;
using MesMissions.Core;
using MesMissions.Data;
using MesMissions.Models;
using MesMissions.Ui;
using MesMissions.Ui.Controls;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace MesMissions.Forms;

/// <summary>Fiche d'un tiers : identité, facturation, commentaires et contacts.</summary>
public class TiersDetailForm : Form
{
   /// <summary>
   /// Zero or less means the record has not been saved yet. Appliquer replaces it with the saved
   /// id, and the title, contact and file logic all branch on it.
   /// </summary>
   private long _idTiers;
   /// <summary>
   /// Set to true by any field's change handler and cleared after loading and after each save.
   /// FormClosing reads it to decide whether to ask about saving.
   /// </summary>
   private bool _modificationEnCours;

   private readonly TiersRepository _depotTiers = new();
   private readonly ContactRepository _depotContacts = new();
   private readonly ParametreRepository _parametres = new();
   private readonly ChampListe _type = new() { Libelle = "Type" };
   private readonly ChampTexte _libelle = new() { Libelle = "Libellé" };
   private readonly ChampTexte _adresse = new() { Libelle = "Adresse", MultiLignes = true };
   private readonly HtmlEditor _commentaires = new();
   private readonly ChampDelaiReglement _delaiReglement = new();
   private readonly DataGridView _grilleContacts = new();
   private readonly Label _resumeContacts = new();
   private readonly Panel _corps = new();
   private readonly PanneauFichiers _fichiers = new() { Dock = DockStyle.Fill };

   /// <summary>
   /// Height of one row of fields. Ligne gives each field 10 pixels less, so a 60 row holds
   /// 50-pixel fields with a gap below.
   /// </summary>
   private const int HauteurLigne = 60;
   /// <summary>Délai de règlement proposé pour un tiers créé : 30 jours.</summary>
   private const int DelaiCreationTiers = 30;
   /// <summary>
   /// Number of text lines the comments card is sized for. It is used both when the card is built
   /// and whenever the editor's minimum height changes.
   /// </summary>
   private const int LignesCommentaire = 4;

   private readonly string _libelleParDefaut;

   /// <param name="idTiers">0 pour une création, l'identifiant pour une modification.</param>
   /// <param name="libelleParDefaut">Proposé comme libellé d'un nouveau tiers.</param>
   public TiersDetailForm(long idTiers = 0, string libelleParDefaut = "")
   {
      _idTiers = idTiers;
      // Must not be null, since Trim is called on it directly.
      _libelleParDefaut = libelleParDefaut.Trim();
      Width = 900;
      Height = 960;
      MinimumSize = new Size(800, 640);
      StartPosition = FormStartPosition.CenterParent;

      // Later-added controls are docked first, so the bar keeps its edge and the filling body
      // takes only the space that remains.
      Controls.Add(ConstruireCorps());
      Controls.Add(ConstruireBarreActions());

      Ui.Theme.Appliquer(this);
      MenuIa.Poser(_commentaires, this);

      // The type list is filled before the record loads so the stored type code can be selected.
      // The file panel is bound to the current id, which is 0 for a creation; Appliquer binds it
      // again after the first save.
      Load += (_, _) => { ChargerListes(); ChargerTiers(); _fichiers.Definir("TIERS", _idTiers); };
      // Once the form is visible, the body is scrolled back to the top so the view opens on the
      // Identity card.
      Shown += (_, _) => _corps.AutoScrollPosition = Point.Empty;
      FormClosing += TiersDetailForm_FormClosing;
   }

   /// <summary>Dernier tiers enregistré — permet à l'appelant de le sélectionner.</summary>
   public long IdTiersEnregistre { get; private set; }

   /// <summary>Corps défilant : les cartes sont ancrées en haut, la dernière ajoutée apparaît en premier.</summary>
   private Control ConstruireCorps()
   {
      _corps.Dock = DockStyle.Fill;
      _corps.AutoScroll = true;
      _corps.Padding = new Padding(10);
      // All cards dock Top and the last one added ends up topmost. This reverse order therefore
      // shows Identity, Billing, Comments, Contacts and Files from top to bottom.
      _corps.Controls.Add(ConstruireFichiers());
      _corps.Controls.Add(ConstruireContacts());
      _corps.Controls.Add(ConstruireCommentaires());
      _corps.Controls.Add(ConstruireFacturation());
      _corps.Controls.Add(ConstruireIdentite());
      return _corps;
   }

   /// <summary>Documents joints au tiers — voir <see cref="PanneauFichiers"/>.</summary>
   private Control ConstruireFichiers()
   {
      var carte = NouvelleCarte("Fichiers", 250);
      carte.Controls.Add(_fichiers);
      return carte;
   }

   /// <summary>Carte d'une section du formulaire, dont la hauteur couvre son cadre et son titre.</summary>
   private static Carte NouvelleCarte(string titre, int hauteurContenu) =>
      new() { Titre = titre, Dock = DockStyle.Top, Height = Carte.Hauteur(titre, hauteurContenu) };

   /// <summary>Ligne de champs posés côte à côte, chacun avec sa largeur.</summary>
   private static Control Ligne(int hauteur, params (Control Champ, int Largeur)[] champs)
   {
      var ligne = new Panel { Dock = DockStyle.Top, Height = hauteur };
      // Fields are placed left to right with a 10-pixel gap. For example, (_libelle, 480) and
      // (_type, 260) at height 60 put the name at x=0, 480×50, and the type at x=490, 260×50.
      int x = 0;
      foreach (var (champ, largeur) in champs)
      {
         // Only the width and height matter here; x is accumulated and y stays at 0 inside the row
         // panel.
         champ.SetBounds(x, 0, largeur, hauteur - 10);
         ligne.Controls.Add(champ);
         x += largeur + 10;
      }
      return ligne;
   }

   /// <summary>Section Identité : libellé, type et adresse, avec un bouton d'ouverture cartographique.</summary>
   private Control ConstruireIdentite()
   {
      var carte = NouvelleCarte("Identité", 180);

      var adresse = new Panel { Dock = DockStyle.Top, Height = 120 };
      // The address field is 560 wide, so the map button at x=570 sits just to its right.
      _adresse.SetBounds(0, 0, 560, 110);

      var ouvrirCarte = new BoutonMaterial { Text = "Voir sur la carte", Variante = VarianteBouton.Contour, Location = new Point(570, 18) };
      ouvrirCarte.Click += (_, _) => OuvrirCarte();

      adresse.Controls.Add(_adresse);
      adresse.Controls.Add(ouvrirCarte);

      carte.Controls.Add(adresse);
      // Added after the address panel, so this row docks above it: name and type come first, then
      // the address.
      carte.Controls.Add(Ligne(HauteurLigne, (_libelle, 480), (_type, 260)));
      return carte;
   }

   /// <summary>Section Facturation : délai de règlement.</summary>
   private Control ConstruireFacturation()
   {
      var carte = NouvelleCarte("Facturation", HauteurLigne);
      carte.Controls.Add(Ligne(HauteurLigne, (_delaiReglement, 530)));
      return carte;
   }

   private Control ConstruireCommentaires()
   {
      // The card height is worked out from the editor's height for four lines, plus the card frame
      // and title.
      var carte = NouvelleCarte("Commentaires", _commentaires.HauteurPourLignes(LignesCommentaire));
      _commentaires.Dock = DockStyle.Fill;
      carte.Controls.Add(_commentaires);
      // When the editor reports a new minimum height, the card is resized with the same formula so
      // the comments stay fully visible.
      _commentaires.HauteurMinimaleModifiee += (_, _) => carte.Height = Carte.Hauteur(carte.Titre, _commentaires.HauteurPourLignes(LignesCommentaire));
      return carte;
   }

   /// <summary>Liste des personnes du tiers, avec création, modification et suppression d'un contact.</summary>
   /// <remarks>Un double-clic sur une ligne revient à Modifier.</remarks>
   private Control ConstruireContacts()
   {
      var carte = NouvelleCarte("Contacts", 260);

      _grilleContacts.Dock = DockStyle.Fill;
      _grilleContacts.ReadOnly = true;
      _grilleContacts.AllowUserToAddRows = false;
      _grilleContacts.AllowUserToDeleteRows = false;
      _grilleContacts.MultiSelect = false;
      _grilleContacts.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
      // Only the five columns declared below are shown. Each one binds by property name to
      // ContactAffiche.
      _grilleContacts.AutoGenerateColumns = false;
      _grilleContacts.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
      // The fill weights add up to 100 (20+18+22+18+22), so each one works as a percentage of the
      // grid width; Name gets 20%.
      Colonne("Nom", nameof(ContactAffiche.Nom), 20);
      Colonne("Prénom", nameof(ContactAffiche.Prenom), 18);
      Colonne("Fonction", nameof(ContactAffiche.FonctionLibelle), 22);
      Colonne("Téléphone", nameof(ContactAffiche.Telephone1), 18);
      Colonne("Adresse mail", nameof(ContactAffiche.AdresseMail), 22);
      // Header cells report row index -1, so double-clicking a header opens nothing.
      _grilleContacts.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) OuvrirContact(ContactSelectionne()); };

      var actions = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 56 };
      var nouveau = new BoutonMaterial { Text = "Nouveau", Variante = VarianteBouton.Teinte };
      var modifier = new BoutonMaterial { Text = "Modifier", Variante = VarianteBouton.Contour };
      var supprimer = new BoutonMaterial { Text = "Supprimer", Variante = VarianteBouton.Contour };
      // Passing null makes OuvrirContact create a contact rather than edit one.
      nouveau.Click += (_, _) => OuvrirContact(null);
      modifier.Click += (_, _) => OuvrirContact(ContactSelectionne());
      supprimer.Click += (_, _) => SupprimerContact(ContactSelectionne());
      actions.Controls.AddRange([nouveau, modifier, supprimer]);

      _resumeContacts.Dock = DockStyle.Bottom;
      _resumeContacts.Height = 26;
      _resumeContacts.AutoSize = false;

      // The grid fills the card and is added first. The buttons, added last, dock at the very
      // bottom, with the summary line just above them.
      carte.Controls.Add(_grilleContacts);
      carte.Controls.Add(_resumeContacts);
      carte.Controls.Add(actions);
      return carte;
   }

   private void Colonne(string entete, string propriete, int poids)
   {
      _grilleContacts.Columns.Add(new DataGridViewTextBoxColumn
      {
         HeaderText = entete,
         DataPropertyName = propriete,
         FillWeight = poids,
         SortMode = DataGridViewColumnSortMode.NotSortable
      });
   }

   private Control ConstruireBarreActions()
   {
      var valider = new BoutonMaterial { Text = "Valider", Variante = VarianteBouton.Rempli };
      var appliquer = new BoutonMaterial { Text = "Appliquer", Variante = VarianteBouton.Teinte };
      valider.Click += (_, _) => ValiderEtFermer();
      // The toast receives Appliquer's success flag, so a failed validation is reported as such.
      appliquer.Click += (_, _) => Toast.Enregistrement(this, Appliquer());
      return BoutonsEcran.BarreFiche(this, valider, appliquer);
   }

   private void ChargerListes()
   {
      Combos.ChargerEnumeration(_type, TiersTypesEnum.Instance, "");
   }

   private void ChargerTiers()
   {
      if (_idTiers > 0)
      {
         var tiers = _depotTiers.TrouveParId(_idTiers);
         if (tiers == null)
         {
            // An id that no longer exists closes the form as Cancel. FormClosing then finds no
            // pending edit and no saved id, so Cancel stands.
            MessageBox.Show($"Tiers ID {_idTiers} inconnu !", "Tiers", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            DialogResult = DialogResult.Cancel;
            Close();
            return;
         }
         _type.SelectionnerSansEvenement(tiers.Type);
         _libelle.Texte = tiers.Libelle;
         _adresse.Texte = tiers.Adresse;
         _commentaires.Html = Core.Outils.VersHtml(tiers.Commentaire);
         _delaiReglement.Definir(tiers.DelaiReglement);
      }
      else
      {
         // Par défaut, un nouveau tiers est une ESN.
         _type.SelectionnerSansEvenement("T_ESN");
         _libelle.Texte = _libelleParDefaut;
         _delaiReglement.Definir(DelaiReglement.Creer(DelaiCreationTiers, "", 0));
      }
      // Order matters: values are set first, then handlers are attached, then the flag is reset.
      // This way, filling the fields never marks the form as modified.
      RafraichirTitre();
      RechargerContacts();
      SuivreLesModifications();
      _modificationEnCours = false;
   }

   /// <summary>
   /// Called once, from ChargerTiers during Load. Each handler only sets the flag to true.
   /// </summary>
   private void SuivreLesModifications()
   {
      foreach (var champ in new[] { _libelle, _adresse })
      {
         champ.TexteModifie += (_, _) => _modificationEnCours = true;
      }
      _commentaires.ContenuModifie += (_, _) => _modificationEnCours = true;
      _type.SelectionModifiee += (_, _) => _modificationEnCours = true;
      _delaiReglement.Modifie += (_, _) => _modificationEnCours = true;
   }

   /// <remarks>Titre propre à la création ou à la modification.</remarks>
   private void RafraichirTitre() => Text = _idTiers > 0 ? "Détail d'un tiers" : "Nouveau tiers";

   private void RechargerContacts(long idASelectionner = 0)
   {
      // Contacts need a saved parent id. The grid is bound to an empty list so its columns still
      // show, and the summary tells the user to save first.
      if (_idTiers <= 0)
      {
         _grilleContacts.DataSource = new List<ContactAffiche>();
         _resumeContacts.ForeColor = Theme.Couleurs.SurSurfaceAttenue;
         _resumeContacts.Text = "Enregistrez le tiers pour pouvoir lui ajouter des contacts.";
         return;
      }
      // Maps each function code to its label. Grouping and keeping the first value means a
      // repeated code cannot make ToDictionary throw.
      var fonctions = _parametres.Lister("FONCTION")
         .GroupBy(parametre => parametre.Code).ToDictionary(groupe => groupe.Key, groupe => groupe.First().Valeur);
      // A contact whose function code has no label shows the raw code instead.
      var liste = _depotContacts.ListerParTiers(_idTiers)
         .Select(contact => new ContactAffiche(contact, fonctions.TryGetValue(contact.Type, out var libelle) ? libelle : contact.Type))
         .ToList();

      _grilleContacts.DataSource = liste;
      _resumeContacts.ForeColor = Theme.Couleurs.SurSurfaceAttenue;
      // Examples: 0 gives "Aucun contact.", 1 gives "1 contact" and 3 gives "3 contacts".
      _resumeContacts.Text = liste.Count switch { 0 => "Aucun contact.", 1 => "1 contact", _ => $"{liste.Count} contacts" };
      // An id of 0 leaves the grid's default selection in place.
      if (idASelectionner > 0)
      {
         Selectionner(idASelectionner);
      }
   }

   /// <summary>
   /// Scans the rows for the matching contact. Setting CurrentCell also moves CurrentRow, which
   /// ContactSelectionne reads. If nothing matches, the selection is left unchanged.
   /// </summary>
   private void Selectionner(long idContact)
   {
      foreach (DataGridViewRow ligne in _grilleContacts.Rows)
      {
         if (ligne.DataBoundItem is ContactAffiche contact && contact.IdContact == idContact)
         {
            ligne.Selected = true;
            _grilleContacts.CurrentCell = ligne.Cells[0];
            return;
         }
      }
   }

   /// <summary>
   /// Null when the grid has no current row, such as when it is empty.
   /// </summary>
   private ContactAffiche? ContactSelectionne() => _grilleContacts.CurrentRow?.DataBoundItem as ContactAffiche;

   private void OuvrirCarte()
   {
      try
      {
         // Only an ArgumentException is caught and shown as information; any other exception
         // propagates.
         Core.Outils.OuvreGoogleMaps(_adresse.Texte);
      }
      catch (ArgumentException erreur)
      {
         MessageBox.Show(erreur.Message, "Cartographie", MessageBoxButtons.OK, MessageBoxIcon.Information);
      }
   }

   private void OuvrirContact(ContactAffiche? contact)
   {
      if (_idTiers <= 0)
      {
         MessageBox.Show("Enregistrez d'abord le tiers avant de lui ajouter un contact.", "Contacts",
            MessageBoxButtons.OK, MessageBoxIcon.Information);
         return;
      }
      // Un nouveau contact : la limite d'évaluation s'applique à la création, pas à la modification.
      if (contact == null && LimiteEvaluation.BloqueContact(this)) return;
      // An id of 0 asks the dialog for a creation, and the using statement disposes the dialog
      // after it closes.
      using var dialog = new ContactDetailForm(contact?.IdContact ?? 0, _idTiers);
      if (dialog.ShowDialog(this) == DialogResult.OK)
      {
         // The grid is reloaded and the contact just saved is selected, whether it was new or
         // edited.
         RechargerContacts(dialog.IdContactEnregistre);
      }
   }

   private void SupprimerContact(ContactAffiche? contact)
   {
      if (contact == null)
      {
         MessageBox.Show("Sélectionnez un contact.", "Contacts", MessageBoxButtons.OK, MessageBoxIcon.Information);
         return;
      }
      // Les fichiers du contact partent avec lui : on le signale avant de supprimer.
      var reponse = MessageBox.Show(
         $"Confirmez-vous la suppression du contact « {contact.NomComplet} » ?{Ged.MentionSuppression(Ged.Compter("CONTACT", contact.IdContact))}",
         "Contacts", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
      if (reponse != DialogResult.Yes)
      {
         return;
      }
      // After deletion, the list is reloaded without a contact to select.
      _depotContacts.Supprimer(contact.IdContact);
      Libelles.Vider("CONTACT", contact.IdContact);
      RechargerContacts();
   }

   /// <summary>Enregistre sans fermer (touche Appliquer).</summary>
   private bool Appliquer()
   {
      // For a creation, IdTiers is 0 here, and the repository's return value supplies the real id.
      var tiers = new Tiers
      {
         IdTiers = _idTiers,
         Type = Combos.CodeSelectionne(_type),
         Libelle = _libelle.Texte,
         Adresse = _adresse.Texte,
         Commentaire = _commentaires.Html,
         DelaiReglement = _delaiReglement.Valeur
      };
      string erreur = tiers.Valider();
      // An empty string means the record is valid. Any message is shown on the name field,
      // whichever rule failed.
      if (erreur != "")
      {
         _libelle.Erreur = erreur; _libelle.Invalidate();
         MessageBox.Show(erreur, "Erreur de saisie", MessageBoxButtons.OK, MessageBoxIcon.Warning);
         _libelle.Focus();
         return false;
      }
      // Clears an error left on the name field by an earlier failed attempt.
      _libelle.Erreur = ""; _libelle.Invalidate();

      // Captured before _idTiers is overwritten by the id that Enregistrer returns.
      bool creation = _idTiers <= 0;
      _idTiers = _depotTiers.Enregistrer(tiers);
      IdTiersEnregistre = _idTiers;
      // Cleared so that closing right after a save does not ask to save again.
      _modificationEnCours = false;
      // Rattachement également dès ici : on peut joindre des documents avant de fermer.
      if (creation) _fichiers.Definir("TIERS", _idTiers);
      Libelles.Vider("TIERS", _idTiers);
      RafraichirTitre();
      // After the first save, the contacts message changes from "save first" to the contact count.
      if (creation) RechargerContacts();
      return true;
   }

   /// <summary>Touche Valider : enregistrer puis fermer.</summary>
   private void ValiderEtFermer()
   {
      // A failed validation keeps the form open with the error shown.
      if (!Appliquer()) return;
      DialogResult = DialogResult.OK;
      Close();
   }

   /// <remarks>Propose d'enregistrer les modifications en attente avant de fermer.</remarks>
   private void TiersDetailForm_FormClosing(object? sender, FormClosingEventArgs e)
   {
      // With no pending edit, or after Valider, the form closes without asking. Any earlier save
      // still turns the result into OK, even when the form is closed with the window's close box.
      if (!_modificationEnCours || DialogResult == DialogResult.OK)
      {
         if (IdTiersEnregistre > 0) DialogResult = DialogResult.OK;
         return;
      }

      var reponse = MessageBox.Show("Voulez-vous enregistrer les modifications effectuées ?", "Tiers",
         MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
      switch (reponse)
      {
         case DialogResult.Yes:
            // Yes saves first; if validation fails, the close is cancelled so the user can correct
            // the input.
            if (Appliquer()) DialogResult = DialogResult.OK; else e.Cancel = true;
            break;
         case DialogResult.No:
            // Un tiers déjà enregistré par Appliquer reste signalé à l'appelant.
            DialogResult = IdTiersEnregistre > 0 ? DialogResult.OK : DialogResult.Cancel;
            break;
         // Cancel, or dismissing the question, keeps the form open.
         default:
            e.Cancel = true;
            break;
      }
   }

   /// <summary>Ligne affichée en grille des contacts : modèle plus libellé de la fonction.</summary>
   private sealed class ContactAffiche
   {
      /// <summary>
      /// Copies the contact's displayed values once, together with the resolved function label. The
      /// read-only grid shows this snapshot until the next reload.
      /// </summary>
      public ContactAffiche(Contact contact, string fonctionLibelle)
      {
         IdContact = contact.IdContact;
         FonctionLibelle = fonctionLibelle;
         Nom = contact.Nom;
         Prenom = contact.Prenom;
         Telephone1 = contact.Telephone1;
         AdresseMail = contact.AdresseMail;
         NomComplet = contact.NomComplet;
      }

      public long IdContact { get; }
      public string FonctionLibelle { get; }
      public string Nom { get; }
      public string Prenom { get; }
      public string Telephone1 { get; }
      public string AdresseMail { get; }
      public string NomComplet { get; }
   }
}

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using MesMissions.Data;
using MesMissions.Ui;
using MesMissions.Ui.Controls;

namespace MesMissions.Forms;

/// <summary>
/// Tous les contacts du carnet qui ont une adresse de messagerie, tous tiers confondus —
/// c'est ce qu'il manque à l'envoi d'un mail où l'on ne choisissait que les contacts d'un
/// même tiers. Une ligne par personne : contrairement aux contacts d'un tiers, ce n'est pas
/// une liste de fonctions, on écrit à la personne.
///
/// Utilisée telle quelle dans le menu Contacts pour en voir la liste et la compléter, et le
/// choix multiple pour préparer un envoi à plusieurs destinataires.
/// </summary>
public class AnnuaireMailForm : Form
{
    /// <summary>Adresses retenues. Valide seulement après un <see cref="Form.ShowDialog()"/> en DialogResult.OK.</summary>
    public List<string> AdressesRetenues { get; } = [];

    private readonly ContactRepository _depot = new();
    private readonly ParametreRepository _parametres = new();
    private readonly ChampTexte _recherche = new() { Libelle = "Rechercher" };
    private readonly DataGridView _grille = new();
    private readonly Label _resume = new();
    private readonly GestionnaireTri<LigneAnnuaire> _tri;

    private static readonly Dictionary<string, Func<LigneAnnuaire, IComparable>> ClesDeTri = new()
    {
        ["Prenom"] = ligne => CleTri.Texte(ligne.Prenom),
        ["Nom"] = ligne => CleTri.Texte(ligne.Nom),
        ["Fonction"] = ligne => CleTri.Texte(ligne.Fonction),
        ["Tiers"] = ligne => CleTri.Texte(ligne.Tiers),
        ["AdresseMail"] = ligne => CleTri.Texte(ligne.AdresseMail),
    };

    public AnnuaireMailForm() : this(false) { }

    public AnnuaireMailForm(bool pourChoisir)
    {
        Text = pourChoisir ? "Annuaire email — choisir des destinataires" : "Annuaire email";
        Width = 940;
        Height = 640;
        MinimumSize = new Size(700, 420);
        StartPosition = FormStartPosition.CenterParent;

        // Docking follows the order of addition. The grid is added first, so it gets whatever
        // space the top and bottom bars leave. The choice bar is added last, so it sits below the
        // status bar.
        Controls.Add(ConstruireGrille());
        Controls.Add(ConstruireBarreOutils());
        Controls.Add(ConstruireBarreEtat());
        // La barre de choix ne s'ajoute que pour choisir des destinataires : depuis le menu,
        // la seule action est de fermer, que porte déjà le bouton du haut.
        if (pourChoisir)
        {
            Controls.Add(ConstruireBarreChoix());
        }

        // The same key is passed to the sort manager, so widths and sort order are remembered
        // under one name.
        MemoireColonnes.Suivre(_grille, "TABLE_ANNUAIRE_MAIL");
        // L'ordre de tri est mémorisé : on le retrouve à l'ouverture suivante.
        _tri = new GestionnaireTri<LigneAnnuaire>(
            _grille, ClesDeTri, "TABLE_ANNUAIRE_MAIL",
            new NiveauTri(nameof(LigneAnnuaire.Nom), Ascendant: true), _parametres);
        // A sort change reloads and re-queries everything rather than only reordering the current
        // rows.
        _tri.TriModifie += Recharger;

        Theme.Appliquer(this);
        Load += (_, _) =>
        {
            // The remembered order is loaded before the first reload, so the first display already
            // uses it. Both run on Load, once the form exists.
            _tri.Charger();
            Recharger();
        };
    }

    private Control ConstruireBarreOutils()
    {
        Panel barre = new() { Dock = DockStyle.Top, Height = 76, Padding = new Padding(10, 10, 10, 0) };

        _recherche.Width = 360;
        _recherche.Height = 50;
        _recherche.Dock = DockStyle.Left;
        _recherche.TexteModifie += (_, _) => Recharger();

        BoutonMaterial nouveau = new()
        {
            Text = "Nouveau contact",
            Variante = VarianteBouton.Rempli,
            Margin = new Padding(0, 16, 10, 0),
        };
        nouveau.Click += (_, _) => Creer();

        FlowLayoutPanel actions = new() { Dock = DockStyle.Left, AutoSize = true, WrapContents = false };
        actions.Controls.Add(nouveau);

        barre.Controls.Add(_recherche);
        barre.Controls.Add(actions);
        BoutonsEcran.AjouterADroite(barre, this, 16);
        return barre;
    }

    private Control ConstruireGrille()
    {
        // Un panneau intermédiaire, comme partout ailleurs : la marge se prend par le
        // padding, pas en reposant le bord du contrôle sur les bords de la fenêtre.
        Panel conteneur = new() { Dock = DockStyle.Fill, Padding = new Padding(10) };
        _grille.Dock = DockStyle.Fill;
        _grille.ReadOnly = true;
        _grille.AllowUserToAddRows = false;
        _grille.AllowUserToDeleteRows = false;
        _grille.AutoGenerateColumns = false;
        _grille.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        _grille.SelectionMode = DataGridViewSelectionMode.FullRowSelect;

        // Plusieurs lignes : c'est le but de cette fenêtre.
        _grille.MultiSelect = true;

        Colonne("Prénom", nameof(LigneAnnuaire.Prenom), 110);
        Colonne("Nom", nameof(LigneAnnuaire.Nom), 120);
        Colonne("Fonction", nameof(LigneAnnuaire.Fonction), 120);
        Colonne("Tiers", nameof(LigneAnnuaire.Tiers), 170);
        Colonne("Adresse mail", nameof(LigneAnnuaire.AdresseMail), 220);

        // Le double-clic valide le choix, seulement quand la fenêtre sert à choisir
        // des destinataires (le bouton de validation existe alors).
        _grille.CellDoubleClick += (_, evenement) =>
        {
            // A negative row index means the header was double-clicked. Header clicks must not
            // validate.
            if (evenement.RowIndex >= 0 && AcceptButton != null) Valider();
        };

        conteneur.Controls.Add(_grille);
        return conteneur;
    }

    private void Colonne(string entete, string propriete, int largeur)
    {
        _grille.Columns.Add(new DataGridViewTextBoxColumn
        {
            HeaderText = entete,
            DataPropertyName = propriete,
            // En mode Fill, la largeur sert de poids relatif entre les colonnes.
            FillWeight = largeur,
            MinimumWidth = 80,
            SortMode = DataGridViewColumnSortMode.Programmatic,
        });
    }

    private Control ConstruireBarreChoix()
    {
        FlowLayoutPanel actions = new()
        {
            Dock = DockStyle.Bottom,
            Height = 60,
            FlowDirection = FlowDirection.RightToLeft,
            Padding = new Padding(10),
        };

        BoutonMaterial ok = new() { Text = "Choisir", Variante = VarianteBouton.Rempli };
        BoutonMaterial annuler = new() { Text = "Annuler", Variante = VarianteBouton.Contour };
        ok.Click += (_, _) => Valider();
        annuler.Click += (_, _) =>
        {
            // Cancel is set explicitly so a caller never reads AdressesRetenues as valid.
            DialogResult = DialogResult.Cancel;
            Close();
        };

        actions.Controls.Add(ok);
        actions.Controls.Add(annuler);
        // AcceptButton is only set here. The grid's double-click handler relies on it being null
        // when the window was opened from the menu.
        AcceptButton = ok;
        CancelButton = annuler;
        return actions;
    }

    private Control ConstruireBarreEtat()
    {
        _resume.Dock = DockStyle.Bottom;
        _resume.Height = 30;
        _resume.AutoSize = false;
        _resume.Padding = new Padding(10, 6, 0, 0);
        return _resume;
    }

    private void Recharger()
    {
        // Several parameters may share one code. Grouping first keeps ToDictionary from throwing
        // on a duplicate key, and the first value listed wins.
        Dictionary<string, string> fonctions = _parametres.Lister("FONCTION")
            .GroupBy(parametre => parametre.Code)
            .ToDictionary(groupe => groupe.Key, groupe => groupe.First().Valeur);

        List<LigneAnnuaire> lignes = _depot.ListerAvecMail(_recherche.Texte)
            .Select(contact => new LigneAnnuaire(
                contact,
                contact.Type.Length > 0 ? fonctions.GetValueOrDefault(contact.Type, contact.Type) : contact.Type))
            .ToList();

        // Sorting happens on the list before binding. The columns are Programmatic, so the grid
        // never reorders rows itself.
        lignes = _tri.Appliquer(lignes);

        _grille.DataSource = lignes;
        // Glyphs are refreshed after the new DataSource is bound.
        _tri.MettreAJourGlyphes();
        _resume.ForeColor = Theme.Couleurs.SurSurfaceAttenue;
        _resume.Text = lignes.Count switch
        {
            0 when _recherche.Texte.Trim().Length > 0 => "Aucun contact ne correspond à la recherche.",
            0 => "Aucun contact n'a d'adresse de messagerie.",
            1 => "1 adresse",
            _ => $"{lignes.Count} adresses",
        };
    }

    /// <summary>
    /// Crée un contact : choix du tiers, puis fiche du contact. Le contact créé est
    /// sélectionné aussitôt dans la grille.
    /// </summary>
    private void Creer()
    {
        // When the limit blocks creation, no dialog is opened at all.
        if (LimiteEvaluation.BloqueContact(this)) return;

        using SelectionTiersForm choix = new("Tiers du nouveau contact");
        if (choix.ShowDialog(this) != DialogResult.OK) return;

        using ContactDetailForm formContact = new(0, idTiers: choix.IdTiersSelectionne);
        if (formContact.ShowDialog(this) != DialogResult.OK) return;

        // The reload must come before the selection so the new contact's row can be found.
        Recharger();

        // Prévenir : un contact peut être enregistré sans mail, auquel cas il n'apparaît
        // pas dans cette liste et on ne s'en rendrait pas compte.
        if (!Selectionner(formContact.IdContactEnregistre))
        {
            MessageBox.Show("Le contact est enregistré, mais il n'apparaît pas ici : " +
                            "son adresse de messagerie n'est pas renseignée.",
                Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }

    /// <summary>Sélectionne la ligne du contact donné ; faux si la grille ne la contient pas.</summary>
    private bool Selectionner(long idContact)
    {
        foreach (DataGridViewRow ligne in _grille.Rows)
        {
            if (ligne.DataBoundItem is LigneAnnuaire { IdContact: var id } && id == idContact)
            {
                // MultiSelect is on, so any earlier selection would otherwise remain alongside the
                // new row.
                _grille.ClearSelection();
                ligne.Selected = true;
                // Moving the current cell brings the selected row into view.
                _grille.CurrentCell = ligne.Cells[0];
                return true;
            }
        }
        return false;
    }

    private void Valider()
    {
        // Dans l'ordre de la grille, pas celui des clics : le mail s'envoie aux destinataires
        // dans l'ordre où on les lit.
        AdressesRetenues.Clear();
        // Rows with no bound LigneAnnuaire or with an empty address are dropped. The list can
        // therefore end up shorter than the selection, or empty.
        AdressesRetenues.AddRange(_grille.SelectedRows.Cast<DataGridViewRow>()
            .OrderBy(ligne => ligne.Index)
            .Select(ligne => (ligne.DataBoundItem as LigneAnnuaire)?.AdresseMail ?? "")
            .Where(adresse => adresse.Length > 0));

        // On an empty result the dialog stays open and no DialogResult is set. AdressesRetenues is
        // then left empty.
        if (AdressesRetenues.Count == 0)
        {
            MessageBox.Show("Sélectionnez au moins une adresse.", Text,
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        DialogResult = DialogResult.OK;
        Close();
    }

    /// <summary>
    /// Ligne de la grille : elle porte déjà les valeurs affichées et triées, pas besoin
    /// de les redemander à la grille.
    /// </summary>
    public sealed class LigneAnnuaire
    {
        public LigneAnnuaire(Models.Contact contact, string fonction)
        {
            IdContact = contact.IdContact;
            Prenom = contact.Prenom;
            Nom = contact.Nom;
            Fonction = fonction;
            Tiers = contact.TiersLibelle;
            AdresseMail = contact.AdresseMail;
        }

        public long IdContact { get; }
        public string Prenom { get; }
        public string Nom { get; }
        public string Fonction { get; }
        public string Tiers { get; }
        public string AdresseMail { get; }
    }
}

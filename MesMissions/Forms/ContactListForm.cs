/*
 * Shows contacts in a read-only grid with a toolbar to create, edit, delete, sort and search them.
 * Every refresh goes through Recharger, which rebuilds the function lookup from the FONCTION
 * parameters, fetches the contacts matching the search text, wraps each in a display row, sorts
 * them, binds the grid, updates the count label and reselects a contact. Sort state lives in
 * GestionnaireTri: it is built after the grid columns exist, loads its saved order when the form
 * loads, and calls for a reload whenever the order changes. The create and edit dialogs reload
 * only when they return OK, and deletion only after a Yes answer.
 */
using MesMissions.Core;
using MesMissions.Data;
using MesMissions.Ui;
using MesMissions.Ui.Controls;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Theme = MesMissions.Ui.Theme;

namespace MesMissions.Forms;

public class ContactListForm : Form
{
    private readonly ContactRepository _depot = new();
    private readonly ParametreRepository _parametres = new();
    private readonly DataGridView _grille = new();
    private readonly ChampTexte _recherche = new() { Libelle = "Rechercher un contact" };
    private readonly Label _resume = new();
    /// <summary>
    /// Assigned in the constructor because it needs the grid, which must already have its columns.
    /// </summary>
    private readonly GestionnaireTri<ContactAffiche> _tri;
    /// <summary>
    /// Maps a function code to its label, so the grid can show labels instead of codes. It is
    /// rebuilt on every reload and stays empty until the first one.
    /// </summary>
    private Dictionary<string, string> _fonctions = new();

    /// <summary>
    /// Keyed by the same property names that the columns use as DataPropertyName, one entry for
    /// each of the eight displayed columns. Every value is passed through CleTri.Texte.
    /// </summary>
    private static readonly Dictionary<string, Func<ContactAffiche, IComparable>> ClesDeTri =
        new()
        {
            ["TiersLibelle"] = contact => CleTri.Texte(contact.TiersLibelle),
            ["FonctionLibelle"] = contact => CleTri.Texte(contact.FonctionLibelle),
            ["Nom"] = contact => CleTri.Texte(contact.Nom),
            ["Prenom"] = contact => CleTri.Texte(contact.Prenom),
            ["Telephone1"] = contact => CleTri.Texte(contact.Telephone1),
            ["Telephone2"] = contact => CleTri.Texte(contact.Telephone2),
            ["AdresseMail"] = contact => CleTri.Texte(contact.AdresseMail),
            ["LinkedIn"] = contact => CleTri.Texte(contact.LinkedIn),
        };

    public ContactListForm()
    {
        Text = "Liste des contacts";
        Width = 1180;
        Height = 720;
        StartPosition = FormStartPosition.CenterParent;

        // The Fill panel is added first. WinForms lays out later-added docked controls first, so
        // the grid gets only the space left between the top toolbar and the bottom label.
        Controls.Add(ConstruireGrille());
        Controls.Add(ConstruireBarreOutils());
        Controls.Add(ConstruireBarreEtat());

        // Both column memory and sorting use the key "TABLE_CONTACT". They are set up here, after
        // ConstruireGrille has created the columns.
        MemoireColonnes.Suivre(_grille, "TABLE_CONTACT");
        _tri = new GestionnaireTri<ContactAffiche>(
            _grille,
            ClesDeTri,
            "TABLE_CONTACT",
            new NiveauTri("Nom", true),
            _parametres);
        // Any sort change re-queries and rebinds through Recharger.
        _tri.TriModifie += () => Recharger();

        Theme.Appliquer(this);
        Load += (_, _) =>
        {
            // The saved sort is loaded before the first Recharger, so the very first binding is
            // already in that order.
            _tri.Charger();
            Recharger();
        };
    }

    private Control ConstruireBarreOutils()
    {
        Panel barre = new() { Dock = DockStyle.Top, Height = 76, Padding = new Padding(10, 10, 10, 0) };
        FlowLayoutPanel gauche = new()
        {
            Dock = DockStyle.Left,
            Width = 540,
            AutoSize = false,
        };

        BoutonMaterial nouveau = new() { Text = "Nouveau", Variante = VarianteBouton.Rempli };
        BoutonMaterial modifier = new() { Text = "Modifier", Variante = VarianteBouton.Teinte };
        BoutonMaterial supprimer = new() { Text = "Supprimer", Variante = VarianteBouton.Contour };
        BoutonMaterial tri = new() { Text = "Tri", Variante = VarianteBouton.Contour };
        nouveau.Click += (_, _) => Creer();
        // Passes the current row, which may be null; Modifier and Supprimer handle that case with
        // a message.
        modifier.Click += (_, _) => Modifier(ContactSelectionne());
        supprimer.Click += (_, _) => Supprimer(ContactSelectionne());
        tri.Click += (_, _) => _tri.OuvrirPopup(this);
        gauche.Controls.AddRange(new Control[] { nouveau, modifier, supprimer, tri });

        FlowLayoutPanel droite = new()
        {
            Dock = DockStyle.Right,
            AutoSize = true,
            WrapContents = false,
        };
        _recherche.Width = 340;
        _recherche.Height = 50;
        _recherche.Margin = new Padding(0, 0, 10, 0);
        // Searching runs only when the field asks for validation or Rafraîchir is clicked, not on
        // every keystroke.
        _recherche.ValidationDemandee += (_, _) => Recharger();
        BoutonMaterial rafraichir = new() { Text = "Rafraîchir", Variante = VarianteBouton.Contour };
        rafraichir.Margin = new Padding(0, 16, 0, 0);
        rafraichir.Click += (_, _) => Recharger();
        BoutonMaterial fermer = BoutonsEcran.Fermer(this);
        fermer.Margin = new Padding(0, 16, 0, 0);
        droite.Controls.Add(_recherche);
        droite.Controls.Add(rafraichir);
        droite.Controls.Add(fermer);

        barre.Controls.Add(gauche);
        barre.Controls.Add(droite);
        return barre;
    }

    private Control ConstruireGrille()
    {
        Panel zone = new()
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(10, 10, 10, 10),
        };
        _grille.Dock = DockStyle.Fill;
        _grille.ReadOnly = true;
        _grille.AllowUserToAddRows = false;
        _grille.AllowUserToDeleteRows = false;
        _grille.MultiSelect = false;
        _grille.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        // Only the eight columns defined below appear. IdContact, IdLiaison and NomComplet stay on
        // the row object but are never shown.
        _grille.AutoGenerateColumns = false;
        _grille.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        Colonne("Tiers", nameof(ContactAffiche.TiersLibelle), 200);
        Colonne("Fonction", nameof(ContactAffiche.FonctionLibelle), 150);
        Colonne("Nom", nameof(ContactAffiche.Nom), 140);
        Colonne("Prénom", nameof(ContactAffiche.Prenom), 130);
        Colonne("Téléphone 1", nameof(ContactAffiche.Telephone1), 120);
        Colonne("Téléphone 2", nameof(ContactAffiche.Telephone2), 120);
        Colonne("Adresse mail", nameof(ContactAffiche.AdresseMail), 200);
        Colonne("LinkedIn", nameof(ContactAffiche.LinkedIn), 160);
        _grille.CellDoubleClick += (_, e) =>
        {
            // A double-click on the header has RowIndex -1 and is ignored.
            if (e.RowIndex >= 0)
            {
                Modifier(ContactSelectionne());
            }
        };
        _grille.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Delete)
            {
                Supprimer(ContactSelectionne());
                // Marks the key as handled, so the grid does not process Delete on its own.
                e.Handled = true;
            }
        };

        zone.Controls.Add(_grille);
        return zone;
    }

    /// <summary>
    /// largeur becomes a relative FillWeight, not a pixel width. With the weights below totalling
    /// 1220, Tiers (200) gets about 16% of the width and Téléphone 1 (120) about 10%.
    /// </summary>
    private void Colonne(string entete, string propriete, int largeur)
    {
        // Programmatic sort mode stops a header click from sorting the bound list by itself. Order
        // comes only from _tri, which also draws the glyphs.
        _grille.Columns.Add(new DataGridViewTextBoxColumn
        {
            HeaderText = entete,
            DataPropertyName = propriete,
            FillWeight = largeur,
            SortMode = DataGridViewColumnSortMode.Programmatic,
        });
    }

    private Control ConstruireBarreEtat()
    {
        _resume.Dock = DockStyle.Bottom;
        _resume.Height = 34;
        _resume.AutoSize = false;
        _resume.Padding = new Padding(10, 10, 0, 0);
        return _resume;
    }

    /// <summary>
    /// A value of 0 means keep the currently selected contact. After editing contact 42, for
    /// example, Recharger(42) reselects it.
    /// </summary>
    private void Recharger(long idASelectionner = 0)
    {
        if (idASelectionner == 0)
        {
            idASelectionner = ContactSelectionne()?.IdContact ?? 0;
        }
        // Grouping by code and keeping the first value stops ToDictionary from throwing when codes
        // are duplicated.
        _fonctions = _parametres.Lister("FONCTION")
            .GroupBy(parametre => parametre.Code)
            .ToDictionary(groupe => groupe.Key, groupe => groupe.First().Valeur);
        List<ContactAffiche> contacts = _depot
            .ListerTout(_recherche.Texte)
            .Select(contact => new ContactAffiche(contact, LibelleFonction(contact.Type)))
            .ToList();
        // Sorting happens in memory before binding, because a bound List cannot be sorted by the
        // grid itself.
        contacts = _tri.Appliquer(contacts);
        _grille.DataSource = contacts;
        _tri.MettreAJourGlyphes();
        _resume.ForeColor = Theme.Couleurs.SurSurfaceAttenue;
        // Tells an empty search result apart from an empty table. A search text made only of
        // spaces counts as no search.
        _resume.Text = contacts.Count switch
        {
            0 when _recherche.Texte.Trim().Length > 0 => "Aucun contact ne correspond à la recherche.",
            0 => "Aucun contact enregistré.",
            1 => "1 contact",
            _ => $"{contacts.Count} contacts",
        };
        // If the id is no longer in the list, because it was deleted or filtered out, the scan
        // finds nothing and no row is selected explicitly.
        Selectionner(idASelectionner);
    }

    /// <summary>
    /// An empty code gives an empty string, and an unknown code is shown as-is. For example, "DIR"
    /// with no FONCTION entry is displayed as "DIR".
    /// </summary>
    private string LibelleFonction(string code) =>
        code.Length > 0 && _fonctions.TryGetValue(code, out string? libelle)
            ? libelle
            : code;

    private void Selectionner(long idContact)
    {
        foreach (DataGridViewRow ligne in _grille.Rows)
        {
            if (ligne.DataBoundItem is ContactAffiche contact && contact.IdContact == idContact)
            {
                ligne.Selected = true;
                // Setting CurrentCell also moves CurrentRow, which is what ContactSelectionne
                // reads.
                _grille.CurrentCell = ligne.Cells[0];
                return;
            }
        }
    }

    private ContactAffiche? ContactSelectionne() =>
        _grille.CurrentRow?.DataBoundItem as ContactAffiche;

    private void Creer()
    {
        // When LimiteEvaluation.BloqueContact returns true, nothing is created.
        if (LimiteEvaluation.BloqueContact(this))
        {
            return;
        }
        using SelectionTiersForm selection = new("Tiers du nouveau contact");
        if (selection.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }
        using ContactDetailForm formulaire = new(0, selection.IdTiersSelectionne);
        if (formulaire.ShowDialog(this) == DialogResult.OK)
        {
            Recharger();
        }
    }

    private void Modifier(ContactAffiche? contact)
    {
        if (contact is null)
        {
            MessageBox.Show("Sélectionnez un contact.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        using ContactDetailForm formulaire = new(contact.IdContact, contact.IdLiaison);
        if (formulaire.ShowDialog(this) == DialogResult.OK)
        {
            // Libelles.Vider is called with the CONTACT key and this id both after an edit and
            // after a deletion, before the list reloads.
            Libelles.Vider("CONTACT", contact.IdContact);
            Recharger(contact.IdContact);
        }
    }

    private void Supprimer(ContactAffiche? contact)
    {
        if (contact is null)
        {
            MessageBox.Show("Sélectionnez un contact.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // The question is followed by the text that Ged.MentionSuppression returns for the
        // Ged.Compter result on this contact.
        DialogResult reponse = MessageBox.Show(
            $"Confirmez-vous la suppression du contact « {contact.NomComplet} » ?" +
            Ged.MentionSuppression(Ged.Compter("CONTACT", contact.IdContact)),
            Text,
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Question);
        if (reponse != DialogResult.Yes)
        {
            return;
        }
        _depot.Supprimer(contact.IdContact);
        Libelles.Vider("CONTACT", contact.IdContact);
        // Called with no id. It reads the current row, which still holds the deleted contact, but
        // that id is gone after the re-query, so no row is reselected.
        Recharger();
    }

    /// <summary>
    /// A read-only, flat copy of a contact in which the function code is replaced by its label. Its
    /// property names are the targets of the columns' DataPropertyName and the sort keys.
    /// </summary>
    private sealed class ContactAffiche
    {
        public ContactAffiche(Models.Contact contact, string fonctionLibelle)
        {
            IdContact = contact.IdContact;
            IdLiaison = contact.IdLiaison;
            TiersLibelle = contact.TiersLibelle;
            FonctionLibelle = fonctionLibelle;
            Nom = contact.Nom;
            Prenom = contact.Prenom;
            Telephone1 = contact.Telephone1;
            Telephone2 = contact.Telephone2;
            AdresseMail = contact.AdresseMail;
            LinkedIn = contact.LinkedIn;
            NomComplet = contact.NomComplet;
        }

        public long IdContact { get; }
        public long IdLiaison { get; }
        public string TiersLibelle { get; }
        public string FonctionLibelle { get; }
        public string Nom { get; }
        public string Prenom { get; }
        public string Telephone1 { get; }
        public string Telephone2 { get; }
        public string AdresseMail { get; }
        public string LinkedIn { get; }
        public string NomComplet { get; }
    }
}

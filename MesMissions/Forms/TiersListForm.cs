/*
 * Shows the tiers in a read-only grid, filtered by a search text and ordered by a GestionnaireTri,
 * and opens TiersDetailForm to create or edit a tiers or deletes one after confirmation. Recharger
 * is the one refresh path: it reads every tiers from the repository, filters, sorts, binds the
 * grid, updates the summary label and reselects a row. Sort changes, search validation, the
 * refresh button, a dialog closed with OK and a successful deletion all go through it. Column
 * layout memory and sort state share the key "TABLE_TIERS".
 */
using MesMissions.Models;
using MesMissions.Ui;
using MesMissions.Ui.Controls;

namespace MesMissions.Forms;

/// Liste des tiers : recherche, tri multi-colonnes,
/// ouverture de la fiche, suppression protégée par le contrôle de liaisons GED.
public class TiersListForm : Form
{
    // Clés de tri des colonnes, par surnom — indépendantes de l'index de colonne, donc du
    // découpage des colonnes visibles propre à chaque utilisateur.
    private static readonly Dictionary<string, Func<Tiers, IComparable>> ClesDeTri = new()
    {
        ["Libelle"] = tiers => CleTri.Texte(tiers.Libelle),
        ["TypeLibelle"] = tiers => CleTri.Texte(tiers.TypeLibelle),
        ["AdresseUneLigne"] = tiers => CleTri.Texte(tiers.AdresseUneLigne),
    };

    /// <summary>
    /// Set in the constructor rather than inline because it needs the grid's columns, which exist
    /// only after ConstruireGrille has run.
    /// </summary>
    private readonly GestionnaireTri<Tiers> _tri;
    private readonly Data.TiersRepository _depot = new();
    private readonly DataGridView _grille = new();
    private readonly ChampTexte _recherche = new() { Libelle = "Rechercher un tiers" };
    private readonly Label _resume = new();

    public TiersListForm()
    {
        Text = "Liste des tiers";
        Width = 1000;
        Height = 660;
        StartPosition = FormStartPosition.CenterParent;

        // The Fill grid is added first and the top and bottom bars after it, so WinForms docks the
        // bars first and the grid takes the space left between them.
        Controls.Add(ConstruireGrille());
        Controls.Add(ConstruireBarreOutils());
        Controls.Add(ConstruireBarreEtat());
        MemoireColonnes.Suivre(_grille, "TABLE_TIERS");
        // When no saved sort is loaded, the default level is on Libelle.
        _tri = new GestionnaireTri<Tiers>(_grille, ClesDeTri, "TABLE_TIERS", new NiveauTri("Libelle", true));
        _tri.TriModifie += () => Recharger();
        Theme.Appliquer(this);
        // The saved sort is loaded before the first reload so the first display already uses it.
        Load += (_, _) => { _tri.Charger(); Recharger(); };
    }

    /// Boutons d'action à gauche, champ de recherche à droite,
    /// partageant la même ligne.
    private Control ConstruireBarreOutils()
    {
        var panneau = new Panel { Dock = DockStyle.Top, Height = 76, Padding = new Padding(10, 10, 10, 0) };

        var actions = new FlowLayoutPanel { Dock = DockStyle.Left, Width = 540 };
        var nouveau = new BoutonMaterial { Text = "Nouveau", Variante = VarianteBouton.Rempli };
        var modifier = new BoutonMaterial { Text = "Modifier", Variante = VarianteBouton.Teinte };
        var supprimer = new BoutonMaterial { Text = "Supprimer", Variante = VarianteBouton.Contour };
        var boutonTri = new BoutonMaterial { Text = "Tri", Variante = VarianteBouton.Contour };
        boutonTri.Click += (_, _) => _tri.OuvrirPopup(this);
        nouveau.Click += (_, _) => { if (!LimiteEvaluation.BloqueTiers(this)) OuvrirDetail(null); };
        // With a row selected, that tiers opens without the evaluation check; with none, this acts
        // like Nouveau, evaluation check included.
        modifier.Click += (_, _) => { var tiers = TiersSelectionne(); if (tiers is not null || !LimiteEvaluation.BloqueTiers(this)) OuvrirDetail(tiers); };
        supprimer.Click += (_, _) => Supprimer(TiersSelectionne());
        actions.Controls.AddRange([nouveau, modifier, supprimer, boutonTri]);

        var lignes = new FlowLayoutPanel { Dock = DockStyle.Right, AutoSize = true, WrapContents = false };
        _recherche.Width = 340;
        _recherche.Height = 50;
        _recherche.Margin = new Padding(0, 0, 10, 0);
        _recherche.ValidationDemandee += (_, _) => Recharger();
        var rafraichir = new BoutonMaterial { Text = "Rafraîchir", Variante = VarianteBouton.Contour, Margin = new Padding(0, 16, 0, 0) };
        rafraichir.Click += (_, _) => Recharger();
        var fermer = BoutonsEcran.Fermer(this);
        fermer.Margin = new Padding(0, 16, 0, 0);
        lignes.Controls.Add(_recherche);
        lignes.Controls.Add(rafraichir);
        lignes.Controls.Add(fermer);

        panneau.Controls.Add(actions);
        panneau.Controls.Add(lignes);
        return panneau;
    }

    private Control ConstruireGrille()
    {
        var zone = new Panel { Dock = DockStyle.Fill, Padding = new Padding(10, 10, 10, 10) };
        _grille.Dock = DockStyle.Fill;
        _grille.ReadOnly = true;
        _grille.AllowUserToAddRows = false;
        _grille.AllowUserToDeleteRows = false;
        _grille.MultiSelect = false;
        _grille.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        _grille.AutoGenerateColumns = false;
        _grille.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        Colonne("Libellé", "Libelle", 34);
        Colonne("Type", "TypeLibelle", 22);
        Colonne("Adresse", "AdresseUneLigne", 44);
        // RowIndex is -1 on the header row, so a double-click on a header does not open a fiche.
        _grille.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) OuvrirDetail(TiersSelectionne()); };
        _grille.KeyDown += (_, e) =>
        {
            // Handled stops the grid from also processing the Delete key itself.
            if (e.KeyCode == Keys.Delete) { Supprimer(TiersSelectionne()); e.Handled = true; }
        };
        zone.Controls.Add(_grille);
        return zone;
    }

    /// <summary>
    /// DataPropertyName must equal a key of ClesDeTri for the column to be sortable; Programmatic
    /// mode keeps the grid from reordering rows itself, so the order always comes from
    /// _tri.Appliquer.
    /// </summary>
    private void Colonne(string entete, string propriete, int poids) => _grille.Columns.Add(new DataGridViewTextBoxColumn
    {
        HeaderText = entete,
        DataPropertyName = propriete,
        FillWeight = poids,
        SortMode = DataGridViewColumnSortMode.Programmatic,
    });

    private Control ConstruireBarreEtat()
    {
        _resume.Dock = DockStyle.Bottom;
        _resume.Height = 34;
        _resume.AutoSize = false;
        _resume.Padding = new Padding(10, 10, 0, 0);
        return _resume;
    }

    private void Recharger(long idASelectionner = 0)
    {
        // Zero means "keep the current selection": Rafraîchir passes 0, so if tiers 42 is
        // selected, 42 is reselected; after saving tiers 57, 57 is passed and selected instead.
        idASelectionner = idASelectionner == 0 ? TiersSelectionne()?.IdTiers ?? 0 : idASelectionner;
        var motif = _recherche.Texte.Trim();
        // An empty or all-space search keeps every tiers; otherwise a tiers stays if its Libelle,
        // TypeLibelle or Adresse contains the text, ignoring case under the current culture.
        var tiers = _depot.ListerTout()
            .Where(t => motif.Length == 0
                || t.Libelle.Contains(motif, StringComparison.CurrentCultureIgnoreCase)
                || t.TypeLibelle.Contains(motif, StringComparison.CurrentCultureIgnoreCase)
                || t.Adresse.Contains(motif, StringComparison.CurrentCultureIgnoreCase))
            .ToList();
        tiers = _tri.Appliquer(tiers);
        // The whole data source is replaced, which drops the previous current row; that is why the
        // id was captured first.
        _grille.DataSource = tiers;
        _tri.MettreAJourGlyphes();
        _resume.ForeColor = Theme.Couleurs.SurSurfaceAttenue;
        _resume.Text = tiers.Count switch
        {
            0 => motif.Length > 0 ? "Aucun tiers ne correspond à la recherche." : "Aucun tiers enregistré.",
            1 => "1 tiers",
            _ => $"{tiers.Count} tiers",
        };
        // Runs after binding, since rows exist only once DataSource is set.
        Selectionner(idASelectionner);
    }

    private void Selectionner(long idTiers)
    {
        // Stops at the first matching row; with no match, the grid keeps whatever current row
        // binding gave it.
        foreach (DataGridViewRow ligne in _grille.Rows)
        {
            if (ligne.DataBoundItem is Tiers tiers && tiers.IdTiers == idTiers)
            {
                ligne.Selected = true;
                _grille.CurrentCell = ligne.Cells[0];
                return;
            }
        }
    }

    private Tiers? TiersSelectionne() => _grille.CurrentRow?.DataBoundItem as Tiers;

    private void OuvrirDetail(Tiers? tiers)
    {
        // Id 0 opens an empty fiche for a new tiers.
        using var fiche = new TiersDetailForm(tiers?.IdTiers ?? 0);
        if (fiche.ShowDialog(this) == DialogResult.OK)
        {
            // Clears the Core.Libelles entry for the saved tiers before reloading, so a changed
            // label is not served from there.
            Core.Libelles.Vider("TIERS", fiche.IdTiersEnregistre);
            Recharger(fiche.IdTiersEnregistre);
        }
    }

    private void Supprimer(Tiers? tiers)
    {
        if (tiers is null)
        {
            MessageBox.Show("Sélectionnez un tiers.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // The question is followed by a GED notice built from the number of documents linked to
        // this tiers.
        if (MessageBox.Show("Confirmez-vous la suppression de « " + tiers.Libelle + " » ?"
                + Data.Ged.MentionSuppression(Data.Ged.Compter("TIERS", tiers.IdTiers)),
                Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
        {
            return;
        }
        // The Libelles entry is cleared and the grid reloaded only after the delete succeeds; a
        // SqliteException is shown to the user and the list stays as it was.
        try
        {
            _depot.Supprimer(tiers.IdTiers);
            Core.Libelles.Vider("TIERS", tiers.IdTiers);
            Recharger();
        }
        catch (Microsoft.Data.Sqlite.SqliteException ex)
        {
            MessageBox.Show("Suppression impossible : " + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}

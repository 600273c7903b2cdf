/*
 * Manages document categories in a read-only grid. Each Recharger asks the repository for all
 * categories and, for each one, its document count, then rebinds the grid and makes the row with
 * the requested id current. Creer and Renommer collect a label through SaisieValeurForm with a
 * validator that refuses existing labels, save it, then reload on that category. Renommer and
 * Supprimer also clear the "DOC_CATEGORIE" entry of the Libelles cache for the affected id.
 * Supprimer asks first, and states how many documents will remain.
 */
using MesMissions.Core;
using MesMissions.Data;
using MesMissions.Ui;
using MesMissions.Ui.Controls;

namespace MesMissions.Forms;

/// <summary>
/// Les catégories des documents généraux : liste, création, renommage et suppression.
/// Une catégorie supprimée laisse ses documents, sans catégorie. L'ordre se change en
/// glissant les catégories dans la liste des documents.
/// </summary>
public class DocCategorieConfigForm : Form
{
    /// <summary>
    /// One repository serves every read and write of the form.
    /// </summary>
    private readonly DocCategorieRepository _depot = new();
    private readonly DataGridView _grille = new();
    private readonly Label _resume = new();

    public DocCategorieConfigForm()
    {
        Text = "Catégories de documents";
        Width = 560;
        Height = 480;
        MinimumSize = new Size(460, 360);
        StartPosition = FormStartPosition.CenterParent;

        // The grid docks Fill and is added first, so it is laid out last and takes the space left
        // by the two bars.
        Controls.Add(ConstruireGrille());
        Controls.Add(ConstruireBarreOutils());
        Controls.Add(ConstruireBarreBasse());
        Theme.Appliquer(this);
        Load += (_, _) => Recharger();
    }

    private Control ConstruireBarreOutils()
    {
        Panel barre = new() { Dock = DockStyle.Top, Height = 64, Padding = new Padding(10, 10, 10, 0) };
        BoutonMaterial creer = new() { Text = "Nouvelle", Variante = VarianteBouton.Rempli };
        BoutonMaterial renommer = new() { Text = "Renommer", Variante = VarianteBouton.Teinte };
        BoutonMaterial supprimer = new() { Text = "Supprimer", Variante = VarianteBouton.Contour };
        creer.Click += (_, _) => Creer();
        renommer.Click += (_, _) => Renommer();
        supprimer.Click += (_, _) => Supprimer();
        FlowLayoutPanel actions = new() { Dock = DockStyle.Left, AutoSize = true, WrapContents = false };
        foreach (BoutonMaterial bouton in new[] { creer, renommer, supprimer })
            bouton.Margin = new Padding(0, 0, 10, 0);
        actions.Controls.AddRange(new Control[] { creer, renommer, supprimer });
        barre.Controls.Add(actions);
        return barre;
    }

    private Control ConstruireGrille()
    {
        Panel conteneur = new() { Dock = DockStyle.Fill, Padding = new Padding(10) };
        _grille.Dock = DockStyle.Fill;
        // Read-only: labels change only through the buttons and the dialog.
        _grille.ReadOnly = true;
        _grille.AllowUserToAddRows = false;
        _grille.AllowUserToDeleteRows = false;
        _grille.MultiSelect = false;
        _grille.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        _grille.AutoGenerateColumns = false;
        // With Fill mode, the weights 75 and 25 split the width three to one between label and
        // count.
        _grille.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        _grille.Columns.Add(new DataGridViewTextBoxColumn
        {
            HeaderText = "Catégorie", DataPropertyName = nameof(LigneCategorie.Libelle), FillWeight = 75,
            SortMode = DataGridViewColumnSortMode.NotSortable,
        });
        // Bound to a string property, so a zero count can display as a dash; right-aligned like a
        // number.
        var documents = new DataGridViewTextBoxColumn
        {
            HeaderText = "Documents", DataPropertyName = nameof(LigneCategorie.NbDocuments), FillWeight = 25,
            SortMode = DataGridViewColumnSortMode.NotSortable,
        };
        documents.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
        _grille.Columns.Add(documents);
        // RowIndex is -1 on the header row, so double-clicking a column header does not rename.
        _grille.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) Renommer(); };
        conteneur.Controls.Add(_grille);
        return conteneur;
    }

    private Control ConstruireBarreBasse()
    {
        Panel barre = new() { Dock = DockStyle.Bottom, Height = 56, Padding = new Padding(10, 0, 10, 10) };
        _resume.Dock = DockStyle.Fill;
        _resume.AutoSize = false;
        _resume.TextAlign = ContentAlignment.MiddleLeft;
        BoutonMaterial fermer = BoutonsEcran.Fermer(this);
        CancelButton = fermer;
        FlowLayoutPanel actions = new() { Dock = DockStyle.Right, AutoSize = true, WrapContents = false };
        actions.Controls.Add(fermer);
        barre.Controls.Add(_resume);
        barre.Controls.Add(actions);
        return barre;
    }

    private void Recharger(long idASelectionner = 0)
    {
        // Zero means "keep the current row": its id is read before DataSource is replaced.
        // Example: after renaming category 7, Recharger(7) reselects it directly.
        if (idASelectionner == 0) idASelectionner = Selection()?.IdDocCategorie ?? 0;
        // Issues one document-count query per category, on top of the list query.
        List<LigneCategorie> lignes = _depot.ListerTout()
            .Select(categorie => new LigneCategorie(categorie.IdDocCategorie, categorie.Libelle,
                _depot.CompterDocuments(categorie.IdDocCategorie)))
            .ToList();
        _grille.DataSource = lignes;
        foreach (DataGridViewRow ligne in _grille.Rows)
        {
            // Stops at the first row with the wanted id; with no match, no row is made current
            // here.
            if (ligne.DataBoundItem is LigneCategorie { } categorie && categorie.IdDocCategorie == idASelectionner)
            {
                _grille.CurrentCell = ligne.Cells[0];
                break;
            }
        }
        _resume.ForeColor = Theme.Couleurs.SurSurfaceAttenue;
        // Example: 0 rows shows the hint to use « Nouvelle », 1 uses the singular, 3 gives "3
        // catégories".
        _resume.Text = lignes.Count switch
        {
            0 => "Aucune catégorie. Utilisez « Nouvelle » pour en créer une.",
            1 => "1 catégorie",
            _ => $"{lignes.Count} catégories",
        };
    }

    /// <summary>
    /// Null when the grid has no current row, which Renommer and Supprimer turn into a prompt.
    /// </summary>
    private LigneCategorie? Selection() => _grille.CurrentRow?.DataBoundItem as LigneCategorie;

    private void Prevenir(string message) =>
        MessageBox.Show(message, Text, MessageBoxButtons.OK, MessageBoxIcon.Information);

    private void Creer()
    {
        // The validator returns the refusal message, or an empty string when the label is not yet
        // used.
        using var saisie = new SaisieValeurForm("Nouvelle catégorie", "Libellé", "", 40,
            valeur => _depot.LibelleExiste(valeur) ? "Cette catégorie existe déjà." : "");
        if (saisie.ShowDialog(this) != DialogResult.OK) return;
        // The id returned by Enregistrer is passed to Recharger, so the new category becomes the
        // current row.
        Recharger(_depot.Enregistrer(new Models.DocCategorie { Libelle = saisie.Valeur }));
    }

    private void Renommer()
    {
        if (Selection() is not { } selection) { Prevenir("Sélectionnez une catégorie."); return; }
        using var saisie = new SaisieValeurForm("Renommer la catégorie", "Libellé", selection.Libelle, 40,
            valeur => _depot.LibelleExiste(valeur, selection.IdDocCategorie) ? "Cette catégorie existe déjà." : "");
        if (saisie.ShowDialog(this) != DialogResult.OK) return;
        // Read again after the dialog: the category may have been removed meanwhile, and the grid
        // is then refreshed.
        if (_depot.TrouveParId(selection.IdDocCategorie) is not { } categorie)
        {
            Prevenir("Cette catégorie n'existe plus.");
            Recharger();
            return;
        }
        // The entity read back from the repository is changed in place, so only its label differs
        // when saved.
        categorie.Libelle = saisie.Valeur;
        _depot.Enregistrer(categorie);
        // La liste des documents lit ses ruptures dans le cache des libellés.
        Libelles.Vider("DOC_CATEGORIE", categorie.IdDocCategorie);
        Recharger(categorie.IdDocCategorie);
    }

    private void Supprimer()
    {
        if (Selection() is not { } selection) { Prevenir("Sélectionnez une catégorie."); return; }
        // Counted again now rather than taken from the row, whose count may be stale or shown as a
        // dash.
        int nbDocuments = _depot.CompterDocuments(selection.IdDocCategorie);
        string question = $"Confirmez-vous la suppression de la catégorie « {selection.Libelle} » ?"
            + (nbDocuments == 0 ? "" : $"\n\n{nbDocuments} document(s) resteront, sans catégorie.");
        if (MessageBox.Show(question, Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return;
        _depot.Supprimer(selection.IdDocCategorie);
        // Clears the cached label, as in Renommer.
        Libelles.Vider("DOC_CATEGORIE", selection.IdDocCategorie);
        Recharger();
    }

    /// <summary>
    /// Row model bound to the grid; its get-only properties are what the columns' DataPropertyName
    /// values point at.
    /// </summary>
    private sealed class LigneCategorie
    {
        public LigneCategorie(long idDocCategorie, string libelle, int nbDocuments)
        {
            IdDocCategorie = idDocCategorie;
            Libelle = libelle;
            // Example: 0 becomes "—" and 12 becomes "12".
            NbDocuments = nbDocuments == 0 ? "—" : nbDocuments.ToString();
        }

        public long IdDocCategorie { get; }
        public string Libelle { get; }
        public string NbDocuments { get; }
    }
}

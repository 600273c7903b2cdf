/*
 * Shows every PROMPT_IA parameter in a grid, with a read-only pane below that holds the full text
 * of the current prompt. PromptIaDetailForm is opened to create or edit entries. In selection-only
 * mode, create, edit and delete are disabled, while double-click, Enter or the select button store
 * the current row's id in IdSelectionne and close the form. Columns and the sort manager are built
 * on Load, and every reload goes through Charger, which sorts, rebinds and restores the selection
 * by id. LignePrompt turns each parameter into a bound row with a one-line preview.
 */
using MesMissions.Data;
using MesMissions.Models;
using MesMissions.Ui;
using MesMissions.Ui.Controls;

namespace MesMissions.Forms;

/// <summary>
/// Liste des prompts IA, éditables et supprimables, avec un mode de simple sélection.
/// </summary>
public class PromptIaListeForm : Form
{
    private const string CleTable = "TABLE_PROMPT";
    /// <summary>
    /// Keys match the LignePrompt property names used as column DataPropertyName, each mapped to
    /// the value GestionnaireTri compares.
    /// </summary>
    private static readonly Dictionary<string, Func<LignePrompt, IComparable?>> ClesTri = new()
    {
        ["Libelle"] = ligne => ligne.Libelle,
        ["Apercu"] = ligne => ligne.Apercu,
    };

    /// <summary>
    /// Null until Preparer runs on Load, hence the null-conditional uses in Charger and the sort
    /// button.
    /// </summary>
    private GestionnaireTri<LignePrompt>? _tri;

    /// <summary>
    /// Stays zero unless Retenir picks a row before closing.
    /// </summary>
    public long IdSelectionne { get; private set; }
    public bool SelectionSeule { get; }

    private readonly ParametreRepository _parametres = new();
    private readonly DataGridView _grille = new();
    private readonly ChampTexte _apercu = new() { Libelle = "Prompt", MultiLignes = true, LectureSeule = true };
    private readonly BoutonMaterial _nouveau = new()
    {
        Text = "Nouveau",
        Variante = VarianteBouton.Rempli
    };
    private readonly BoutonMaterial _modifier = new()
    {
        Text = "Modifier",
        Variante = VarianteBouton.Teinte
    };
    private readonly BoutonMaterial _supprimer = new()
    {
        Text = "Supprimer",
        Variante = VarianteBouton.Contour
    };
    private readonly BoutonMaterial _selectionner = new()
    {
        Text = "Sélectionner",
        Variante = VarianteBouton.Rempli
    };

    public PromptIaListeForm(bool selectionSeule = false)
    {
        SelectionSeule = selectionSeule;
        Text = "Prompts IA";
        Width = 1100;
        Height = 780;
        MinimumSize = new Size(760, 520);
        StartPosition = FormStartPosition.CenterParent;

        Controls.Add(ConstruireCorps());
        Controls.Add(ConstruireBarreActions());
        Theme.Appliquer(this);
        Load += (_, _) =>
        {
            // Preparer must come first, since it creates the columns and _tri that the two
            // following calls rely on.
            Preparer();
            _tri?.Charger();
            Charger();
        };
    }

    private Control ConstruireCorps()
    {
        var panneau = new Panel { Dock = DockStyle.Fill, Padding = new Padding(10) };
        var repartition = new SplitContainer
        {
            Dock = DockStyle.Fill,
            Orientation = Orientation.Horizontal,
            Panel1MinSize = 160,
            Panel2MinSize = 120
        };
        MemoireSeparateur.Suivre(repartition, "PROMPT_IA_LISTE", 420);

        var carteListe = new Carte { Titre = "Prompts IA", Dock = DockStyle.Fill };
        _grille.Dock = DockStyle.Fill;
        _grille.ReadOnly = true;
        _grille.AllowUserToAddRows = false;
        _grille.AllowUserToDeleteRows = false;
        _grille.MultiSelect = false;
        _grille.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        // Without this, the grid would also generate columns for IdParam and Prompt; only the two
        // columns from Preparer are wanted.
        _grille.AutoGenerateColumns = false;
        _grille.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        _grille.CellDoubleClick += (_, e) =>
        {
            // A double-click on the header gives a negative row index and is ignored.
            if (e.RowIndex < 0) return;
            if (SelectionSeule) Retenir();
            else Modifier();
        };
        // Both events refresh the preview, so it follows mouse and keyboard moves as well as the
        // selection set in Selectionner.
        _grille.SelectionChanged += (_, _) => AfficherApercu();
        _grille.CurrentCellChanged += (_, _) => AfficherApercu();
        carteListe.Controls.Add(_grille);
        repartition.Panel1.Controls.Add(carteListe);

        var carteApercu = new Carte { Titre = "Texte du prompt", Dock = DockStyle.Fill };
        _apercu.Dock = DockStyle.Fill;
        carteApercu.Controls.Add(_apercu);
        repartition.Panel2.Controls.Add(carteApercu);

        panneau.Controls.Add(repartition);
        return panneau;
    }

    private Control ConstruireBarreActions()
    {
        var barre = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            Height = 64,
            FlowDirection = FlowDirection.RightToLeft,
            Padding = new Padding(10)
        };
        var fermer = new BoutonMaterial { Text = "Fermer", Variante = VarianteBouton.Contour };
        var bTri = new BoutonMaterial { Text = "Tri", Variante = VarianteBouton.Contour };

        _nouveau.Click += (_, _) => Nouveau();
        _modifier.Click += (_, _) => Modifier();
        _supprimer.Click += (_, _) => Supprimer();
        _selectionner.Click += (_, _) => Retenir();
        bTri.Click += (_, _) => _tri?.OuvrirPopup(this);
        fermer.Click += (_, _) => Close();

        // With right-to-left flow, the first button added sits at the right edge, so Fermer ends
        // up rightmost and Nouveau leftmost.
        barre.Controls.AddRange([fermer, _selectionner, bTri, _supprimer, _modifier, _nouveau]);
        // AppliquerEtatDesBoutons later repeats this rule and also requires a current row.
        foreach (var bouton in new[] { _nouveau, _modifier, _supprimer })
            bouton.Enabled = !SelectionSeule;
        // Enter selects only in selection mode; Escape always closes.
        AcceptButton = SelectionSeule ? _selectionner : null;
        CancelButton = fermer;
        return barre;
    }

    private void Preparer()
    {
        // Weights 30 and 70 share the grid width in that ratio. Programmatic sort mode stops the
        // grid from sorting by itself, and row order comes from _tri in Charger.
        Colonne("Libellé", nameof(LignePrompt.Libelle), 30);
        Colonne("Prompt", nameof(LignePrompt.Apercu), 70);
        MemoireColonnes.Suivre(_grille, CleTable);

        // The default order is by label ascending, and any sort change reloads while keeping the
        // current row.
        _tri = new GestionnaireTri<LignePrompt>(_grille, ClesTri, CleTable,
            new NiveauTri(nameof(LignePrompt.Libelle), Ascendant: true));
        _tri.TriModifie += () => Charger();
    }

    private void Colonne(string entete, string propriete, int poids)
    {
        _grille.Columns.Add(new DataGridViewTextBoxColumn
        {
            HeaderText = entete,
            DataPropertyName = propriete,
            FillWeight = poids,
            SortMode = DataGridViewColumnSortMode.Programmatic
        });
    }

    private void Charger(long idASelectionner = 0)
    {
        // Zero means keep the current row: its id is read here, before the data source is
        // replaced.
        if (idASelectionner == 0) idASelectionner = Courante?.IdParam ?? 0;
        var lignes = _parametres.Lister(PromptIaDetailForm.TypeParam).Select(parametre => new LignePrompt(parametre)).ToList();
        if (_tri != null) lignes = _tri.Appliquer(lignes);
        _grille.DataSource = lignes;
        _tri?.MettreAJourGlyphes();
        // If the wanted id is gone, Selectionner falls back to the first row.
        Selectionner(idASelectionner);
        AfficherApercu();
        AppliquerEtatDesBoutons();
    }

    private void Charger() => Charger(0);

    private void Selectionner(long idParam)
    {
        foreach (DataGridViewRow ligne in _grille.Rows)
        {
            if (ligne.DataBoundItem is LignePrompt li && li.IdParam == idParam)
            {
                _grille.CurrentCell = ligne.Cells[0];
                ligne.Selected = true;
                return;
            }
        }
        // An empty grid leaves no current row, which disables the action buttons.
        if (_grille.Rows.Count > 0)
        {
            _grille.CurrentCell = _grille.Rows[0].Cells[0];
            _grille.Rows[0].Selected = true;
        }
    }

    private LignePrompt? Courante => _grille.CurrentRow?.DataBoundItem as LignePrompt;

    private void AfficherApercu()
    {
        _apercu.Texte = Courante?.Prompt ?? "";
    }

    private void AppliquerEtatDesBoutons()
    {
        bool aQuelquechose = Courante != null;
        _modifier.Enabled = aQuelquechose && !SelectionSeule;
        _supprimer.Enabled = aQuelquechose && !SelectionSeule;
        _selectionner.Enabled = aQuelquechose;
    }

    private void Nouveau()
    {
        using var fenetreDetail = new PromptIaDetailForm();
        fenetreDetail.ShowDialog(this);
        // The list reloads only if the dialog saved something, and the new prompt becomes current.
        if (fenetreDetail.IdEnregistre > 0) Charger(fenetreDetail.IdEnregistre);
    }

    private void Modifier()
    {
        var ligne = Courante;
        if (ligne == null) return;
        using var fenetreDetail = new PromptIaDetailForm(ligne.IdParam);
        fenetreDetail.ShowDialog(this);
        // The list always reloads, because an Appliquer followed by No at close zeroes
        // IdEnregistre even though the change was stored.
        Charger(fenetreDetail.IdEnregistre > 0 ? fenetreDetail.IdEnregistre : ligne.IdParam);
    }

    private void Supprimer()
    {
        var ligne = Courante;
        if (ligne == null) return;
        if (MessageBox.Show("Supprimer ce prompt IA ?" + Environment.NewLine + ligne.Libelle,
                Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        _parametres.SupprimerParId(ligne.IdParam);
        // The deleted row is still current here, so Charger looks for its id, does not find it and
        // selects the first row.
        Charger();
    }

    private void Retenir()
    {
        var ligne = Courante;
        if (ligne == null)
        {
            MessageBox.Show("Aucune sélection !", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        IdSelectionne = ligne.IdParam;
        Close();
    }
}

/// <summary>
/// Bound grid row: Libelle comes from the parameter's Code and Prompt from its Valeur.
/// </summary>
public sealed class LignePrompt
{
    public LignePrompt(Parametre parametre)
    {
        IdParam = parametre.IdParam;
        Libelle = parametre.Code;
        Prompt = parametre.Valeur;
        // For example, "Line one", a blank line, then "  line two " become "Line one line two":
        // non-blank lines are trimmed and joined by single spaces.
        Apercu = string.Join(" ", Prompt.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries).Select(l => l.Trim()).Where(l => l.Length > 0));
    }

    public long IdParam { get; }
    public string Libelle { get; }
    public string Prompt { get; }
    public string Apercu { get; }
}

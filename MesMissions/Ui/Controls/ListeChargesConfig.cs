/*
 * Shows the charge catalogue in a read-only, multi-select grid, with a search field and a row of
 * action buttons above it. Recharger fetches charges filtered by the search text and wraps each
 * one in a display row, taking type labels from the "CHARGE_TYPE" parameters, then selects a
 * charge again by id. The host handles creating, editing and duplicating through the OuvrirFiche
 * and DupliquerFiche callbacks; a true result reloads the grid and raises CatalogueModifie.
 * Selected rows can be dragged out as a ChargesGlissees payload or, when built with avecAjout,
 * sent through AjoutDemande.
 */
using System.ComponentModel;
using MesMissions.Core;
using MesMissions.Data;
using MesMissions.Models;
using static MesMissions.Ui.Theme;

namespace MesMissions.Ui.Controls;

/// <summary>
/// Grille des charges du catalogue, avec recherche et actions.
/// </summary>
public class ListeChargesConfig : UserControl
{
    /// <summary>
    /// Display row whose texts are computed once at construction, so changes to a charge show only
    /// after the next Recharger.
    /// </summary>
    private sealed class LigneCharge
    {
        public LigneCharge(ConfigCharge charge, string type, string @base)
        {
            Charge = charge;
            Libelle = charge.ChargeLibelle;
            Type = type;
            Calcul = TypesCalculCharge.Instance.Libelle(charge.TypeCalcul);
            Base = @base;
            Valeur = CalculBusinessPlan.FormaterValeur(charge.MontantCalcul, charge.TypeCalcul);
        }

        public ConfigCharge Charge { get; }
        public string Libelle { get; }
        public string Type { get; }
        public string Calcul { get; }
        public string Base { get; }
        public string Valeur { get; }
    }

    /// <summary>Charges glissées depuis la grille, transportées d’un seul tenant.</summary>
    public sealed record ChargesGlissees(List<ConfigCharge> Charges);

    private readonly ConfigChargeRepository _depot = new();
    private readonly ParametreRepository _parametres = new();
    private readonly DataGridView _grille = new();
    private readonly ChampTexte _recherche = new() { Libelle = "Rechercher" };
    private readonly FlowLayoutPanel _actions = new();
    /// <summary>
    /// Maps a type code to its label; rebuilt on every Recharger.
    /// </summary>
    private Dictionary<string, string> _types = new();
    /// <summary>
    /// Movement zone around the mouse-down point; empty means no drag is armed.
    /// </summary>
    private Rectangle _zoneGlissement = Rectangle.Empty;

    public event Action<IReadOnlyList<ConfigCharge>>? AjoutDemande;
    public event EventHandler? CatalogueModifie;

    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Func<long, bool>? OuvrirFiche { get; set; }

    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Func<long, bool>? DupliquerFiche { get; set; }

    public ListeChargesConfig(bool avecAjout = false)
    {
        Dock = DockStyle.Fill;
        Padding = new Padding(10);
        // The Fill grid is added before the Top bar because WinForms docks the last-added control
        // first; the bar then takes the top and the grid fills what is left.
        Controls.Add(ConstruireGrille());
        Controls.Add(ConstruireActions(avecAjout));
    }

    /// <summary>Largeur du bloc des actions.</summary>
    public int LargeurDesActions
        => Padding.Horizontal + _actions.Padding.Horizontal
           + _actions.Controls.Cast<Control>().Sum(bouton => bouton.PreferredSize.Width + bouton.Margin.Horizontal);

    /// <summary>
    /// Rows come back in grid order, not click order, and are recomputed on every access.
    /// </summary>
    public IReadOnlyList<ConfigCharge> Selection
        => [.. _grille.SelectedRows.Cast<DataGridViewRow>()
            .OrderBy(ligne => ligne.Index)
            .Select(ligne => (ligne.DataBoundItem as LigneCharge)?.Charge)
            .OfType<ConfigCharge>()];

    /// <summary>
    /// Follows the current cell, which in a multi-row selection may be only one of the selected
    /// rows.
    /// </summary>
    public ConfigCharge? Courante => (_grille.CurrentRow?.DataBoundItem as LigneCharge)?.Charge;

    private Control ConstruireGrille()
    {
        _grille.Dock = DockStyle.Fill;
        _grille.ReadOnly = true;
        _grille.AllowUserToAddRows = false;
        _grille.AllowUserToDeleteRows = false;
        _grille.AutoGenerateColumns = false;
        _grille.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        _grille.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        _grille.MultiSelect = true;
        // Fill weights are relative: 260 out of a total of 650 gives Libellé about 40 % of the
        // width, never narrower than its minimum.
        Colonne("Libellé", nameof(LigneCharge.Libelle), 260, 140);
        Colonne("Type", nameof(LigneCharge.Type), 90, 70);
        Colonne("Calcul", nameof(LigneCharge.Calcul), 90, 70);
        Colonne("Base", nameof(LigneCharge.Base), 100, 70);
        Colonne("Valeur", nameof(LigneCharge.Valeur), 110, 90);
        _grille.CellDoubleClick += (_, evenement) =>
        {
            // Double-clicking the header row gives index -1, which is ignored.
            if (evenement.RowIndex >= 0)
                Modifier();
        };
        _grille.MouseDown += (_, evenement) =>
        {
            // A drag is armed only by pressing on a data row while something is selected.
            if (_grille.HitTest(evenement.X, evenement.Y).RowIndex < 0 || Selection.Count == 0)
            {
                _zoneGlissement = Rectangle.Empty;
                return;
            }
            var taille = SystemInformation.DragSize;
            // The zone is the system drag size centred on the press, e.g. a 4×4 size at (100, 50)
            // gives a rectangle starting at (98, 48).
            _zoneGlissement = new Rectangle(evenement.X - taille.Width / 2, evenement.Y - taille.Height / 2, taille.Width, taille.Height);
        };
        _grille.MouseMove += (_, evenement) =>
        {
            // The drag starts only once a held button leaves the zone.
            if (evenement.Button == MouseButtons.None || _zoneGlissement.IsEmpty
                || _zoneGlissement.Contains(evenement.X, evenement.Y) || Selection.Count == 0)
                return;
            // Clearing the zone first means one press starts at most one drag.
            _zoneGlissement = Rectangle.Empty;
            _grille.DoDragDrop(new ChargesGlissees(Selection.ToList()), DragDropEffects.Copy);
        };
        return _grille;
    }

    private void Colonne(string entete, string propriete, int largeur, int minimum = 70)
        => _grille.Columns.Add(new DataGridViewTextBoxColumn
        {
            HeaderText = entete,
            DataPropertyName = propriete,
            FillWeight = largeur,
            MinimumWidth = minimum,
            SortMode = DataGridViewColumnSortMode.NotSortable,
        });

    private Control ConstruireActions(bool avecAjout)
    {
        var barre = new Panel { Dock = DockStyle.Top, AutoSize = false };
        _recherche.Dock = DockStyle.Top;
        // Fixed height; the bar height below depends on it.
        _recherche.Height = 50;
        // Every change to the search text queries the repository again.
        _recherche.TexteModifie += (_, _) => Recharger();
        _actions.Dock = DockStyle.Top;
        _actions.WrapContents = true;
        _actions.AutoSize = true;
        _actions.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        _actions.Padding = new Padding(0, 6, 0, 6);
        if (avecAjout)
            Bouton("Ajouter au plan", VarianteBouton.Rempli, () =>
            {
                if (Selection.Count > 0)
                    AjoutDemande?.Invoke(Selection);
            });
        Bouton("Nouvelle", VarianteBouton.Teinte, Creer);
        Bouton("Modifier", VarianteBouton.Contour, Modifier);
        Bouton("Dupliquer", VarianteBouton.Contour, Dupliquer);
        Bouton("Supprimer", VarianteBouton.Contour, Supprimer);
        // Added before the search field, so the field docks at the very top and the buttons sit
        // under it.
        barre.Controls.Add(_actions);
        barre.Controls.Add(_recherche);
        // Keeps the bar as tall as both children when the buttons wrap onto more lines; the direct
        // call sets the initial height.
        void hauteurBarre(object? a, EventArgs b) => barre.Height = _recherche.Height + _actions.Height;
        _actions.SizeChanged += hauteurBarre;
        hauteurBarre(null, EventArgs.Empty);
        return barre;
    }

    private void Bouton(string texte, VarianteBouton variante, Action action)
    {
        var bouton = new BoutonMaterial { Text = texte, Variante = variante };
        bouton.Margin = new Padding(0, 0, 6, 0);
        bouton.Click += (_, _) => action();
        _actions.Controls.Add(bouton);
    }

    public void Recharger(long idASelectionner = 0)
    {
        // 0 means keep the current charge selected through the reload.
        if (idASelectionner == 0)
            idASelectionner = Courante?.IdConfigCharge ?? 0;
        // If a code appears more than once, the first value wins.
        _types = _parametres.Lister("CHARGE_TYPE")
            .GroupBy(parametre => parametre.Code)
            .ToDictionary(groupe => groupe.Key, groupe => groupe.First().Valeur);
        _grille.DataSource = _depot.ListerTout(_recherche.Texte).Select(charge =>
            new LigneCharge(charge, LibelleType(charge.ChargeType), LibelleBase(charge))).ToList();
        // If the id is not in the filtered list, the grid keeps whatever selection it gives by
        // default.
        Selectionner(idASelectionner);
    }

    /// <summary>
    /// Empty or unknown codes are shown as they are.
    /// </summary>
    private string LibelleType(string code)
        => code.Length > 0 && _types.TryGetValue(code, out var libelle) ? libelle : code;

    /// <summary>
    /// A base is shown only for "CT_Taux" charges: either the turnover marker or the label of the
    /// base type.
    /// </summary>
    private string LibelleBase(ConfigCharge charge)
        => charge.TypeCalcul != "CT_Taux" ? ""
            : TypesCharge.BaseChiffreAffaires(charge.BaseCalcul) ? "<Chiffre d'affaire>"
            : LibelleType(charge.BaseCalcul);

    private void Selectionner(long idCharge)
    {
        foreach (DataGridViewRow ligne in _grille.Rows)
        {
            if (ligne.DataBoundItem is not LigneCharge charge || charge.Charge.IdConfigCharge != idCharge)
                continue;
            _grille.ClearSelection();
            ligne.Selected = true;
            _grille.CurrentCell = ligne.Cells[0];
            return;
        }
    }

    private void Creer()
    {
        // Id 0 asks for a new charge; a missing callback or a result other than true counts as
        // cancelled.
        if (OuvrirFiche?.Invoke(0) != true)
            return;
        Recharger();
        CatalogueModifie?.Invoke(this, EventArgs.Empty);
    }

    private void Modifier()
    {
        var charge = Courante;
        if (charge is null)
        {
            Avertir("Sélectionnez une charge.");
            return;
        }

        if (OuvrirFiche?.Invoke(charge.IdConfigCharge) != true)
            return;
        // Reselects the edited charge explicitly.
        Recharger(charge.IdConfigCharge);
        CatalogueModifie?.Invoke(this, EventArgs.Empty);
    }

    private void Dupliquer()
    {
        var charge = Courante;
        if (charge is null)
        {
            Avertir("Sélectionnez une charge à dupliquer.");
            return;
        }

        if (DupliquerFiche?.Invoke(charge.IdConfigCharge) != true)
            return;
        // No new id comes back, so the reload keeps the source charge selected.
        Recharger();
        CatalogueModifie?.Invoke(this, EventArgs.Empty);
    }

    private void Supprimer()
    {
        var charge = Courante;
        if (charge is null)
        {
            Avertir("Sélectionnez une charge à supprimer.");
            return;
        }

        // Une charge utilisée dans des business plans en sera retirée : la confirmation le dit.
        int installées = _depot.CompterUtilisations(charge.IdConfigCharge);
        string message = installées == 0
            ? "Supprimer la charge « " + charge.ChargeLibelle + " » ?"
            : $"La charge « {charge.ChargeLibelle} » est utilisée dans {installées} business plan(s), d'où elle sera retirée."
              + Environment.NewLine + Environment.NewLine + "Confirmez-vous la suppression ?";
        if (MessageBox.Show(message, "Charges",
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
            return;
        // After the reload, the deleted id no longer matches any row, so the grid falls back to
        // its default selection.
        _depot.Supprimer(charge.IdConfigCharge);
        Recharger();
        CatalogueModifie?.Invoke(this, EventArgs.Empty);
    }

    private void Avertir(string message)
        => MessageBox.Show(message, "Charges", MessageBoxButtons.OK, MessageBoxIcon.Information);
}

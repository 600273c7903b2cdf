/*
 * A self-contained WinForms grid control that reads time entries through its own repositories and
 * shows one read-only row per entry. It can also show a leading checkbox column for selecting
 * entries. Call Preparer once, before Charger, to build the columns: AutoGenerateColumns is off,
 * and a second call adds its columns and handlers again. Charger looks up mission labels, daily
 * rates and recaps, wraps each entry in a LignePointage, binds the list, rebuilds Resume and
 * restores the selection. Double-clicking a row or calling OuvrirCourante raises Ouvrir; ticking a
 * checkbox or calling DefinirSelection raises SelectionModifiee.
 */
using System.ComponentModel;
using System.Windows.Forms;
using MesMissions.Core;
using MesMissions.Data;
using MesMissions.Models;

namespace MesMissions.Ui.Controls;

/// <summary>
/// Grille des pointages — partagée par la vue « Pointages » et par le détail d'une mission.
///
/// Autosuffisante : elle a ses propres dépôts et se remplit elle-même.
/// </summary>
public class ListePointages : UserControl
{
    /// <summary>
    /// Each control instance creates its own repositories, so two grids on screen do not share any
    /// repository state.
    /// </summary>
    private readonly PointageRepository _depot = new();
    private readonly MissionRepository _depotMissions = new();
    private readonly RecapMoisRepository _depotRecaps = new();
    private readonly DataGridView _grille = new();

    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public string Resume { get; private set; } = "";

    public ListePointages()
    {
        _grille.Dock = DockStyle.Fill;
        // The grid starts fully read-only; Preparer lifts this only when it adds the checkbox
        // column.
        _grille.ReadOnly = true;
        _grille.AllowUserToAddRows = false;
        _grille.AllowUserToDeleteRows = false;
        _grille.MultiSelect = false;
        _grille.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        // Only the columns added by Preparer appear, so a grid loaded before Preparer shows no
        // columns.
        _grille.AutoGenerateColumns = false;
        _grille.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        // A negative RowIndex is the header row, so double-clicking a column header opens nothing.
        _grille.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) { var ligne = Courante; if (ligne is not null) { Ouvrir?.Invoke(this, ligne); } } };
        // The formatting handler is attached here, once per control, so it works whatever columns
        // Preparer later adds.
        ColorerAttenteDeRecap();
        Controls.Add(_grille);
    }

    /// <summary>
    /// Prépare les colonnes d'un pointage seul ou d'un pointage de mission.
    ///
    /// • <paramref name="avecSelection"/> — colonne de sélection cochable en tête ;
    /// • <paramref name="avecMission"/> — colonne « Mission » (son contenu est redondant dans le détail d'une mission).
    /// </summary>
    public void Preparer(bool avecSelection = true, bool avecMission = true)
    {
        if (avecSelection)
        {
            // The grid-level lock is lifted so the checkbox can be ticked; Colonne keeps each text
            // column read-only one by one.
            _grille.ReadOnly = false;
            _grille.Columns.Add(new DataGridViewCheckBoxColumn
            {
                HeaderText = "Sél.",
                DataPropertyName = nameof(LignePointage.Selection),
                FillWeight = 5,
                SortMode = DataGridViewColumnSortMode.NotSortable,
            });
            // A checkbox click only marks the cell dirty, and CellValueChanged would otherwise
            // wait until the cell loses focus; committing at once makes each tick raise
            // SelectionModifiee immediately.
            _grille.CurrentCellDirtyStateChanged += (_, _) =>
            {
                if (_grille.IsCurrentCellDirty) { _grille.CommitEdit(DataGridViewDataErrorContexts.Commit); }
            };
            _grille.CellValueChanged += (_, e) =>
            {
                // Header cells (RowIndex -1) are ignored; only the checkbox column is editable, so
                // in practice this fires for ticks.
                if (e.RowIndex >= 0) { SelectionModifiee?.Invoke(this, EventArgs.Empty); }
            };
        }

        Colonne("Date", nameof(LignePointage.DateLibelle), 10);
        Colonne("Libellé", nameof(LignePointage.Libelle), 22);
        Colonne("Début", nameof(LignePointage.Debut), 7);
        Colonne("Fin", nameof(LignePointage.Fin), 7);
        Colonne("Heures", nameof(LignePointage.Heures), 8);
        Colonne("Journées", nameof(LignePointage.Jours), 8);
        Colonne("CA", nameof(LignePointage.Ca), 10);
        if (avecMission) { Colonne("Mission", nameof(LignePointage.Mission), 22); }
        Colonne("Télétravail", nameof(LignePointage.TeletravailLibelle), 8);
        Colonne("Validé", nameof(LignePointage.ValideLibelle), 7);
        Colonne("Récapitulatif", nameof(LignePointage.Recap), 12);
        // The layouts with and without the mission column use different keys, so each keeps its
        // own remembered column settings.
        MemoireColonnes.Suivre(_grille, avecMission ? "TABLE_POINTAGE" : "TABLE_POINTAGE_MISSION");
    }

    private void Colonne(string entete, string propriete, int poids)
    {
        _grille.Columns.Add(new DataGridViewTextBoxColumn
        {
            HeaderText = entete,
            DataPropertyName = propriete,
            FillWeight = poids,
            SortMode = DataGridViewColumnSortMode.NotSortable,
        });
        // The column just added is the last one; marking it read-only keeps text cells locked
        // after Preparer sets the grid's ReadOnly to false.
        _grille.Columns[_grille.Columns.Count - 1].ReadOnly = true;
    }

    /// <summary>Colore en rouge la date des pointages non encore rattachés à un récapitulatif.</summary>
    private void ColorerAttenteDeRecap()
    {
        _grille.CellFormatting += (_, e) =>
        {
            // Negative indices are header cells, which have no bound row to test.
            if (e.RowIndex < 0 || e.ColumnIndex < 0) { return; }
            if (_grille.Columns[e.ColumnIndex].DataPropertyName != nameof(LignePointage.DateLibelle)) { return; }
            if (_grille.Rows[e.RowIndex].DataBoundItem is not LignePointage ligne) { return; }
            if (!ligne.EnAttenteDeRecap) { return; }
            e.CellStyle.ForeColor = Theme.Couleurs.Erreur;
            // The selection colour is also set so the date stays red on the highlighted row.
            e.CellStyle.SelectionForeColor = Theme.Couleurs.Erreur;
        };
    }

    /// <summary>Double-cliquer sur une ligne demande l'ouverture du pointage.</summary>
    public event EventHandler<LignePointage>? Ouvrir;
    public event EventHandler? SelectionModifiee;

    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public List<LignePointage> Lignes => [.. _grille.Rows.Cast<DataGridViewRow>().Select(ligne => ligne.DataBoundItem).OfType<LignePointage>()];

    /// <summary>Nombre de pointages encore à rattacher à un récapitulatif.</summary>
    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public int NbEnAttenteDeRecap => Lignes.Count(ligne => ligne.EnAttenteDeRecap);

    /// <summary>
    /// Null when the grid has no current row, for example after an empty load.
    /// </summary>
    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public LignePointage? Courante => _grille.CurrentRow?.DataBoundItem as LignePointage;

    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public DataGridView Grille => _grille;

    /// <summary>Remplit la grille ; <paramref name="idASelectionner"/> (0 = la ligne courante) est resélectionné.</summary>
    public void Charger(long idMission = 0, FiltreValidation validation = FiltreValidation.Tous,
        bool horsRecapSeulement = false, long idASelectionner = 0)
    {
        // With no id given, the current row's id is kept, so reloading does not lose the user's
        // place; it stays 0 when no row is current.
        if (idASelectionner == 0) { idASelectionner = Courante?.IdPointage ?? 0; }

        // Both dictionaries are keyed by mission id; ToDictionary throws if the repository returns
        // the same id twice.
        var missions = _depotMissions.Lister().ToDictionary(mission => mission.IdMission,
            mission => Libelles.Assembler(" — ", mission.Libelle, mission.TiersLibelle));
        // A rate of zero or less falls back to the configured default, so a mission with TjmRetenu
        // 0 is valued at TjmParDefaut.
        var tjm = _depotMissions.Lister().ToDictionary(mission => mission.IdMission,
            mission => mission.TjmRetenu > 0 ? mission.TjmRetenu : Configuration.TjmParDefaut);
        var recaps = _depotRecaps.Lister().ToDictionary(recap => recap.IdRecapMois);

        // Entries with IdMission of zero or less are dropped; an entry whose mission is missing
        // from the dictionaries gets an empty label and rate 0, so its CA is 0.
        var lignes = _depot.Lister(idMission, validation, horsRecapSeulement)
            .Where(pointage => pointage.IdMission > 0)
            .Select(pointage => new LignePointage(pointage, missions.GetValueOrDefault(pointage.IdMission, ""),
                tjm.GetValueOrDefault(pointage.IdMission), recaps.GetValueOrDefault(pointage.IdRecapMois)))
            .ToList();
        _grille.DataSource = lignes;
        // Example: three entries of 1, 0.5 and 1 day give "3 pointage(s)", then the label for 2.5
        // days and the summed CA.
        Resume = lignes.Count == 0 ? "Aucun pointage."
            : $"{lignes.Count} pointage(s) — {Libelles.Jours(lignes.Sum(ligne => ligne.JoursValeur))} — " +
              $"CA total {Configuration.FormateMontant(lignes.Sum(ligne => ligne.CaValeur))}";
        // Binding a new list resets the current row, so the remembered id is selected again
        // afterwards.
        Selectionner(idASelectionner);
    }

    public void Selectionner(long idPointage)
    {
        // Ids of zero or less mean there is nothing to select; the first matching row becomes
        // current at its first cell, which is the checkbox when that column exists.
        if (idPointage <= 0) { return; }
        foreach (DataGridViewRow ligne in _grille.Rows)
        {
            if (ligne.DataBoundItem is LignePointage pointage && pointage.IdPointage == idPointage)
            {
                ligne.Selected = true;
                _grille.CurrentCell = ligne.Cells[0];
                return;
            }
        }
    }

    /// <summary>Coche les pointages qui remplissent la condition (les autres sont décochés).</summary>
    public void DefinirSelection(Func<LignePointage, bool> choix)
    {
        // Every row is set, so rows failing the condition are unticked. LignePointage raises no
        // change notification, so Refresh redraws the checkboxes, and SelectionModifiee fires once
        // for the whole batch.
        foreach (var ligne in Lignes) { ligne.Selection = choix(ligne); }
        _grille.Refresh();
        SelectionModifiee?.Invoke(this, EventArgs.Empty);
    }

    public void OuvrirCourante()
    {
        var ligne = Courante;
        // Does nothing when no row is current.
        if (ligne is not null) { Ouvrir?.Invoke(this, ligne); }
    }
}

/// <summary>Ligne de la grille des pointages : le pointage lui-même, plus les valeurs calculées (journées, CA).</summary>
public sealed class LignePointage
{
    /// <summary>
    /// Every value is computed once at construction; only Selection can change afterwards.
    /// </summary>
    public LignePointage(Pointage pointage, string mission, int tjm, RecapMois recap)
    {
        IdPointage = pointage.IdPointage;
        IdMission = pointage.IdMission;
        Valide = pointage.Valide;
        // A missing date becomes DateTime.MinValue for the numeric value, while the label is
        // formatted from the nullable date.
        DateValeur = pointage.Date ?? DateTime.MinValue;
        DateLibelle = OutilsDate.VersChaine(pointage.Date);
        Libelle = pointage.Libelle;
        Debut = OutilsHeure.VersChaine(pointage.HeureDebut);
        Fin = OutilsHeure.VersChaine(pointage.HeureFin);
        Heures = Libelles.Heures(pointage.NbHeures);
        JoursValeur = pointage.NbJours;
        Jours = Libelles.Jours(pointage.NbJours);
        // CA is billed days times the daily rate, rounded to cents: 1.5 days at 450 gives 675.00.
        CaValeur = pointage.IdMission > 0 ? decimal.Round(pointage.JoursFactures * tjm, 2) : 0;
        // For a non-billed entry the label reads "Non facturé", but CaValeur keeps the computed
        // amount, and Resume still adds it to the total; a zero CA shows an empty cell.
        Ca = pointage.NonFacture ? "Non facturé" : CaValeur > 0 ? Configuration.FormateMontant(CaValeur) : "";
        Mission = pointage.IdMission > 0 ? mission : "(hors mission)";
        TeletravailLibelle = pointage.Teletravail ? "Oui" : "";
        ValideLibelle = pointage.Valide ? "Oui" : "";
        SurRecap = pointage.IdRecapMois > 0;
        // Evaluated against today's date at load time, so the red marking only updates when the
        // grid is reloaded.
        EnAttenteDeRecap = ReglesMetier.PointageEnAttenteDeRecap(pointage.Date, SurRecap, DateTime.Today);
        Recap = Libelles.RecapMois(pointage.IdRecapMois);
    }

    public DateTime DateValeur { get; }
    public decimal JoursValeur { get; }
    public decimal CaValeur { get; }
    public bool SurRecap { get; }
    /// <summary>Vrai tant que le pointage attend d'être rattaché à un récapitulatif.</summary>
    public bool EnAttenteDeRecap { get; }
    /// <summary>
    /// The only settable property, bound to the checkbox column.
    /// </summary>
    public bool Selection { get; set; }
    public long IdPointage { get; }
    public string DateLibelle { get; }
    public string Libelle { get; }
    public string Debut { get; }
    public string Fin { get; }
    public string Heures { get; }
    public string Jours { get; }
    public string Ca { get; }
    public string Mission { get; }
    public string TeletravailLibelle { get; }
    public string ValideLibelle { get; }
    public string Recap { get; }
    public long IdMission { get; }
    public bool Valide { get; }
}

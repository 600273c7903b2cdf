/*
 * A self-contained grid control for monthly recaps that sorts rows in code through GestionnaireTri
 * instead of letting the grid sort them. Preparer builds the columns, registers the column memory
 * and creates the sort manager. ChargerTri and OuvrirTri do nothing until Preparer has run, and
 * Charger then binds rows unsorted. Charger queries recaps by tiers, validation and invoiced
 * state, then filters by mission in memory, wraps each recap in a LigneRecap and applies the sort.
 * After that it binds the rows, refreshes the header glyphs, rebuilds the Resume totals and
 * restores the selection. Due-date cells are coloured by their alert level. Double-clicking a row
 * or calling OuvrirCourante raises Ouvrir, and TriModifie relays sort changes.
 */
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using MesMissions.Core;
using MesMissions.Data;
using MesMissions.Forms;
using MesMissions.Models;

namespace MesMissions.Ui.Controls;

/// <summary>
/// Grille des récapitulatifs — partagée par la vue « Récaps. mensuels » et par le détail d'une mission.
///
/// Autosuffisante : elle a ses propres dépôts et se remplit elle-même.
/// </summary>
public class ListeRecaps : UserControl
{

    private readonly RecapMoisRepository _depot = new();
    private readonly MissionRepository _depotMissions = new();
    /// <summary>
    /// Null until Preparer runs, which is why every use of it is null-checked.
    /// </summary>
    private GestionnaireTri<LigneRecap>? _tri;
    private readonly DataGridView _grille = new();

    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public string Resume { get; private set; } = "";

    public ListeRecaps()
    {
        _grille.Dock = DockStyle.Fill;
        // The grid stays read-only, since unlike the time-entry grid it has no selection column.
        _grille.ReadOnly = true;
        _grille.AllowUserToAddRows = false;
        _grille.AllowUserToDeleteRows = false;
        _grille.MultiSelect = false;
        _grille.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        _grille.AutoGenerateColumns = false;
        _grille.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        // Header double-clicks have RowIndex -1 and are ignored.
        _grille.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) { var ligne = Courante; if (ligne is not null) { Ouvrir?.Invoke(this, ligne); } } };
        ColorerEcheance();
        Controls.Add(_grille);
    }

    /// <summary>
    /// Prépare les colonnes d'un récapitulatif seul ou d'un récapitulatif de mission.
    ///
    /// Sans <paramref name="avecMission"/> (détail d'une mission), les colonnes « Tiers » et « Mission », identiques
    /// sur toutes les lignes, sont omises.
    /// </summary>
    public void Preparer(bool avecMission = true)
    {
        Colonne("Mois", nameof(LigneRecap.MoisLibelle), 10);
        if (avecMission)
        {
            Colonne("Tiers", nameof(LigneRecap.Tiers), 20);
            Colonne("Mission", nameof(LigneRecap.Mission), 24);
        }
        Colonne("Heures", nameof(LigneRecap.Heures), 8);
        Colonne("Journées", nameof(LigneRecap.Jours), 8);
        Colonne("CA HT", nameof(LigneRecap.CaHt), 10);
        Colonne("Validé", nameof(LigneRecap.ValideLibelle), 7);
        Colonne("Facturé", nameof(LigneRecap.FactureLibelle), 7);
        Colonne("Détail facture", nameof(LigneRecap.DetailFacture), 14);
        Colonne("Facturé le", nameof(LigneRecap.FactureLeLibelle), 10);
        Colonne("Échéance", nameof(LigneRecap.EcheanceLibelle), 10);
        Colonne("Réglé", nameof(LigneRecap.RegleLibelle), 8);
        Colonne("CA net", nameof(LigneRecap.CaNet), 10);

        // One key serves both the column memory and the sort manager, so each layout remembers its
        // own widths and sort order.
        var cle = avecMission ? "TABLE_RECAP" : "TABLE_RECAP_MISSION";
        MemoireColonnes.Suivre(_grille, cle);
        // ClesTri gives the sort manager a comparable value for each column, so months sort by
        // period, amounts by number and dates chronologically, not by their display text.
        _tri = new GestionnaireTri<LigneRecap>(_grille, ClesTri, cle, new NiveauTri(nameof(LigneRecap.MoisLibelle)));
        // Relays the manager's notification as a standard event with this control as sender.
        _tri.TriModifie += () => TriModifie?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// In Programmatic mode a header click does not sort by itself and shows no glyph, so ordering
    /// is left to _tri.Appliquer and glyphs to MettreAJourGlyphes.
    /// </summary>
    private void Colonne(string entete, string propriete, int poids) => _grille.Columns.Add(new DataGridViewTextBoxColumn
    {
        HeaderText = entete,
        DataPropertyName = propriete,
        FillWeight = poids,
        SortMode = DataGridViewColumnSortMode.Programmatic,
    });

    /// <summary>
    /// Colore la date d'échéance selon son alerte (dépassée ou tardive) ; une échéance tardive est en outre en gras.
    /// </summary>
    private void ColorerEcheance()
    {
        _grille.CellFormatting += (_, e) =>
        {
            if (e.RowIndex < 0 || e.ColumnIndex < 0) { return; }
            if (_grille.Rows[e.RowIndex].DataBoundItem is not LigneRecap ligne) { return; }

            // Only the due-date column is styled; every other cell keeps its default look.
            if (_grille.Columns[e.ColumnIndex].DataPropertyName == nameof(LigneRecap.EcheanceLibelle))
            {
                // An overdue due date (Depassee) gets the attention colour and a late one
                // (Tardive) gets the error colour; any other value keeps the normal text colour.
                var couleur = ligne.Alerte switch
                {
                    AlerteEcheance.Depassee => Theme.Couleurs.Attention,
                    AlerteEcheance.Tardive => Theme.Couleurs.Erreur,
                    _ => Theme.Couleurs.SurSurface,
                };
                e.CellStyle.ForeColor = couleur;
                // Sur la ligne sélectionnée, une couleur d'alerte est conservée ; sans alerte, le texte suit le fond de sélection.
                e.CellStyle.SelectionForeColor = ligne.Alerte == AlerteEcheance.Aucune ? Theme.Couleurs.SurConteneurPrincipal : couleur;
                if (ligne.Alerte == AlerteEcheance.Tardive)
                {
                    // Bold applies only to a late due date.
                    e.CellStyle.Font = new Font(_grille.Font, FontStyle.Bold);
                }
            }

        };
    }

    /// <summary>Double-cliquer sur une ligne demande son ouverture — l'éditeur lui-même est pris en charge par l'appelant.</summary>
    public event EventHandler<LigneRecap>? Ouvrir;
    public event EventHandler? TriModifie;

    /// <summary>Valeurs de tri de chaque colonne.</summary>
    private static readonly Dictionary<string, Func<LigneRecap, IComparable?>> ClesTri = new()
    {
        [nameof(LigneRecap.MoisLibelle)] = ligne => ligne.PeriodeValeur,
        [nameof(LigneRecap.Tiers)] = ligne => ligne.Tiers,
        [nameof(LigneRecap.Mission)] = ligne => ligne.Mission,
        [nameof(LigneRecap.Heures)] = ligne => ligne.HeuresValeur,
        [nameof(LigneRecap.Jours)] = ligne => ligne.JoursValeur,
        [nameof(LigneRecap.CaHt)] = ligne => ligne.CaValeur,
        [nameof(LigneRecap.ValideLibelle)] = ligne => ligne.ValideLibelle,
        [nameof(LigneRecap.FactureLibelle)] = ligne => ligne.FactureLibelle,
        [nameof(LigneRecap.DetailFacture)] = ligne => ligne.DetailFacture,
        [nameof(LigneRecap.RegleLibelle)] = ligne => ligne.RegleLibelle,
        [nameof(LigneRecap.CaNet)] = ligne => ligne.CaNetValeur,
        // Sans date, les récapitulatifs se classent à la fin.
        [nameof(LigneRecap.FactureLeLibelle)] = ligne => ligne.FactureLeValeur ?? DateTime.MaxValue,
        [nameof(LigneRecap.EcheanceLibelle)] = ligne => ligne.EcheanceValeur ?? DateTime.MaxValue,
    };

    /// <summary>
    /// Builds a new list from the bound LigneRecap objects on each call.
    /// </summary>
    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public List<LigneRecap> Lignes => [.. _grille.Rows.Cast<DataGridViewRow>().Select(ligne => ligne.DataBoundItem).OfType<LigneRecap>()];

    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public LigneRecap? Courante => _grille.CurrentRow?.DataBoundItem as LigneRecap;

    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public DataGridView Grille => _grille;

    /// <summary>Charge le tri mémorisé.</summary>
    public void ChargerTri() => _tri?.Charger();

    /// <summary>
    /// Opens the sort settings popup owned by the given window; it does nothing before Preparer.
    /// </summary>
    public void OuvrirTri(IWin32Window proprietaire) => _tri?.OuvrirPopup(proprietaire);

    /// <summary>
    /// Remplit la grille selon le tiers, la mission, le statut de validation et de facturation qu'on lui passe.
    /// <paramref name="idASelectionner"/> (0 = la ligne courante) est resélectionné après le remplissage.
    /// </summary>
    public void Charger(long idTiers = 0, long idMission = 0,
        FiltreValidation validation = FiltreValidation.Tous, bool? facture = null, long idASelectionner = 0)
    {
        // With no id given, the current row is kept across the reload; it stays 0 when no row is
        // current.
        if (idASelectionner == 0) { idASelectionner = Courante?.IdRecap ?? 0; }

        var missions = _depotMissions.Lister().ToDictionary(mission => mission.IdMission,
            mission => Libelles.Assembler(" — ", mission.Libelle, mission.TiersLibelle));
        // An idMission of zero or less disables the mission filter; a mission missing from the
        // dictionary gets an empty label.
        var lignes = _depot.Lister(idTiers, validation, facture)
            .Where(recap => idMission <= 0 || recap.IdMission == idMission)
            .Select(recap => new LigneRecap(recap, Libelles.Tiers(recap.IdTiers), missions.GetValueOrDefault(recap.IdMission, "")))
            .ToList();
        // The order is applied before binding, so the row order already matches the sort when the
        // grid displays it.
        if (_tri is not null) { lignes = _tri.Appliquer(lignes); }
        _grille.DataSource = lignes;
        // Glyphs are refreshed after binding, since in Programmatic mode the grid does not draw
        // them itself.
        _tri?.MettreAJourGlyphes();
        Resume = ResumeDe(lignes);
        Selectionner(idASelectionner);
    }

    /// <summary>
    /// Totals: invoiced CA sums CaValeur of invoiced lines; settled sums the amount actually paid,
    /// not CA; pending sums CaValeur of every unsettled line, invoiced or not. Example: a 1000
    /// recap invoiced and paid in full plus a 500 recap not invoiced give CA HT 1500, facturé 1000,
    /// réglé 1000, en attente 500.
    /// </summary>
    private static string ResumeDe(List<LigneRecap> lignes)
    {
        if (lignes.Count == 0) { return "Aucun récapitulatif."; }
        var caFacture = lignes.Where(ligne => ligne.Facturee).Sum(ligne => ligne.CaValeur);
        var regle = lignes.Where(ligne => ligne.Reglee).Sum(ligne => ligne.MontantRegleValeur);
        var enAttente = lignes.Where(ligne => !ligne.Reglee).Sum(ligne => ligne.CaValeur);
        return string.Join(" — ",
            $"{lignes.Count} récapitulatif(s)",
            $"CA HT {Configuration.FormateMontant(lignes.Sum(ligne => ligne.CaValeur))}",
            $"CA facturé {Configuration.FormateMontant(caFacture)}",
            $"Réglé {Configuration.FormateMontant(regle)}",
            $"En attente de règlement {Configuration.FormateMontant(enAttente)}");
    }

    public void Selectionner(long idRecap)
    {
        // Ids of zero or less mean there is nothing to select; the first matching row becomes
        // current and scrolls into view.
        if (idRecap <= 0) { return; }
        foreach (DataGridViewRow ligne in _grille.Rows)
        {
            if (ligne.DataBoundItem is LigneRecap recap && recap.IdRecap == idRecap)
            {
                ligne.Selected = true;
                _grille.CurrentCell = ligne.Cells[0];
                return;
            }
        }
    }

    /// <summary>Ouvre le récapitulatif de la ligne courante.</summary>
    public void OuvrirCourante()
    {
        // Does nothing when the grid has no current row.
        var ligne = Courante;
        if (ligne is not null) { Ouvrir?.Invoke(this, ligne); }
    }
}

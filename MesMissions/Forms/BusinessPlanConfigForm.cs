/*
 * Builds a standalone window with the list of business plans above the charge catalogue, split by
 * a movable divider. On load, each plan is read from the repository and its result is computed
 * from its daily rate, worked days and its own charges, then wrapped in a display-only row.
 * Toolbar actions open the plan detail form or call the repository. After a change, they reread
 * the whole list so the grid and the count in the status bar stay in step, and they reselect the
 * affected plan. Edits in the charge catalogue also trigger that reread, since plan results depend
 * on the charges.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using MesMissions.Core;
using MesMissions.Data;
using MesMissions.Models;
using MesMissions.Ui;
using MesMissions.Ui.Controls;

namespace MesMissions.Forms;

/// <summary>
/// Configuration des business plans, écran dédié autonome : la liste des
/// plans et le catalogue des charges, de part et d'autre d'un séparateur.
/// </summary>
public class BusinessPlanConfigForm : Form
{
    /// <summary>
    /// Serves the plans, the charges of each plan, copies, counts and deletion.
    /// </summary>
    private readonly BusinessPlanRepository _depot = new();
    /// <summary>
    /// Used only to find the source charge when a catalogue charge is duplicated.
    /// </summary>
    private readonly ConfigChargeRepository _catalogue = new();
    private readonly DataGridView _grille = new();
    /// <summary>
    /// Its edit and duplicate callbacks are wired in ConstruireCharges, and its CatalogueModifie
    /// event rereads the plan list.
    /// </summary>
    private readonly ListeChargesConfig _charges = new(avecAjout: false);
    private readonly Label _resume = new();

    /// <summary>Compose l'écran.</summary>
    public BusinessPlanConfigForm()
    {
        Text = "Configuration du business plan";
        Width = 1280;
        Height = 820;
        MinimumSize = new Size(960, 600);
        StartPosition = FormStartPosition.CenterParent;
        // The Fill zone is added before the Top and Bottom bars. WinForms docks controls in
        // reverse order of the collection, so the bars claim their edges first and the zones fill
        // what is left.
        Controls.Add(ConstruireZones());
        Controls.Add(ConstruireBarreOutils());
        Controls.Add(ConstruireBarreEtat());
        Theme.Appliquer(this);
        // Both lists are filled only once the form loads, so the constructor itself reads no data.
        Load += (_, _) => { Recharger(); _charges.Recharger(); };
    }

    private Control ConstruireBarreOutils()
    {
        var barre = new Panel { Dock = DockStyle.Top, Height = 52, Padding = new Padding(10, 10, 10, 0) };
        var actions = new FlowLayoutPanel { Dock = DockStyle.Left, AutoSize = true, WrapContents = false };
        // Appends each button to the same flow panel, so buttons appear left to right in call
        // order, 6 pixels apart.
        void Bouton(string texte, VarianteBouton variante, Action action)
        {
            var b = new BoutonMaterial { Text = texte, Variante = variante, Margin = new Padding(0, 0, 6, 0) };
            b.Click += (_, _) => action();
            actions.Controls.Add(b);
        }
        Bouton("Nouveau plan", VarianteBouton.Rempli, Creer);
        Bouton("Modifier", VarianteBouton.Teinte, Modifier);
        Bouton("Dupliquer", VarianteBouton.Contour, Dupliquer);
        Bouton("Supprimer", VarianteBouton.Contour, Supprimer);
        barre.Controls.Add(actions);
        BoutonsEcran.AjouterADroite(barre, this);
        return barre;
    }

    private Control ConstruireZones()
    {
        // With Panel1 fixed, resizing the window keeps the plan list at its height and gives the
        // change to the catalogue, within the 180 and 220 minimums.
        var zones = new SeparateurMaterial
        {
            Dock = DockStyle.Fill, Orientation = Orientation.Horizontal,
            FixedPanel = FixedPanel.Panel1, Panel1MinSize = 180, Panel2MinSize = 220,
        };
        zones.Panel1.Controls.Add(ConstruirePlans());
        zones.Panel2.Controls.Add(ConstruireCharges());
        MemoireSeparateur.Suivre(zones, "BUSINESS_PLAN_CONFIG", 300);
        return zones;
    }

    private Control ConstruirePlans()
    {
        var zone = new Panel { Dock = DockStyle.Fill, Padding = new Padding(10) };
        _grille.Dock = DockStyle.Fill;
        _grille.ReadOnly = true;
        _grille.AllowUserToAddRows = false;
        _grille.AllowUserToDeleteRows = false;
        // Without this, the grid would also add a column for every public property of LignePlan,
        // including Plan.
        _grille.AutoGenerateColumns = false;
        _grille.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        _grille.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        _grille.MultiSelect = false;
        // Weights sum to 780, so Libellé takes 200/780, about a quarter of the width.
        Colonne("Libellé", nameof(LignePlan.Libelle), 200);
        Colonne("Année", nameof(LignePlan.Annee), 70);
        Colonne("TJM", nameof(LignePlan.Tjm), 90);
        Colonne("Jours", nameof(LignePlan.Jours), 70);
        Colonne("Chiffre d'affaires", nameof(LignePlan.ChiffreAffaires), 130);
        Colonne("Rémunération nette", nameof(LignePlan.Nette), 130);
        Colonne("Part du CA", nameof(LignePlan.Taux), 90);
        // RowIndex is -1 on the header row, so a double-click there opens nothing.
        _grille.CellDoubleClick += (_, evenement) => { if (evenement.RowIndex >= 0) Modifier(); };
        // The grid is added before its header for the same reverse docking order: the header takes
        // the top and the grid fills the rest.
        zone.Controls.Add(_grille);
        zone.Controls.Add(Entete("Business plans"));
        return zone;
    }

    private void Colonne(string entete, string propriete, int largeur)
    {
        _grille.Columns.Add(new DataGridViewTextBoxColumn
        {
            HeaderText = entete, DataPropertyName = propriete,
            FillWeight = largeur, MinimumWidth = 70, SortMode = DataGridViewColumnSortMode.NotSortable,
        });
    }

    private Control ConstruireCharges()
    {
        var zone = new Panel { Dock = DockStyle.Fill };
        // Opens the charge detail modally and reports true only when it closes with OK.
        _charges.OuvrirFiche = idCharge =>
        {
            using var fiche = new BusinessChargeDetailForm(idCharge);
            return fiche.ShowDialog(this) == DialogResult.OK;
        };
        _charges.DupliquerFiche = idCharge =>
        {
            ConfigCharge? charge = _catalogue.TrouveParId(idCharge);
            // If the source charge can no longer be found, the form is not opened and false is
            // returned.
            if (charge == null) return false;
            using var fiche = new BusinessChargeDetailForm(0, duplique: charge);
            return fiche.ShowDialog(this) == DialogResult.OK;
        };
        // Plan results are computed from charges, so any catalogue change recomputes every row.
        _charges.CatalogueModifie += (_, _) => Recharger();
        zone.Controls.Add(_charges);
        zone.Controls.Add(Entete("Catalogue des charges"));
        return zone;
    }

    /// <summary>Bandeau de titre d'une zone de l'écran.</summary>
    private static Panel Entete(string titre) => new()
    {
        Dock = DockStyle.Top, Height = 26,
        Controls = { new Label { Text = titre, Dock = DockStyle.Left, AutoSize = true, Font = Typographie.TitrePetit, Padding = new Padding(10, 0, 0, 0) } },
    };

    private Control ConstruireBarreEtat()
    {
        _resume.Dock = DockStyle.Bottom;
        _resume.Height = 30;
        // Without AutoSize off, the label would size to its text and ignore the fixed height of
        // 30.
        _resume.AutoSize = false;
        _resume.Padding = new Padding(10, 6, 0, 0);
        return _resume;
    }

    /// <summary>Relit la liste des plans en recalculant chaque résultat.</summary>
    private void Recharger(long idASelectionner = 0)
    {
        // With no id given, the plan of the current row is read before the data source is
        // replaced, so the same plan can be reselected afterwards.
        if (idASelectionner == 0) idASelectionner = Courant()?.Plan.IdBusinessPlan ?? 0;
        // One ChargesDuPlan call per plan, and every result is recomputed on each reload.
        var lignes = _depot.ListerTout()
            .Select(plan => new LignePlan(plan, CalculBusinessPlan.Resultat(plan.Tjm, plan.NbjTravaille,
                _depot.ChargesDuPlan(plan.IdBusinessPlan))))
            .ToList();
        _grille.DataSource = lignes;

        _resume.ForeColor = Theme.Couleurs.SurSurfaceAttenue;
        // With 0 rows the text hints at creating a plan, with 1 it is singular, and with 3 it
        // reads "3 business plans".
        _resume.Text = lignes.Count switch
        {
            0 => "Aucun business plan. Créez-en un : les charges usuelles sont déjà prêtes.",
            1 => "1 business plan",
            _ => $"{lignes.Count} business plans",
        };
        Selectionner(idASelectionner);
    }

    /// <summary>
    /// Null when the grid has no current row, for example when it is empty.
    /// </summary>
    private LignePlan? Courant() => _grille.CurrentRow?.DataBoundItem as LignePlan;

    private void Selectionner(long idPlan)
    {
        // A linear scan. If no row matches, as after a deletion or with id 0, the selection stays
        // as the grid left it after rebinding.
        foreach (DataGridViewRow ligne in _grille.Rows)
        {
            if (ligne.DataBoundItem is LignePlan l && l.Plan.IdBusinessPlan == idPlan)
            {
                _grille.ClearSelection();
                ligne.Selected = true;
                // Moving the current cell also moves the current row, so Courant returns this plan
                // afterwards.
                _grille.CurrentCell = ligne.Cells[0];
                return;
            }
        }
    }

    private void Creer()
    {
        // Id 0 opens the form for a new plan. If it was neither validated nor saved, the list is
        // not reread.
        using var fiche = new BusinessPlanDetailForm(0);
        // Validation par le bouton, ou enregistrement puis annulation.
        if (fiche.ShowDialog(this) == DialogResult.OK || fiche.IdPlanEnregistre > 0)
            Recharger(fiche.IdPlanEnregistre);
    }

    private void Modifier()
    {
        LignePlan? ligne = Courant();
        if (ligne == null) { Avertir("Sélectionnez un business plan."); return; }
        using var fiche = new BusinessPlanDetailForm(ligne.Plan.IdBusinessPlan);
        fiche.ShowDialog(this);
        // Reloads whatever the dialog returned, which also refreshes the recomputed result of the
        // edited plan.
        Recharger(ligne.Plan.IdBusinessPlan);
    }

    private void Dupliquer()
    {
        LignePlan? ligne = Courant();
        if (ligne == null) { Avertir("Sélectionnez un business plan à dupliquer."); return; }
        // The copy is created before its form opens. The first reload shows and selects it behind
        // the dialog, and the second picks up the edits. Cancelling leaves the copy in place.
        long idCopie = _depot.Dupliquer(ligne.Plan.IdBusinessPlan);
        Recharger(idCopie);
        using var fiche = new BusinessPlanDetailForm(idCopie);
        fiche.ShowDialog(this);
        Recharger(idCopie);
    }

    private void Supprimer()
    {
        LignePlan? ligne = Courant();
        if (ligne == null) { Avertir("Sélectionnez un business plan à supprimer."); return; }
        int declinaisons = _depot.CompterDeclinaisons(ligne.Plan.IdBusinessPlan);
        // With 0 declinations a plain question is asked. With 2, the message says that both go
        // with the plan.
        DialogResult reponse = MessageBox.Show(declinaisons == 0
            ? $"Supprimer le business plan « {ligne.Plan.Libelle} » ?"
            : $"Le business plan « {ligne.Plan.Libelle} » a {declinaisons} déclinaison(s) par année, " +
              $"qui seront supprimées avec lui.{Environment.NewLine}{Environment.NewLine}Confirmez-vous la suppression ?",
            Text, MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
        if (reponse != DialogResult.Yes) return;
        _depot.Supprimer(ligne.Plan.IdBusinessPlan);
        // The current row still holds the deleted plan, whose id is no longer found, so no row is
        // explicitly reselected.
        Recharger();
    }

    private void Avertir(string message)
        => MessageBox.Show(message, Text, MessageBoxButtons.OK, MessageBoxIcon.Information);

    /// <summary>Une ligne de la liste : le plan et son résultat calculé.</summary>
    private sealed class LignePlan
    {
        /// <summary>
        /// Precomputes every displayed text. Amounts use N0 in the current culture plus the
        /// currency, a year of 0 or less shows "Modèle", and a rate of 42.37 shows with one
        /// decimal, as 42.4 %.
        /// </summary>
        public LignePlan(BusinessPlan plan, ResultatBusinessPlan resultat)
        {
            Plan = plan;
            Libelle = plan.Libelle;
            Annee = plan.Annee > 0 ? plan.Annee.ToString() : "Modèle";
            Tjm = plan.Tjm.ToString("N0") + " " + Core.Configuration.Devise;
            Jours = plan.NbjTravaille.ToString();
            ChiffreAffaires = resultat.ChiffreAffaires.ToString("N0") + " " + Core.Configuration.Devise;
            Nette = resultat.RemunerationNette.ToString("N0") + " " + Core.Configuration.Devise;
            Taux = resultat.Taux.ToString("N1") + " %";
        }
        /// <summary>
        /// Not bound to any column. It carries the id and label that the toolbar actions need.
        /// </summary>
        public BusinessPlan Plan { get; }
        public string Libelle { get; }
        public string Annee { get; }
        public string Tjm { get; }
        public string Jours { get; }
        public string ChiffreAffaires { get; }
        public string Nette { get; }
        public string Taux { get; }
    }
}

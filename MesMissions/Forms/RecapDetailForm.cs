/*
 * Edits one monthly summary for a mission. Charger loads the summary, or builds a new one from the
 * first pointage to attach. It merges the pointages already linked with those to attach, drops
 * duplicates, sorts them and shows their totals at the mission rate. Appliquer copies the invoice
 * and payment fields back, recomputes the totals through the same Totaux, and validates before
 * writing anything. It then saves the summary and attaches to the saved id every pointage not yet
 * linked to it. Charger sets _tjm and _pointages, which Appliquer relies on, so it must run first;
 * the form does this on Load.
 */
using System.Globalization;
using MesMissions.Core;
using MesMissions.Data;
using MesMissions.Models;
using MesMissions.Ui;
using MesMissions.Ui.Controls;

namespace MesMissions.Forms;

/// <summary>
/// Fiche d'un récapitulatif mensuel (une mission, un mois) : ses pointages et leurs totaux (heures, jours,
/// CA HT au TJM de la mission), puis le suivi de la facture et de son règlement. Ouverte avec des pointages
/// à rattacher, elle les ajoute ; sans récapitulatif (0), elle en crée un pour le mois et la mission du
/// premier d'entre eux.
/// </summary>
public class RecapDetailForm : Form
{
    /// <summary>
    /// Amounts are written with the French culture, so the decimal separator is a comma whatever
    /// the user's culture.
    /// </summary>
    private static readonly CultureInfo Fr = CultureInfo.GetCultureInfo("fr-FR");

    private readonly RecapMoisRepository _depot = new();
    private readonly PointageRepository _depotPointages = new();
    private readonly MissionRepository _depotMissions = new();

    /// <summary>
    /// A value of zero or less means a new summary is built in Charger.
    /// </summary>
    private readonly long _idRecap;
    /// <summary>
    /// The ids of pointages to attach; a null argument becomes an empty list.
    /// </summary>
    private readonly IReadOnlyList<long> _pointagesAAjouter;
    private RecapMois _recap = new();
    private List<Pointage> _pointages = [];
    /// <summary>
    /// The rate used for every total, set in Charger: the mission's retained rate when positive,
    /// otherwise the configured default.
    /// </summary>
    private int _tjm;

    private readonly Label _entete = new() { Dock = DockStyle.Top, Height = 34, AutoSize = false };
    private readonly DataGridView _grille = new();
    private readonly Label _totaux = new() { Dock = DockStyle.Bottom, Height = 28, AutoSize = false };
    private readonly CheckBox _valide = new() { Text = "Validé", AutoSize = true };
    private readonly CheckBox _facture = new() { Text = "Facturé", AutoSize = true };
    private readonly ChampDate _factureLe = new() { Libelle = "Facturé le" };
    private readonly ChampTexte _detailFacture = new() { Libelle = "Détail de la facture" };
    private readonly ChampTexte _joursForces = new() { Libelle = "Jours facturés (forcés)", AligneADroite = true };
    private readonly ChampDelaiReglement _delai = new();
    private readonly CheckBox _reglee = new() { Text = "Facture réglée", AutoSize = true };
    private readonly ChampDate _regleeLe = new() { Libelle = "Réglée le" };
    private readonly ChampTexte _montant = new() { Libelle = "Montant réglé", AligneADroite = true };
    private readonly ChampTexte _frais = new() { Libelle = "Frais déduits", AligneADroite = true };
    private readonly ChampTexte _caNet = new() { Libelle = "CA net", AligneADroite = true };
    private readonly ChampTexte _commentaire = new() { Libelle = "Commentaire", MultiLignes = true };

    public RecapDetailForm(long idRecap, IReadOnlyList<long>? pointagesAAjouter = null)
    {
        _idRecap = idRecap;
        _pointagesAAjouter = pointagesAAjouter ?? [];
        Text = "Récapitulatif mensuel";
        Width = 1000;
        Height = 780;
        MinimumSize = new Size(820, 640);
        StartPosition = FormStartPosition.CenterParent;

        // The pointage card fills last, below the header and the invoice card, which are both
        // docked Top; the header, added after the invoice card, sits above it.
        Controls.Add(ConstruirePointages());
        Controls.Add(ConstruireSuivi());
        Controls.Add(_entete);
        Controls.Add(ConstruireBoutons());
        _entete.Padding = new Padding(10, 8, 10, 0);
        _entete.Font = Typographie.TitrePetit;
        Theme.Appliquer(this);
        Load += (_, _) => Charger();
    }

    private Control ConstruirePointages()
    {
        Carte carte = new() { Titre = "Pointages", Dock = DockStyle.Fill, EcartBas = 0 };
        _grille.Dock = DockStyle.Fill;
        _grille.ReadOnly = true;
        _grille.AllowUserToAddRows = false;
        _grille.AllowUserToDeleteRows = false;
        _grille.AutoGenerateColumns = false;
        _grille.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        _grille.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        foreach (var (entete, propriete, poids) in new[]
                 {
                     ("Date", nameof(LigneRecapPointage.Date), 14), ("Libellé", nameof(LigneRecapPointage.Libelle), 40),
                     ("Heures", nameof(LigneRecapPointage.Heures), 12), ("Journées", nameof(LigneRecapPointage.Jours), 12),
                     ("Facturé", nameof(LigneRecapPointage.Facture), 10),
                 })
        {
            _grille.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = entete, DataPropertyName = propriete, FillWeight = poids });
        }
        _totaux.TextAlign = ContentAlignment.MiddleLeft;
        _totaux.Font = Typographie.Libelle;
        carte.Controls.Add(_grille);
        carte.Controls.Add(_totaux);
        Panel bord = new() { Dock = DockStyle.Fill, Padding = new Padding(10, 0, 10, 10) };
        bord.Controls.Add(carte);
        return bord;
    }

    private Control ConstruireSuivi()
    {
        // The card height is computed from its title and a 330-pixel content area that holds the
        // fields placed below.
        Carte carte = new() { Titre = "Facture et règlement", Dock = DockStyle.Top, Height = Carte.Hauteur("Facture et règlement", 330) };
        Panel contenu = new() { Dock = DockStyle.Fill };
        // Gives a field absolute bounds inside the content panel and adds it there; the default
        // height of 50 suits the labelled fields.
        void Placer(Control champ, int x, int y, int largeur, int hauteur = 50)
        {
            champ.SetBounds(x, y, largeur, hauteur);
            contenu.Controls.Add(champ);
        }
        Placer(_valide, 0, 16, 100, 24);
        Placer(_facture, 110, 16, 100, 24);
        Placer(_factureLe, 220, 0, 150);
        Placer(_detailFacture, 386, 0, 300);
        Placer(_joursForces, 702, 0, 180);
        Placer(_delai, 0, 62, ChampDelaiReglement.LargeurConseillee);
        Placer(_reglee, 0, 140, 140, 24);
        Placer(_regleeLe, 150, 124, 150);
        Placer(_montant, 316, 124, 160);
        Placer(_frais, 492, 124, 160);
        Placer(_caNet, 668, 124, 160);
        Placer(_commentaire, 0, 186, 880, 130);
        carte.Controls.Add(contenu);
        Panel bord = new() { Dock = DockStyle.Top, Height = carte.Height + 10, Padding = new Padding(10, 0, 10, 10) };
        bord.Controls.Add(carte);
        return bord;
    }

    private Control ConstruireBoutons()
    {
        BoutonMaterial valider = new() { Text = "Valider", Variante = VarianteBouton.Rempli };
        BoutonMaterial annuler = new() { Text = "Annuler", Variante = VarianteBouton.Texte, DialogResult = DialogResult.Cancel };
        // A refused entry leaves the form open; only a successful save closes it with OK.
        valider.Click += (_, _) =>
        {
            if (Appliquer()) DialogResult = DialogResult.OK;
        };
        return BoutonsEcran.BarreFiche(this, valider, fermer: annuler);
    }

    /// <summary>
    /// Le récapitulatif, ses pointages et ceux à rattacher ; un récapitulatif inconnu ferme la fiche.
    /// </summary>
    internal void Charger()
    {
        // Ids for which TrouveParId yields nothing are dropped by OfType, so the ids passed in may
        // be stale.
        var aAjouter = _pointagesAAjouter.Select(_depotPointages.TrouveParId).OfType<Pointage>().ToList();
        // A known id loads that summary. An unknown one warns, closes with Cancel and leaves every
        // control unfilled.
        if (_idRecap > 0)
        {
            RecapMois? recap = _depot.TrouveParId(_idRecap);
            if (recap is null)
            {
                MessageBox.Show($"Récapitulatif ID {_idRecap} inconnu !", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                DialogResult = DialogResult.Cancel;
                Close();
                return;
            }
            _recap = recap;
        }
        else if (aAjouter.FirstOrDefault() is { } premier)
        {
            Mission? mission = _depotMissions.TrouveParId(premier.IdMission);
            _recap = new RecapMois
            {
                PeriodeDebut = RecapMoisRepository.PremierDuMois(premier.Date),
                IdMission = premier.IdMission,
                IdTiers = mission?.IdTiers ?? 0,
                DelaiReglement = mission?.DelaiReglement ?? DelaiReglement.Vide,
            };
        }

        Mission? missionDuRecap = _depotMissions.TrouveParId(_recap.IdMission);
        // A missing mission, or a rate of zero or less, falls back to the configured default rate.
        _tjm = missionDuRecap?.TjmRetenu > 0 ? missionDuRecap.TjmRetenu : Configuration.TjmParDefaut;
        // Stored pointages are read only for a saved summary. When a pointage is both stored and
        // to be attached, GroupBy keeps the stored copy because it comes first. The list is then
        // ordered by date, then start time.
        _pointages = (_recap.IdRecapMois > 0 ? _depotPointages.ListerParRecap(_recap.IdRecapMois) : [])
            .Concat(aAjouter)
            .GroupBy(pointage => pointage.IdPointage).Select(groupe => groupe.First())
            .OrderBy(pointage => pointage.Date).ThenBy(pointage => pointage.HeureDebut)
            .ToList();

        _entete.ForeColor = Theme.Couleurs.SurSurface;
        // Month and year, mission and third party are joined with dashes, passing an empty string
        // for any missing part.
        _entete.Text = Libelles.Assembler(" — ",
            _recap.PeriodeDebut is { } debut ? Libelles.MoisAnnee(debut) : "",
            missionDuRecap?.Libelle ?? "", missionDuRecap?.TiersLibelle ?? "");
        _valide.Checked = _recap.Valide;
        _facture.Checked = _recap.Facture;
        // The dates are set without raising their change event.
        _factureLe.DefinirSansEvenement(_recap.FactureLe);
        _detailFacture.Texte = _recap.DetailFacture;
        _joursForces.Texte = Libelles.JourneesSaisie(_recap.NbJoursForces);
        _delai.Definir(_recap.DelaiReglement);
        _reglee.Checked = _recap.FactureReglee;
        _regleeLe.DefinirSansEvenement(_recap.FactureRegleeLe);
        // Zero amounts show as blank fields instead of 0,00.
        _montant.Texte = Montant(_recap.FactureRegleeMontant);
        _frais.Texte = Montant(_recap.FactureFraisDeduits);
        _caNet.Texte = Montant(_recap.TotalCaNet);
        _commentaire.Texte = _recap.Commentaire;

        _grille.DataSource = _pointages.Select(pointage => new LigneRecapPointage(pointage)).ToList();
        // The footer uses the same Totaux as the save, so what is shown is what Appliquer stores.
        var (heures, jours, ca) = Totaux(_pointages, _tjm);
        _totaux.ForeColor = Theme.Couleurs.SurSurface;
        _totaux.Text = $"{_pointages.Count} pointage(s) — {Libelles.Heures(heures)} — {Libelles.Jours(jours)} — "
            + $"CA HT {Configuration.FormateMontant(ca)} (TJM {Configuration.FormateMontant(_tjm)})";
    }

    /// <summary>
    /// Les totaux du récapitulatif : heures et jours facturés, et CA HT de chaque pointage au TJM, arrondi
    /// au centime (un pointage non facturé ne compte pas).
    /// </summary>
    internal static (decimal Heures, decimal Jours, decimal CaHt) Totaux(IEnumerable<Pointage> pointages, int tjm)
    {
        // Each pointage's revenue is rounded to the cent before summing, with .NET's default
        // to-even rounding. Three pointages of 0.125 billed day at a rate of 333 give 41.62 each,
        // so 124.86 in total, where rounding the sum 124.875 would give 124.88.
        decimal heures = 0, jours = 0, ca = 0;
        foreach (Pointage pointage in pointages)
        {
            heures += pointage.HeuresFacturees;
            jours += pointage.JoursFactures;
            ca += Math.Round(pointage.JoursFactures * tjm, 2);
        }
        return (heures, jours, ca);
    }

    /// <summary>
    /// Enregistre le récapitulatif avec ses totaux, puis y rattache les pointages. <c>false</c> sans rien
    /// écrire sur une saisie refusée.
    /// </summary>
    internal bool Appliquer()
    {
        // The totals are recomputed from the loaded pointages at save time and are not read from
        // any field.
        var (heures, jours, ca) = Totaux(_pointages, _tjm);
        _recap.Valide = _valide.Checked;
        _recap.Facture = _facture.Checked;
        _recap.FactureLe = _factureLe.Date;
        _recap.DetailFacture = _detailFacture.Texte.Trim();
        _recap.NbJoursForces = Outils.Nombre(_joursForces.Texte);
        _recap.DelaiReglement = _delai.Valeur;
        _recap.FactureReglee = _reglee.Checked;
        _recap.FactureRegleeLe = _regleeLe.Date;
        _recap.FactureRegleeMontant = Outils.Nombre(_montant.Texte);
        _recap.FactureFraisDeduits = Outils.Nombre(_frais.Texte);
        _recap.TotalCaNet = Outils.Nombre(_caNet.Texte);
        _recap.Commentaire = _commentaire.Texte;
        _recap.NbHeures = heures;
        _recap.NbJours = jours;
        _recap.CaHt = ca;

        // An empty string means the summary passed validation. On a refusal the in-memory summary
        // already holds the edits, and the next attempt reassigns every field from the controls.
        string erreur = _recap.Valider();
        if (erreur.Length > 0)
        {
            MessageBox.Show(erreur, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }

        // The returned id is the one every pointage is attached to, including a newly assigned id
        // for a new summary.
        long idRecap = _depot.Enregistrer(_recap);
        // Only pointages not already linked to this id are attached. For a new summary, that is
        // all of them.
        _depotPointages.RattacherAuRecap(_pointages.Where(pointage => pointage.IdRecapMois != idRecap)
            .Select(pointage => pointage.IdPointage), idRecap);
        // Libelles.Vider is called with the summary table name and the saved id.
        Libelles.Vider("RECAP_MOIS", idRecap);
        return true;
    }

    private static string Montant(decimal valeur) => valeur == 0 ? "" : valeur.ToString("0.00", Fr);

    /// <summary>
    /// Read-only row built once per pointage. It shows NbHeures and NbJours, while the totals use
    /// HeuresFacturees and JoursFactures, and Oui/Non from NonFacture.
    /// </summary>
    private sealed class LigneRecapPointage(Pointage pointage)
    {
        public string Date { get; } = OutilsDate.VersChaine(pointage.Date);
        public string Libelle { get; } = pointage.Libelle;
        public string Heures { get; } = Libelles.Heures(pointage.NbHeures);
        public string Jours { get; } = Libelles.Jours(pointage.NbJours);
        public string Facture { get; } = pointage.NonFacture ? "Non" : "Oui";
    }
}

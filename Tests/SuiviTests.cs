/*
 * Tests time tracking and the business plan: pointage durations and validation, the monthly
 * recap's totals and reports, the forecast Gantt chart, the statistics screen, and the plan's
 * charge calculation and three-year projection. Helpers create missions and pointages in March
 * 2025. Champ and Appeler reach private fields and parameterless methods of the forms by
 * reflection, so renaming those members breaks these tests. Each screen is loaded by calling its
 * private loading methods in the order the test needs.
 */
using System.Reflection;
using MesMissions.Core;
using MesMissions.Data;
using MesMissions.Forms;
using MesMissions.Models;
using MesMissions.Ui.Controls;
using Microsoft.Data.Sqlite;

namespace MesMissions.Tests;

/// <summary>Le suivi du temps (pointages, récapitulatifs, prévisions, statistiques) et le business plan.</summary>
public sealed class SuiviTests : BaseDeTest
{
    /// <summary>
    /// Each test gets fresh repositories, since xUnit builds a new instance of the class per test.
    /// </summary>
    private readonly PointageRepository _pointages = new();
    private readonly RecapMoisRepository _recaps = new();
    private readonly BusinessPlanRepository _plans = new();
    private static readonly DateTime Mois = new(2025, 3, 1);

    /// <summary>
    /// Creates a mission whose status defaults to Demarre and whose TJM defaults to 500, and
    /// returns its id.
    /// </summary>
    private static long Mission(string libelle, string statut = MissionStatuts.Demarre, int tjm = 500) =>
        new MissionRepository().Enregistrer(new Mission { Libelle = libelle, Statut = statut, TjmDonne = tjm });

    /// <summary>
    /// jour is the day of March: 3 gives 3 March 2025. The duration is recalculated with the
    /// general settings and must validate (empty message) before it is saved; the id is returned.
    /// </summary>
    private long Pointer(long idMission, int jour, string debut, string fin, int pause, string commentaire = "", bool nonFacture = false)
    {
        var pointage = new Pointage
        {
            IdMission = idMission, Libelle = "Développement", Date = Mois.AddDays(jour - 1),
            HeureDebut = TimeSpan.Parse(debut), HeureFin = TimeSpan.Parse(fin), PauseRepasMinutes = pause,
            Commentaire = commentaire, NonFacture = nonFacture,
        };
        pointage.RecalculerDuree(ReglagesPointage.Generaux);
        Assert.Equal("", pointage.Valider());
        return _pointages.Enregistrer(pointage);
    }

    /// <summary>
    /// Reads a private instance field; a wrong name fails with a NullReferenceException.
    /// </summary>
    private static T Champ<T>(object objet, string nom) =>
        (T)objet.GetType().GetField(nom, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(objet)!;

    /// <summary>
    /// Invokes a private parameterless instance method by name.
    /// </summary>
    private static void Appeler(object objet, string nom) =>
        objet.GetType().GetMethod(nom, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(objet, null);

    [Fact]
    public void Duree_d_un_pointage_pause_repas_bornes_et_conversion_en_jours()
    {
        // Le matin seul ne couvre pas 13 h : pas de pause ; la journée entière garde la pause saisie.
        Assert.Equal(0, ReglesMetier.PauseRepasApresHoraires(TimeSpan.Parse("08:00"), TimeSpan.Parse("12:00"), 60, 120));
        Assert.Equal(60, ReglesMetier.PauseRepasApresHoraires(TimeSpan.Parse("08:00"), TimeSpan.Parse("17:00"), 60, 120));
        // When the entered pause is 0, the last argument, 120 minutes, is used for a day that
        // covers lunch.
        Assert.Equal(120, ReglesMetier.PauseRepasApresHoraires(TimeSpan.Parse("08:00"), TimeSpan.Parse("17:00"), 0, 120));

        var journee = new Pointage { Date = Mois, Libelle = "x", HeureDebut = TimeSpan.Parse("08:00"), HeureFin = TimeSpan.Parse("17:00"), PauseRepasMinutes = 60 };
        journee.RecalculerDuree();
        // 08:00 to 17:00 is 540 minutes minus a 60-minute pause, so 480 minutes or 8 h. 8 / 7 h
        // gives 1.143 days.
        Assert.Equal((480, 8m, 1.143m), (journee.NbMinutes, journee.NbHeures, journee.NbJours));

        // Réglages bornés à 1 h – 6 h : la durée est ramenée dans les bornes.
        var bornes = ReglagesPointage.Defaut with { MinutesMini = 60, MinutesMaxi = 360 };
        // With a 360-minute maximum, the 480 minutes are brought down to 360.
        journee.RecalculerDuree(bornes);
        Assert.Equal(360, journee.NbMinutes);
        Assert.Equal("ramenée au maximum de " + OutilsDate.LibelleDuree(360), bornes.Ajustement(480));
        // Fifteen minutes are raised to the 60-minute minimum.
        Assert.Equal(60, bornes.Ajuster(15));

        // Au-delà de 12 h, la journée ne compte pas plus de 12 h en jours.
        Assert.Equal(ReglesMetier.PointageEnJours(12m), ReglesMetier.PointageEnJours(14m));
    }

    [Fact]
    public void Pointage_refuse_fin_avant_debut_et_pause_plus_longue_que_la_journee()
    {
        // End before start is checked before anything else.
        var pointage = new Pointage { Date = Mois, Libelle = "x", HeureDebut = TimeSpan.Parse("14:00"), HeureFin = TimeSpan.Parse("09:00") };
        pointage.RecalculerDuree();
        Assert.Equal("L'heure de fin doit être postérieure à l'heure de début.", pointage.Valider());

        pointage.HeureFin = TimeSpan.Parse("15:00");
        pointage.PauseRepasMinutes = 90;
        pointage.RecalculerDuree();
        // 14:00 to 15:00 is 60 minutes, shorter than the 90-minute pause.
        Assert.Equal("La pause déduite dépasse la durée de la journée.", pointage.Valider());
    }

    [Fact]
    public void Recap_du_mois_calcule_depuis_ses_pointages_valides_et_exporte_en_deux_formes()
    {
        long idMission = Mission("Refonte du SI");
        // A pointage on another mission must stay out of this mission's recap.
        long autre = Mission("Audit", tjm: 700);
        // Day 3 is 7 h after the pause, day 4 is 3.5 h, and day 5 is 7 h not billed.
        var ids = new List<long>
        {
            Pointer(idMission, 3, "09:00", "17:00", 60, "<p>Analyse des flux</p>"),
            Pointer(idMission, 4, "09:00", "12:30", 0),
            Pointer(idMission, 5, "09:00", "17:00", 60, nonFacture: true),
        };
        Pointer(autre, 4, "14:00", "18:00", 0);
        _pointages.DefinirValidation(ids, true);
        Assert.Equal(3, _pointages.Lister(idMission, FiltreValidation.Valides).Count);

        // PeriodeDebut is given as 11 March and is read back as 1 March, so the period is stored
        // as its month.
        var recap = new RecapMois { PeriodeDebut = Mois.AddDays(10), IdMission = idMission };
        long idRecap = _recaps.Enregistrer(recap);
        // The pointages are attached first; MajTotaux then recomputes the totals from them.
        _pointages.RattacherAuRecap(ids, idRecap);
        Assert.True(_recaps.MajTotaux(idRecap));

        // 7 h + 3,5 h facturées (le pointage non facturé ne compte pas), 7 h = 1 jour, TJM 500.
        var lu = _recaps.TrouveParId(idRecap)!;
        Assert.Equal((Mois, 10.5m, 1.5m, 750m), (lu.PeriodeDebut, lu.NbHeures, lu.NbJours, lu.CaHt));
        // Every validated pointage is now in the recap, so none remains outside it.
        Assert.Empty(_pointages.Lister(idMission, horsRecapSeulement: true));

        // La sélection automatique de l'agenda ne retient que les pointages hors récapitulatif, même tous affichés.
        long horsRecap = Pointer(idMission, 6, "09:00", "12:00", 0);
        _pointages.DefinirValidation([horsRecap], true);
        using (var agenda = new AgendaForm())
        {
            agenda.Show();
            var liste = Champ<ListePointages>(agenda, "_pointages");
            liste.Charger(horsRecapSeulement: false);
            // The list shows every pointage, including those already in a recap. The automatic
            // selection must still pick only the new one.
            Appeler(agenda, "SelectionAutomatique");
            Assert.Equal([horsRecap], liste.Lignes.Where(ligne => ligne.Selection).Select(ligne => ligne.IdPointage));
        }

        string detaille = _recaps.Rapport(idRecap, FormatExportRecap.Detaille).EnTexte();
        string simplifie = _recaps.Rapport(idRecap, FormatExportRecap.Simplifie).EnTexte();
        Assert.StartsWith("Récapitulatif « Mars 2025 », mission « Refonte du SI »", detaille);
        Assert.Contains("Analyse des flux", detaille);
        Assert.DoesNotContain("Analyse des flux", simplifie);
        // The simplified report has one bullet line per pointage, three here, with the unbilled
        // one marked "non facturé".
        Assert.Equal(3, simplifie.Split('\n').Count(ligne => ligne.StartsWith("* ")));
        Assert.Contains("non facturé", simplifie);
        Assert.Contains("Refonte du SI", _recaps.Rapport(idRecap).EnHtml());

        // Tous les récapitulatifs de la mission : un total de mission en fin de rapport.
        var mission = _recaps.RapportMission(idMission, FormatExportRecap.Simplifie);
        Assert.Equal("Total de la mission « Refonte du SI » (1 récapitulatif)", mission.TotalMission!.Titre);
    }

    [Fact]
    public void Frise_des_previsions_garde_les_lignes_datees_des_missions_du_filtre()
    {
        long active = Mission("Active", MissionStatuts.EnCoursClient);
        long terminee = Mission("Terminée", MissionStatuts.Termine);
        var depot = new PrevisionRepository();
        // Of the three forecasts, one is dated with an end date, one has no end date, and one
        // belongs to a finished mission.
        depot.Enregistrer(new Prevision { IdMission = active, DateDebut = Mois, DateFin = Mois.AddDays(20) });
        depot.Enregistrer(new Prevision { IdMission = active, DateDebut = Mois.AddMonths(1) });
        depot.Enregistrer(new Prevision { IdMission = terminee, DateDebut = Mois, DateFin = Mois.AddDays(5) });

        using var ecran = new PrevisionListForm();
        // The filters are loaded before the list is rebuilt, as the screen does.
        Appeler(ecran, "ChargerFiltres");
        Appeler(ecran, "Recharger");
        var taches = Champ<List<TacheGantt>>(Champ<FriseGantt>(ecran, "_frise"), "_taches");

        // A single bar remains: the forecast without an end date and the finished mission's
        // forecast are both left out.
        var tache = Assert.Single(taches);
        Assert.Equal((active, "Active", Mois, Mois.AddDays(20)), (tache.IdMission, tache.Mission, tache.Debut, tache.Fin));
        Assert.Contains("Statut : " + MissionStatuts.Instance.Libelle(MissionStatuts.EnCoursClient), tache.InfoBulle);
    }

    [Fact]
    public void Statistiques_comptent_par_statut_et_par_mois_de_creation()
    {
        long ancienne = Mission("A", MissionStatuts.Termine);
        Mission("B", MissionStatuts.Demarre);
        Mission("C", MissionStatuts.Demarre);
        // La plus ancienne est créée onze mois plus tôt : les mois vides comptent zéro, dix mois au plus.
        using (var connexion = Database.OuvreConnexion())
        using (var commande = new SqliteCommand("UPDATE MISSION SET CREATION_DH = @dh WHERE IDMISSION = @id", connexion))
        {
            // The creation date is moved eleven months back, outside the ten months the chart
            // shows.
            commande.Parameters.AddWithValue("@dh", DateTime.Today.AddMonths(-11));
            commande.Parameters.AddWithValue("@id", ancienne);
            commande.ExecuteNonQuery();
        }

        using var ecran = new StatistiqueForm();
        Appeler(ecran, "ChargerFiltres");
        Appeler(ecran, "Recharger");

        var statuts = Champ<Anneau>(ecran, "_statut").Parts;
        // The statuses are counted: two started missions and one finished one.
        Assert.Equal([new PartGraphique("Démarré", 2), new PartGraphique("Terminé", 1)], statuts);
        var mois = Champ<List<PartGraphique>>(Champ<Histogramme>(ecran, "_mois"), "_points");
        Assert.Equal(10, mois.Count);
        // Nine empty months are followed by the current month with the two missions created today;
        // the back-dated mission falls outside the window.
        Assert.Equal([0, 0, 0, 0, 0, 0, 0, 0, 0, 2], mois.Select(point => point.Valeur));
    }

    /// <summary>
    /// Creates a charge setting whose code is also its label, and returns its id.
    /// </summary>
    private long Charge(string code, string type, string calcul, string base_, decimal valeur) =>
        new ConfigChargeRepository().Enregistrer(new ConfigCharge
        {
            Code = code, ChargeType = type, ChargeLibelle = code, TypeCalcul = calcul, BaseCalcul = base_, MontantCalcul = valeur,
        });

    /// <summary>Un plan de 200 jours à 500 € : loyer 12 000 €, salaire 30 000 €, charges sociales 45 % du salaire.</summary>
    private long PlanAvecTroisCharges()
    {
        long idPlan = _plans.Enregistrer(new BusinessPlan { Libelle = "Indépendant", Tjm = 500, NbjTravaille = 200 });
        _plans.EnregistrerCharges(idPlan,
        [
            new ChargeCalcul { IdConfigCharge = Charge("LOYER", TypesCharge.Charge, TypesCalculCharge.Montant, "", 0), Valeur = 12000 },
            new ChargeCalcul { IdConfigCharge = Charge("SALAIRE", TypesCharge.Remuneration, TypesCalculCharge.Montant, "", 0), Valeur = 30000 },
            new ChargeCalcul { IdConfigCharge = Charge("SOCIAL", TypesCharge.Charge, TypesCalculCharge.Taux, TypesCharge.Remuneration, 0), Valeur = 45 },
        ]);
        return idPlan;
    }

    [Fact]
    public void Business_plan_calcule_les_taux_sur_leur_base_et_projette_trois_annees()
    {
        long idPlan = PlanAvecTroisCharges();
        var charges = _plans.ChargesDuPlan(idPlan);

        // SOCIAL is 45 % of the Remuneration charges: 45 % of 30 000 is 13 500.
        Assert.Equal(13500m, CalculBusinessPlan.Montant(charges[2], 500, 200, charges));
        // 500 × 200 = 100 000. Charges are 12 000 + 13 500 = 25 500. 100 000 − 25 500 − 30 000 =
        // 44 500, and 30 000 + 44 500 = 74 500, which is 74.5 % of 100 000.
        Assert.Equal(new ResultatBusinessPlan(100000m, 25500m, 30000m, 44500m, 74500m, 74.5m),
            CalculBusinessPlan.Resultat(500, 200, charges));

        // L'année 2026 est gardée avec un autre TJM ; 2025 et 2027 reprennent le plan modèle.
        _plans.Enregistrer(new BusinessPlan { Libelle = "Indépendant", Annee = 2026, IdBusinessPere = idPlan, Tjm = 600, NbjTravaille = 200 });
        // TrouveAnnee finds the id of the plan's 2026 year, which receives a copy of the model's
        // charges.
        _plans.EnregistrerCharges(_plans.TrouveAnnee(idPlan, 2026), charges);

        using var ecran = new BusinessPlanForm();
        Appeler(ecran, "ChargerListes");
        // The model is selected without raising its change event, and the start year is set before
        // the reload builds the year cards.
        Champ<ChampListe>(ecran, "_modele").SelectionnerSansEvenement(idPlan.ToString());
        Champ<ChampTexte>(ecran, "_anneeDebut").Texte = "2025";
        Appeler(ecran, "Recharger");

        var annees = Champ<System.Collections.IList>(ecran, "_annees").Cast<Carte>().ToList();
        Assert.Equal(["2025", "2026 (enregistrée)", "2027"], annees.Select(annee => annee.Titre));
        // Only 2026 uses its saved TJM of 600; the other years take the model's 500.
        Assert.Equal(["500", "600", "500"], annees.Select(annee => Champ<ChampTexte>(annee, "_tjm").Texte));
        Assert.Contains("Rémunération : 30", Champ<Label>(annees[1], "_resultat").Text);
    }

    [Fact]
    public void Plan_et_charges_relus_dupliques_puis_supprimes_avec_leurs_annees()
    {
        long idPlan = PlanAvecTroisCharges();
        // A saved year with the same label is created under the plan.
        _plans.Enregistrer(new BusinessPlan { Libelle = "Indépendant", Annee = 2026, IdBusinessPere = idPlan, Tjm = 600, NbjTravaille = 190 });

        var lu = _plans.ChargesDuPlan(idPlan);
        Assert.Equal(["LOYER", "SALAIRE", "SOCIAL"], lu.Select(charge => charge.Libelle));
        // Charges are numbered 1 to 3 in the order they were saved.
        Assert.Equal([1, 2, 3], lu.Select(charge => charge.Ordre));
        Assert.Equal((TypesCalculCharge.Taux, TypesCharge.Remuneration, 45m), (lu[2].CalculType, lu[2].CalculBase, lu[2].Valeur));
        // The 2026 year shares the label but is not listed among the models.
        Assert.Equal(["Indépendant"], _plans.ListerModeles().Select(plan => plan.Libelle));

        long copie = _plans.Dupliquer(idPlan);
        // The copy gets " (copie)" added to its label and the same charge settings and values.
        Assert.Equal("Indépendant (copie)", _plans.TrouveParId(copie)!.Libelle);
        Assert.Equal(lu.Select(charge => (charge.IdConfigCharge, charge.Valeur)),
            _plans.ChargesDuPlan(copie).Select(charge => (charge.IdConfigCharge, charge.Valeur)));

        _plans.Supprimer(idPlan);
        // Deleting the plan also removes its 2026 year, while the copy keeps its three charges.
        Assert.Equal([copie], _plans.ListerTout().Select(plan => plan.IdBusinessPlan));
        Assert.Equal(3, _plans.ChargesDuPlan(copie).Count);
    }
}

/*
 * Gathers the dashboard figures from the SQLite database: mission counts by status, unshown
 * reminders, to-do counts, the forecast revenue of a month, the agenda of one day and two lists of
 * time entries needing attention. Each public method opens its own connection through
 * Database.OuvreConnexion and disposes it before returning. The private helpers TjmParMission and
 * LibellesMissions each open a separate connection and load every mission's rate or label into a
 * dictionary used for lookups. Dates are always sent to SQL as yyyy-MM-dd text through Jour, so
 * DATE columns are compared against that text form.
 */
using MesMissions.Core;
using Microsoft.Data.Sqlite;

namespace MesMissions.Data;

/// <summary>Alimentation du tableau de bord.</summary>
public class TableauBordRepository
{
    /// <summary>
    /// Used only by CompterMissions, which delegates each per-status count to it.
    /// </summary>
    private readonly MissionRepository _missions = new MissionRepository();
    /// <summary>
    /// Used only in Agenda, to turn a forecast TYPE code into its label under the PREV_TYPE key.
    /// </summary>
    private readonly ParametreRepository _parametres = new ParametreRepository();

    /// <summary>
    /// Adds one count per status given: no statuses gives 0, and a status passed twice is counted
    /// twice.
    /// </summary>
    public int CompterMissions(params string[] statuts) =>
        statuts.Sum(statut => _missions.Compter(statut));

    public int CompterRappels()
    {
        using var connexion = Database.OuvreConnexion();
        // COALESCE makes reminders whose DEJA_AFFICHE is null count as not yet shown.
        using var commande = new SqliteCommand(
            "SELECT COUNT(*) FROM RAPPEL WHERE COALESCE(DEJA_AFFICHE, 0) = 0", connexion);
        return Convert.ToInt32(commande.ExecuteScalar());
    }

    public int CompterTodo(string liste)
    {
        using var connexion = Database.OuvreConnexion();
        var sql = "SELECT COUNT(*) FROM TODO_LIST";
        // An empty list name counts the to-dos of every list; otherwise only rows whose LISTE_NOM
        // equals it are counted, through a bound parameter added on the same condition.
        if (liste.Length > 0) sql += " WHERE LISTE_NOM = @liste";
        using var commande = new SqliteCommand(sql, connexion);
        if (liste.Length > 0) commande.Parameters.AddWithValue("@liste", liste);
        return Convert.ToInt32(commande.ExecuteScalar());
    }

    /// <summary>
    /// Returns the forecast for the calendar month containing mois, summed from three sources in
    /// turn: month recaps, time entries not attached to a recap, then forecast working days with no
    /// time entry.
    /// </summary>
    public (decimal CaHt, decimal CaTotal) CaPrevisionnelMois(DateTime mois)
    {
        var debut = new DateTime(mois.Year, mois.Month, 1);
        // The last day of the month: a date in February of a leap year gives the 1st to the 29th.
        var fin = debut.AddMonths(1).AddDays(-1);
        decimal ht = 0, total = 0;

        using var connexion = Database.OuvreConnexion();

        // Only recaps whose period starts on the first of the month are read; each adds the same
        // amount to both HT and the total.
        using (var recap = new SqliteCommand(
            "SELECT FACTURE_REGLEE, TOTAL_CA_NET, CA_HT FROM RECAP_MOIS WHERE PERIODE_DEBUT = @debut",
            connexion))
        {
            recap.Parameters.AddWithValue("@debut", Jour(debut));
            using var lecteur = recap.ExecuteReader();
            while (lecteur.Read())
            {
                var facture = lecteur.GetInt64(0) != 0;
                var net = lecteur.GetDecimal(1);
                // A settled invoice with a positive net uses the net, otherwise CA_HT: settled
                // with net 5000 and CA_HT 4800 gives 5000, unsettled gives 4800.
                var montant = facture && net > 0 ? net : lecteur.GetDecimal(2);
                ht += montant;
                total += montant;
            }
        }

        // Pointages non encore rattachés à un récap. Ils comptent en HT s'ils
        // sont validés, et toujours en CA global.
        var pointesDeja = new HashSet<string>();
        // Rates are loaded once for the whole month rather than per entry.
        var tjmParMission = TjmParMission();
        using (var pointages = new SqliteCommand(
            "SELECT DATE, IDMISSION, IDRECAP_MOIS, NB_MINUTES, VALIDE, NON_FACTURE FROM POINTAGE_J " +
            "WHERE DATE >= @debut AND DATE <= @fin", connexion))
        {
            pointages.Parameters.AddWithValue("@debut", Jour(debut));
            pointages.Parameters.AddWithValue("@fin", Jour(fin));
            using var lecteur = pointages.ExecuteReader();
            while (lecteur.Read())
            {
                var quand = lecteur.IsDBNull(0) ? "" : lecteur.GetString(0);
                var idMission = lecteur.GetInt64(1);
                // The date;mission key is recorded before the filter below, so even skipped
                // entries stop the forecast pass from counting that day again.
                pointesDeja.Add($"{quand};{idMission}");
                // Skips entries attached to a recap, entries with no mission (id 0 or less) and
                // entries flagged as not invoiced.
                if (lecteur.GetInt64(2) != 0 || idMission <= 0 || lecteur.GetInt64(5) != 0) continue;
                // Minutes are converted to hours, then to days, then multiplied by the mission's
                // effective daily rate.
                var montant = ReglesMetier.PointageEnJours(OutilsDate.MinutesVersHeures(lecteur.GetInt64(3))) *
                              Tjm(tjmParMission, idMission);
                // Unvalidated entries still count in the total but not in HT.
                if (lecteur.GetInt64(4) != 0) ht += montant;
                total += montant;
            }
        }

        // Prévisions non encore pointées (jours ouvrés sans pointage déjà saisi).
        using (var previsions = new SqliteCommand(
            "SELECT IDMISSION, DATE_DEBUT, DATE_FIN FROM PREVISION " +
            "WHERE DATE_DEBUT <= @fin AND DATE_FIN >= @debut", connexion))
        {
            previsions.Parameters.AddWithValue("@debut", Jour(debut));
            previsions.Parameters.AddWithValue("@fin", Jour(fin));
            using var lecteur = previsions.ExecuteReader();
            while (lecteur.Read())
            {
                var idMission = lecteur.GetInt64(0);
                var jourDebut = OutilsDate.Analyser(lecteur.IsDBNull(1) ? null : lecteur.GetString(1));
                var jourFin = OutilsDate.Analyser(lecteur.IsDBNull(2) ? null : lecteur.GetString(2));
                if (jourDebut is null || jourFin is null) continue;
                // Walks every day of the forecast range; days outside the month are dropped just
                // below, since the query only ensures the range overlaps it.
                for (var cour = jourDebut.Value; cour <= jourFin.Value; cour = cour.AddDays(1))
                {
                    if (cour < debut || cour > fin) continue;
                    if (OutilsDate.EstFerie(cour) || OutilsDate.EstWeekEnd(cour)) continue;
                    // A day is already covered if an entry exists that day for this mission or for
                    // mission 0, the key recorded for entries outside any mission.
                    if (pointesDeja.Contains($"{Jour(cour)};{idMission}") ||
                        pointesDeja.Contains($"{Jour(cour)};0")) continue;
                    // Forecast days add one daily rate to the total only, never to HT.
                    total += Tjm(tjmParMission, idMission);
                }
            }
        }

        return (ht, total);
    }

    /// <summary>TJM effectif de chaque mission (validé sinon donné).</summary>
    private static Dictionary<long, int> TjmParMission()
    {
        using var connexion = Database.OuvreConnexion();
        using var commande = new SqliteCommand("SELECT IDMISSION, TJM_VALIDE, TJM_DONNE FROM MISSION", connexion);
        var tjm = new Dictionary<long, int>();
        using var lecteur = commande.ExecuteReader();
        while (lecteur.Read())
        {
            var valide = lecteur.GetInt32(1);
            // A validated rate above zero takes precedence over the given rate.
            tjm[lecteur.GetInt64(0)] = valide > 0 ? valide : lecteur.GetInt32(2);
        }
        return tjm;
    }

    private static decimal Tjm(Dictionary<long, int> tjmParMission, long idMission)
    {
        var tjm = tjmParMission.GetValueOrDefault(idMission);
        // Unknown missions read as 0, and any rate of zero or less falls back to the configured
        // default rate.
        return tjm > 0 ? tjm : Configuration.TjmParDefaut;
    }

    /// <summary>L'agenda d'un jour : pointages déjà saisis, puis prévisions à
    /// confirmer si rien n'est encore pointé. Les fériés et week-ends sont signalés.</summary>
    public AgendaDuJour Agenda(DateTime date)
    {
        var statut = "";
        var jourFeriee = false;
        // A holiday takes precedence over the weekend label; both set jourFeriee, which suppresses
        // forecast and placeholder lines but still lists the day's time entries.
        if (OutilsDate.EstFerie(date))
        {
            statut = "[Férié]";
            jourFeriee = true;
        }
        else if (OutilsDate.EstWeekEnd(date))
        {
            statut = "[Week-end]";
            jourFeriee = true;
        }

        var lignes = new List<LigneAgenda>();
        var pointages = new List<PointageDuJour>();
        var libelles = LibellesMissions();

        using (var connexion = Database.OuvreConnexion())
        {
            using (var commande = new SqliteCommand(
                "SELECT IDPOINTAGE_J, LIBELLE, VALIDE, IDMISSION FROM POINTAGE_J WHERE DATE = @date " +
                "ORDER BY HEURE_DEBUT, IDPOINTAGE_J", connexion))
            {
                commande.Parameters.AddWithValue("@date", Jour(date));
                using var lecteur = commande.ExecuteReader();
                while (lecteur.Read())
                {
                    var id = lecteur.GetInt64(0);
                    var libelle = lecteur.IsDBNull(1) ? "" : lecteur.GetString(1);
                    var valide = lecteur.GetInt64(2) != 0;
                    var idMission = lecteur.GetInt64(3);
                    // Missions with id 0 or less are shown as out of mission; an id missing from
                    // MISSION gives an empty label.
                    var libelleMission = idMission > 0 ? libelles.GetValueOrDefault(idMission, "") : "";
                    var texteMission = idMission > 0 ? "sur mission « " + libelleMission + " »" : "(hors mission)";

                    lignes.Add(new LigneAgenda(
                        Libelles.Assembler(" ", libelle, valide ? "[Validé]" : "[Non validé]"),
                        Libelles.Assembler(" ", libelle, texteMission),
                        !valide));
                    // Collected alongside the lines so the caller gets each entry's id and
                    // validation state as well as its text.
                    pointages.Add(new PointageDuJour(id, libelle, valide, libelleMission));
                }
            }

            // Forecasts are listed only on a working day with no time entry at all, whatever its
            // mission.
            if (!jourFeriee && lignes.Count == 0)
            {
                using var previsions = new SqliteCommand(
                    "SELECT TYPE, IDMISSION FROM PREVISION WHERE DATE_DEBUT <= @date AND DATE_FIN >= @date",
                    connexion);
                previsions.Parameters.AddWithValue("@date", Jour(date));
                using var lecteur = previsions.ExecuteReader();
                while (lecteur.Read())
                {
                    // The TYPE code is looked up under PREV_TYPE, defaulting to an empty label; a
                    // null code is looked up as an empty string.
                    var type = _parametres.Lire("PREV_TYPE",
                        lecteur.IsDBNull(0) ? "" : lecteur.GetString(0), "");
                    var idMission = lecteur.GetInt64(1);
                    lignes.Add(new LigneAgenda(
                        $"Prévision « {type} » à pointer !",
                        $"Prévision « {type} » sur mission « {libelles.GetValueOrDefault(idMission, "")} »",
                        true));
                }
            }

            // Reached only when neither entries nor forecasts produced a line, so the agenda is
            // never empty on a working day.
            if (!jourFeriee && lignes.Count == 0)
            {
                lignes.Add(new LigneAgenda("Aucun pointage !", "", false));
                lignes.Add(new LigneAgenda("Aucune prévision !", "", false));
            }
        }
        return new AgendaDuJour(statut, lignes, pointages);
    }

    /// <summary>
    /// Lists entries on a mission, dated strictly before dateTest, not validated and with a
    /// positive duration; returns their count and one line per entry joined by newlines.
    /// </summary>
    public (int Nombre, string Liste) AlertesPointages(DateTime dateTest)
    {
        using var connexion = Database.OuvreConnexion();
        using var commande = new SqliteCommand(
            "SELECT LIBELLE, DATE, IDMISSION FROM POINTAGE_J " +
            "WHERE IDMISSION > 0 AND DATE < @date AND VALIDE = 0 AND NB_MINUTES > 0", connexion);
        commande.Parameters.AddWithValue("@date", Jour(dateTest));
        var libelles = LibellesMissions();

        var messages = new List<string>();
        using var lecteur = commande.ExecuteReader();
        while (lecteur.Read())
        {
            var libelle = lecteur.IsDBNull(0) ? "" : lecteur.GetString(0);
            var date = OutilsDate.Analyser(lecteur.IsDBNull(1) ? null : lecteur.GetString(1));
            var mission = libelles.GetValueOrDefault(lecteur.GetInt64(2), "");
            messages.Add($" - Pointage « {libelle} » du {OutilsDate.VersChaine(date, "d", "")} sur « {mission} »");
        }
        return (messages.Count, string.Join(Environment.NewLine, messages));
    }

    /// <summary>
    /// Lists entries on a mission with a positive duration, no recap (IDRECAP_MOIS = 0) and a date
    /// before the first day of dateTest's month, oldest first.
    /// </summary>
    public (int Nombre, string Liste) AlertesPointagesHorsRecap(DateTime dateTest)
    {
        using var connexion = Database.OuvreConnexion();
        using var commande = new SqliteCommand(
            "SELECT LIBELLE, DATE, IDMISSION FROM POINTAGE_J " +
            "WHERE IDMISSION > 0 AND DATE < @debut AND IDRECAP_MOIS = 0 AND NB_MINUTES > 0 ORDER BY DATE", connexion);
        commande.Parameters.AddWithValue("@debut", Jour(ReglesMetier.PremierJourDuMois(dateTest)));
        var libelles = LibellesMissions();

        var messages = new List<string>();
        using var lecteur = commande.ExecuteReader();
        while (lecteur.Read())
        {
            var libelle = lecteur.IsDBNull(0) ? "" : lecteur.GetString(0);
            var date = OutilsDate.Analyser(lecteur.IsDBNull(1) ? null : lecteur.GetString(1));
            var mission = libelles.GetValueOrDefault(lecteur.GetInt64(2), "");
            messages.Add($" - Pointage « {libelle} » du {OutilsDate.VersChaine(date, "d", "")} sur « {mission} »");
        }
        return (messages.Count, string.Join(Environment.NewLine, messages));
    }

    /// <summary>
    /// Null labels become empty strings so callers can embed them directly in messages.
    /// </summary>
    private static Dictionary<long, string> LibellesMissions()
    {
        using var connexion = Database.OuvreConnexion();
        using var commande = new SqliteCommand("SELECT IDMISSION, LIBELLE FROM MISSION", connexion);
        var libelles = new Dictionary<long, string>();
        using var lecteur = commande.ExecuteReader();
        while (lecteur.Read())
            libelles[lecteur.GetInt64(0)] = lecteur.IsDBNull(1) ? "" : lecteur.GetString(1);
        return libelles;
    }

    /// <summary>
    /// Produces the yyyy-MM-dd text used both for SQL parameters and for the keys in
    /// CaPrevisionnelMois.
    /// </summary>
    private static string Jour(DateTime date) => date.ToString("yyyy-MM-dd");
}

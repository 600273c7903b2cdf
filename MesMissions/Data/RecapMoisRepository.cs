/*
 * Reads and writes monthly recap rows of RECAP_MOIS in SQLite, recomputes their totals from the
 * attached daily pointages, and turns them into report structures for text export. Every query
 * selects Colonnes, and LireLigne maps each row back by column position, so both must keep the
 * same order. Dates are written as yyyy-MM-dd text, and periods are always moved to the first of
 * their month, which lets TrouveParPeriode match with plain string equality. Each method opens and
 * disposes its own connection; only Supprimer groups its statements in a transaction.
 */
using System.Data;
using System.Globalization;
using Microsoft.Data.Sqlite;
using MesMissions.Core;
using MesMissions.Models;

namespace MesMissions.Data;

public class RecapMoisRepository
{
    /// <summary>
    /// The position of each name is the index LireLigne reads, from 0 for IDRECAP_MOIS to 20 for
    /// FACTURE_LE, so adding or moving a column means changing both.
    /// </summary>
    const string Colonnes = "IDRECAP_MOIS, PERIODE_DEBUT, IDTIERS, IDMISSION, VALIDE, FACTURE, DETAIL_FACTURE, CA_HT, NB_HEURES, NB_JOURS, NB_JOURS_FORCES, COMMENTAIRE, FACTURE_REGLEE, FACTURE_REGLEE_LE, FACTURE_REGLEE_MONTANT, FACTURE_FRAIS_DEDUITS, TOTAL_CA_NET, CREATION_DH, MODIF_DH, DELAI_REGLEMENT, FACTURE_LE";
    /// <summary>
    /// Shared by MajTotaux for the daily rate and by RapportMission and Bloc for mission labels.
    /// </summary>
    readonly MissionRepository _missions = new();

    // ------------------------------------------------------------------------
    // Lecture
    // ------------------------------------------------------------------------

    public List<RecapMois> Lister(long idTiers = 0, FiltreValidation validation = FiltreValidation.Tous, bool? facture = null)
    {
        // Filters are joined with AND. An idTiers of zero or less, FiltreValidation.Tous and a
        // null facture each leave their filter out, so Lister() with no arguments returns every
        // row.
        var clauses = new List<string>();
        if (idTiers > 0) clauses.Add("IDTIERS = @idTiers");
        if (validation == FiltreValidation.Valides) clauses.Add("VALIDE <> 0");
        else if (validation == FiltreValidation.NonValides) clauses.Add("VALIDE = 0");
        if (facture.HasValue) clauses.Add(facture.Value ? "FACTURE <> 0" : "FACTURE = 0");

        string sql = $"SELECT {Colonnes} FROM RECAP_MOIS";
        if (clauses.Count > 0) sql += " WHERE " + string.Join(" AND ", clauses);
        // Newest period first, and within the same period the highest id first.
        sql += " ORDER BY PERIODE_DEBUT DESC, IDRECAP_MOIS DESC";

        using var connexion = Database.OuvreConnexion();
        using var commande = new SqliteCommand(sql, connexion);
        // Only the client filter takes a value from the caller; the validation and invoicing
        // clauses are fixed text.
        if (idTiers > 0) commande.Parameters.AddWithValue("@idTiers", idTiers);
        var liste = new List<RecapMois>();
        using var lecteur = commande.ExecuteReader();
        while (lecteur.Read()) liste.Add(LireLigne(lecteur));
        return liste;
    }

    public RecapMois? TrouveParId(long idRecap)
    {
        using var connexion = Database.OuvreConnexion();
        using var commande = new SqliteCommand($"SELECT {Colonnes} FROM RECAP_MOIS WHERE IDRECAP_MOIS = @id", connexion);
        commande.Parameters.AddWithValue("@id", idRecap);
        using var lecteur = commande.ExecuteReader();
        return lecteur.Read() ? LireLigne(lecteur) : null;
    }

    public RecapMois? TrouveParPeriode(DateTime periodeDebut, long idTiers, long idMission)
    {
        using var connexion = Database.OuvreConnexion();
        using var commande = new SqliteCommand(
            $"SELECT {Colonnes} FROM RECAP_MOIS WHERE PERIODE_DEBUT = @periode AND IDTIERS = @tiers AND IDMISSION = @mission", connexion);
        // The period is moved to the first of its month and formatted exactly as Enregistrer
        // stores it, so a date on the 17th finds the row saved for the 1st of that month.
        commande.Parameters.AddWithValue("@periode", Jour(PremierDuMois(periodeDebut)));
        commande.Parameters.AddWithValue("@tiers", idTiers);
        commande.Parameters.AddWithValue("@mission", idMission);
        using var lecteur = commande.ExecuteReader();
        return lecteur.Read() ? LireLigne(lecteur) : null;
    }

    // ------------------------------------------------------------------------
    // Écriture
    // ------------------------------------------------------------------------

    public long Enregistrer(RecapMois recap)
    {
        using var connexion = Database.OuvreConnexion();
        // An id of zero or less marks a recap not yet stored. The matching timestamp is set on the
        // object before binding, so the caller sees it too.
        bool creation = recap.IdRecapMois <= 0;
        if (creation) recap.CreationDh = DateTime.Now;
        else recap.ModifDh = DateTime.Now;

        string sql = creation
            ? "INSERT INTO RECAP_MOIS (PERIODE_DEBUT, IDTIERS, IDMISSION, VALIDE, FACTURE, DETAIL_FACTURE, CA_HT, NB_HEURES, NB_JOURS, NB_JOURS_FORCES, COMMENTAIRE, FACTURE_REGLEE, FACTURE_REGLEE_LE, FACTURE_REGLEE_MONTANT, FACTURE_FRAIS_DEDUITS, TOTAL_CA_NET, DELAI_REGLEMENT, FACTURE_LE, CREATION_DH) VALUES (@periode, @tiers, @mission, @valide, @facture, @detail, @ca, @heures, @jours, @joursForces, @commentaire, @reglee, @regleeLe, @montant, @frais, @caNet, @delai, @factureLe, @dh); SELECT last_insert_rowid();"
            : "UPDATE RECAP_MOIS SET PERIODE_DEBUT = @periode, IDTIERS = @tiers, IDMISSION = @mission, VALIDE = @valide, FACTURE = @facture, DETAIL_FACTURE = @detail, CA_HT = @ca, NB_HEURES = @heures, NB_JOURS = @jours, NB_JOURS_FORCES = @joursForces, COMMENTAIRE = @commentaire, FACTURE_REGLEE = @reglee, FACTURE_REGLEE_LE = @regleeLe, FACTURE_REGLEE_MONTANT = @montant, FACTURE_FRAIS_DEDUITS = @frais, TOTAL_CA_NET = @caNet, DELAI_REGLEMENT = @delai, FACTURE_LE = @factureLe, MODIF_DH = @dh WHERE IDRECAP_MOIS = @id";

        using var commande = new SqliteCommand(sql, connexion);
        // The nullable PremierDuMois is used here. A recap without a period is stored as NULL, and
        // any other date is stored as the first of its month.
        commande.Parameters.AddWithValue("@periode", PremierDuMois(recap.PeriodeDebut) is { } debut ? (object)debut.ToString("yyyy-MM-dd") : DBNull.Value);
        commande.Parameters.AddWithValue("@tiers", recap.IdTiers);
        commande.Parameters.AddWithValue("@mission", recap.IdMission);
        commande.Parameters.AddWithValue("@valide", recap.Valide ? 1 : 0);
        commande.Parameters.AddWithValue("@facture", recap.Facture ? 1 : 0);
        commande.Parameters.AddWithValue("@detail", recap.DetailFacture);
        commande.Parameters.AddWithValue("@ca", recap.CaHt);
        commande.Parameters.AddWithValue("@heures", recap.NbHeures);
        commande.Parameters.AddWithValue("@jours", recap.NbJours);
        commande.Parameters.AddWithValue("@joursForces", recap.NbJoursForces);
        commande.Parameters.AddWithValue("@commentaire", recap.Commentaire);
        commande.Parameters.AddWithValue("@reglee", recap.FactureReglee ? 1 : 0);
        commande.Parameters.AddWithValue("@regleeLe", recap.FactureRegleeLe is { } regleeLe ? (object)regleeLe.ToString("yyyy-MM-dd") : DBNull.Value);
        commande.Parameters.AddWithValue("@montant", recap.FactureRegleeMontant);
        commande.Parameters.AddWithValue("@frais", recap.FactureFraisDeduits);
        commande.Parameters.AddWithValue("@caNet", recap.TotalCaNet);
        // Composer writes the delay as text, and LireLigne reads it back with
        // DelaiReglement.Analyser.
        commande.Parameters.AddWithValue("@delai", recap.DelaiReglement.Composer());
        commande.Parameters.AddWithValue("@factureLe", recap.FactureLe is { } factureLe ? (object)factureLe.ToString("yyyy-MM-dd") : DBNull.Value);
        // For an update, ModifDh was set just above, so it is not null here.
        commande.Parameters.AddWithValue("@dh", creation ? recap.CreationDh : (object)recap.ModifDh!);
        // The INSERT ends with last_insert_rowid(), which ExecuteScalar returns as a 64-bit
        // integer. The new id is written back into the recap as well as returned.
        if (creation) recap.IdRecapMois = (long)commande.ExecuteScalar()!;
        else
        {
            // The INSERT text has no @id placeholder, so the id is bound only for the UPDATE.
            commande.Parameters.AddWithValue("@id", recap.IdRecapMois);
            commande.ExecuteNonQuery();
        }
        return recap.IdRecapMois;
    }

    /// <summary>
    /// Recalcule les totaux d'un mois : heures, jours, CA HT.
    /// Retourne <c>true</c> si un changement a été apporté.
    /// </summary>
    public bool MajTotaux(long idRecap)
    {
        var recap = TrouveParId(idRecap);
        // An unknown id returns false without writing anything.
        if (recap is null) return false;
        var mission = _missions.TrouveParId(recap.IdMission);
        // Falls back to Configuration.TjmParDefaut when the mission is missing or its rate is zero
        // or negative.
        int tjm = mission?.TjmRetenu > 0 ? mission.TjmRetenu : Configuration.TjmParDefaut;

        decimal heures = 0, jours = 0, ca = 0;
        foreach (var p in ListerParRecap(idRecap))
        {
            heures += p.HeuresFacturees;
            jours += p.JoursFactures;
            // Revenue is rounded per pointage before summing, with Math.Round's default to-even
            // rule at midpoints. For example, 2.5 days at a rate of 400 adds 1000.00.
            ca += Math.Round(p.JoursFactures * tjm, 2);
        }
        // When all three totals already match, nothing is saved and ModifDh is left alone.
        if (recap.NbHeures == heures && recap.NbJours == jours && recap.CaHt == ca) return false;

        recap.NbHeures = heures;
        recap.NbJours = jours;
        recap.CaHt = ca;
        // Any manual day count is cleared whenever totals change, so JoursRetenus falls back to
        // the computed NbJours.
        recap.NbJoursForces = 0;
        // Takes the update path of Enregistrer, which stamps ModifDh.
        Enregistrer(recap);
        return true;
    }

    public string Exporter(long idRecap, FormatExportRecap format = FormatExportRecap.Detaille) => Rapport(idRecap, format).EnTexte();

    public string ExporterMission(long idMission, FormatExportRecap format = FormatExportRecap.Detaille) => RapportMission(idMission, format).EnTexte();

    /// <summary>Le rapport en structure (consommé par l'export texte).</summary>
    public RapportRecap Rapport(long idRecap, FormatExportRecap format = FormatExportRecap.Detaille)
    {
        var recap = TrouveParId(idRecap);
        // A missing recap gives the empty report; otherwise the report holds one block and no
        // total line.
        return recap is null ? RapportRecap.Vide : new RapportRecap([Bloc(recap, format)], null);
    }

    public RapportRecap RapportMission(long idMission, FormatExportRecap format = FormatExportRecap.Detaille)
    {
        // Loads every recap through the unfiltered Lister and keeps this mission's rows in memory.
        // It sorts them oldest first, puts recaps without a period before all others, and breaks
        // ties by id.
        var recaps = Lister()
            .Where(recap => recap.IdMission == idMission)
            .OrderBy(recap => recap.PeriodeDebut ?? DateTime.MinValue)
            .ThenBy(recap => recap.IdRecapMois)
            .ToList();
        if (recaps.Count == 0) return RapportRecap.Vide;

        string titreMission = _missions.TrouveParId(idMission)?.Libelle ?? "";
        // The label takes a plural s from two recaps up. Days are summed from JoursRetenus, so
        // forced counts replace computed ones in the total.
        var total = new TotalRapportRecap($"Total de la mission « {titreMission} » ({recaps.Count} récapitulatif{(recaps.Count > 1 ? "s" : "")})",
            Libelles.Heures(recaps.Sum(r => r.NbHeures)), Libelles.Jours(recaps.Sum(r => r.JoursRetenus)));
        return new RapportRecap(recaps.Select(recap => Bloc(recap, format)).ToList(), total);
    }

    BlocRapportRecap Bloc(RecapMois recap, FormatExportRecap format)
    {
        // French culture plus ToTitleCase gives capitalised French month and day names in titles
        // and lines.
        var culture = CultureInfo.GetCultureInfo("fr-FR");
        string titreRecap = recap.PeriodeDebut is { } debut ? culture.TextInfo.ToTitleCase(debut.ToString("MMMM yyyy", culture)) : "";
        string titreMission = _missions.TrouveParId(recap.IdMission)?.Libelle ?? "";
        // The suffix is added to the day count in the block header whenever a forced value is in
        // use.
        string forces = recap.NbJoursForces > 0 ? " (forcé manuellement)" : "";

        // Builds one line per pointage attached to this recap. Each line shows that pointage's own
        // hours and days rather than the invoiced ones, and marks it when not invoiced; the
        // comment is carried separately.
        var lignes = ListerParRecap(recap.IdRecapMois).Select(pointage =>
        {
            string date = pointage.Date is { } d ? culture.TextInfo.ToTitleCase(d.ToString("dddd dd MMMM yyyy", culture)) : "";
            return new LigneRapportRecap(
                $"{date} - {pointage.Libelle} - {Libelles.Heures(pointage.NbHeures)} - {Libelles.Jours(pointage.NbJours)}" + (pointage.NonFacture ? " - non facturé" : ""),
                pointage.Commentaire);
        }).ToList();

        // The boolean is true only for FormatExportRecap.Detaille; the lines are built whatever
        // the format.
        return new BlocRapportRecap($"Récapitulatif « {titreRecap} », mission « {titreMission} »",
            Libelles.Heures(recap.NbHeures), Libelles.Jours(recap.JoursRetenus) + forces, format == FormatExportRecap.Detaille, lignes);
    }

    public void Supprimer(long idRecap)
    {
        using var connexion = Database.OuvreConnexion();
        // Detaching the pointages and deleting the recap commit together. If either statement
        // throws, disposing the uncommitted transaction rolls both back.
        using var transaction = connexion.BeginTransaction();
        // Pointages are kept and reset to IDRECAP_MOIS 0, rather than deleted or left pointing at
        // a removed id.
        using (var detache = new SqliteCommand("UPDATE POINTAGE_J SET IDRECAP_MOIS = 0 WHERE IDRECAP_MOIS = @id", connexion, transaction))
        {
            detache.Parameters.AddWithValue("@id", idRecap);
            detache.ExecuteNonQuery();
        }
        using (var commande = new SqliteCommand("DELETE FROM RECAP_MOIS WHERE IDRECAP_MOIS = @id", connexion, transaction))
        {
            commande.Parameters.AddWithValue("@id", idRecap);
            commande.ExecuteNonQuery();
        }
        transaction.Commit();
    }

    /// <summary>
    /// A new PointageRepository is created on each call.
    /// </summary>
    List<Pointage> ListerParRecap(long idRecap) => new PointageRepository().ListerParRecap(idRecap);

    // ------------------------------------------------------------------------
    // Utilitaires
    // ------------------------------------------------------------------------

    /// <summary>Renvoie le premier jour du mois de la date fournie.</summary>
    public static DateTime? PremierDuMois(DateTime? date) => date is { } d ? new DateTime(d.Year, d.Month, 1) : null;

    /// <summary>
    /// Non-nullable overload, picked by TrouveParPeriode because its argument is a plain DateTime
    /// and its result goes to Jour.
    /// </summary>
    static DateTime PremierDuMois(DateTime date) => new(date.Year, date.Month, 1);

    /// <summary>
    /// Missing integers and decimals read as 0, and missing flags as false; any non-zero flag reads
    /// as true. CREATION_DH is read without a NULL check, so each row must carry a creation time.
    /// </summary>
    static RecapMois LireLigne(SqliteDataReader lecteur) => new()
    {
        IdRecapMois = lecteur.GetInt64(0),
        PeriodeDebut = LireDate(lecteur, 1),
        IdTiers = lecteur.IsDBNull(2) ? 0 : lecteur.GetInt64(2),
        IdMission = lecteur.IsDBNull(3) ? 0 : lecteur.GetInt64(3),
        Valide = !lecteur.IsDBNull(4) && lecteur.GetInt64(4) != 0,
        Facture = !lecteur.IsDBNull(5) && lecteur.GetInt64(5) != 0,
        DetailFacture = Texte(lecteur, 6),
        CaHt = Nombre(lecteur, 7),
        NbHeures = Nombre(lecteur, 8),
        NbJours = Nombre(lecteur, 9),
        NbJoursForces = Nombre(lecteur, 10),
        Commentaire = Texte(lecteur, 11),
        FactureReglee = !lecteur.IsDBNull(12) && lecteur.GetInt64(12) != 0,
        FactureRegleeLe = LireDate(lecteur, 13),
        FactureRegleeMontant = Nombre(lecteur, 14),
        FactureFraisDeduits = Nombre(lecteur, 15),
        TotalCaNet = Nombre(lecteur, 16),
        CreationDh = lecteur.GetDateTime(17),
        ModifDh = lecteur.IsDBNull(18) ? null : lecteur.GetDateTime(18),
        DelaiReglement = DelaiReglement.Analyser(Texte(lecteur, 19)),
        FactureLe = LireDate(lecteur, 20),
    };

    static string Texte(SqliteDataReader lecteur, int colonne) => lecteur.IsDBNull(colonne) ? "" : lecteur.GetString(colonne);

    static decimal Nombre(SqliteDataReader lecteur, int colonne) => lecteur.IsDBNull(colonne) ? 0 : lecteur.GetDecimal(colonne);

    static DateTime? LireDate(SqliteDataReader lecteur, int colonne)
    {
        string texte = Texte(lecteur, colonne);
        // NULL and empty text both give null; any other text goes through OutilsDate.Analyser.
        return texte.Length == 0 ? null : OutilsDate.Analyser(texte);
    }

    /// <summary>
    /// Produces the same yyyy-MM-dd text Enregistrer writes, so the SQL equality compares like with
    /// like.
    /// </summary>
    static string Jour(DateTime date) => date.ToString("yyyy-MM-dd");
}

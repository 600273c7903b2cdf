/*
 * Reads and writes daily time entries in the POINTAGE_J table, opening a fresh connection through
 * Database.OuvreConnexion in each method. Every read goes through LireLigne, which maps the 17
 * selected columns by position, so each SELECT must keep the same column order. Enregistrer
 * recomputes the duration from the mission's calculation settings before storing, and Dupliquer
 * saves its copy through Enregistrer. The bulk methods DefinirValidation and RattacherAuRecap run
 * one UPDATE per id inside a single transaction. Dates are stored as yyyy-MM-dd text and times as
 * hh:mm, so the date range filters compare strings.
 */
using Microsoft.Data.Sqlite;
using MesMissions.Core;
using MesMissions.Models;

namespace MesMissions.Data;

public class PointageRepository
{
    /// <summary>
    /// Lists the same columns in the order LireLigne reads them by index.
    /// </summary>
    private const string Colonnes =
        "IDPOINTAGE_J, IDMISSION, LIBELLE, DATE, HEURE_DEBUT, HEURE_FIN, NB_MINUTES, " +
        "PAUSE_REPAS_MIN, VALIDE, TELETRAVAIL, COMMENTAIRE, COMMENT_INT, IDRECAP_MOIS, " +
        "CREATION_DH, MODIF_DH, COULEUR, NON_FACTURE";

    public List<Pointage> Lister(
        long idMission = 0,
        FiltreValidation validation = FiltreValidation.Tous,
        bool horsRecapSeulement = false,
        DateTime? debut = null,
        DateTime? fin = null)
    {
        List<string> conditions = [];

        if (idMission > 0)
        {
            conditions.Add("IDMISSION = @idMission");
        }

        if (validation == FiltreValidation.Valides)
        {
            // Any nonzero value counts as validated, as it does in LireLigne. A NULL VALIDE
            // matches neither this condition nor VALIDE = 0, so such rows appear only under Tous.
            conditions.Add("VALIDE <> 0");
        }
        else if (validation == FiltreValidation.NonValides)
        {
            conditions.Add("VALIDE = 0");
        }

        if (horsRecapSeulement)
        {
            // Zero means the entry is attached to no monthly summary, which is the value
            // RattacherAuRecap writes when it detaches entries.
            conditions.Add("IDRECAP_MOIS = 0");
        }

        if (debut is not null)
        {
            // Both bounds go through Jour, which drops the time of day, so fin includes its whole
            // day. Zero-padded yyyy-MM-dd strings sort in the same order as the dates they hold.
            conditions.Add("DATE >= @debut");
        }

        if (fin is not null)
        {
            conditions.Add("DATE <= @fin");
        }

        string sql = "SELECT IDPOINTAGE_J, IDMISSION, LIBELLE, DATE, HEURE_DEBUT, HEURE_FIN, NB_MINUTES, " +
                     "PAUSE_REPAS_MIN, VALIDE, TELETRAVAIL, COMMENTAIRE, COMMENT_INT, IDRECAP_MOIS, " +
                     "CREATION_DH, MODIF_DH, COULEUR, NON_FACTURE FROM POINTAGE_J";
        if (conditions.Count > 0)
        {
            sql += " WHERE " + string.Join(" AND ", conditions);
        }

        // IDPOINTAGE_J breaks ties between entries with the same date and start time, which keeps
        // the order stable.
        sql += " ORDER BY DATE, HEURE_DEBUT, IDPOINTAGE_J";

        using SqliteConnection connexion = Database.OuvreConnexion();

        using SqliteCommand commande = new(sql, connexion);
        // Values are bound under the same tests that added the placeholders, so each placeholder
        // in the SQL gets a value.
        if (idMission > 0)
        {
            commande.Parameters.AddWithValue("@idMission", idMission);
        }
        if (debut is not null)
        {
            commande.Parameters.AddWithValue("@debut", Jour(debut.Value));
        }
        if (fin is not null)
        {
            commande.Parameters.AddWithValue("@fin", Jour(fin.Value));
        }

        List<Pointage> resultats = [];
        using SqliteDataReader lecteur = commande.ExecuteReader();
        while (lecteur.Read())
        {
            resultats.Add(LireLigne(lecteur));
        }

        return resultats;
    }

    /// <summary>
    /// Returns the entries attached to one monthly summary, ordered by date and start time.
    /// </summary>
    public List<Pointage> ListerParRecap(long idRecap)
    {
        using SqliteConnection connexion = Database.OuvreConnexion();

        using SqliteCommand commande = new(
            "SELECT IDPOINTAGE_J, IDMISSION, LIBELLE, DATE, HEURE_DEBUT, HEURE_FIN, NB_MINUTES, " +
            "PAUSE_REPAS_MIN, VALIDE, TELETRAVAIL, COMMENTAIRE, COMMENT_INT, IDRECAP_MOIS, " +
            "CREATION_DH, MODIF_DH, COULEUR, NON_FACTURE FROM POINTAGE_J WHERE IDRECAP_MOIS = @id ORDER BY DATE, HEURE_DEBUT",
            connexion);
        commande.Parameters.AddWithValue("@id", idRecap);

        List<Pointage> resultats = [];
        using SqliteDataReader lecteur = commande.ExecuteReader();
        while (lecteur.Read())
        {
            resultats.Add(LireLigne(lecteur));
        }

        return resultats;
    }

    public Pointage? TrouveParId(long idPointage)
    {
        using SqliteConnection connexion = Database.OuvreConnexion();

        using SqliteCommand commande = new(
            "SELECT IDPOINTAGE_J, IDMISSION, LIBELLE, DATE, HEURE_DEBUT, HEURE_FIN, NB_MINUTES, " +
            "PAUSE_REPAS_MIN, VALIDE, TELETRAVAIL, COMMENTAIRE, COMMENT_INT, IDRECAP_MOIS, " +
            "CREATION_DH, MODIF_DH, COULEUR, NON_FACTURE FROM POINTAGE_J WHERE IDPOINTAGE_J = @id",
            connexion);
        commande.Parameters.AddWithValue("@id", idPointage);

        using SqliteDataReader lecteur = commande.ExecuteReader();
        // Returns null when no row has this id.
        return lecteur.Read() ? LireLigne(lecteur) : null;
    }

    /// <summary>Première ligne de pointage de la mission pour ce jour-là. Sert à signaler un doublon à l'utilisateur.</summary>
    public Pointage? TrouveParMissionEtDate(long idMission, DateTime date)
    {
        using SqliteConnection connexion = Database.OuvreConnexion();

        // ORDER BY IDPOINTAGE_J LIMIT 1: le plus ancien des doublons éventuels
        using SqliteCommand commande = new(
            "SELECT IDPOINTAGE_J, IDMISSION, LIBELLE, DATE, HEURE_DEBUT, HEURE_FIN, NB_MINUTES, " +
            "PAUSE_REPAS_MIN, VALIDE, TELETRAVAIL, COMMENTAIRE, COMMENT_INT, IDRECAP_MOIS, " +
            "CREATION_DH, MODIF_DH, COULEUR, NON_FACTURE FROM POINTAGE_J " +
            "WHERE IDMISSION = @mission AND DATE = @date ORDER BY IDPOINTAGE_J LIMIT 1",
            connexion);
        commande.Parameters.AddWithValue("@mission", idMission);
        // Goes through Jour so that the value matches the stored yyyy-MM-dd text whatever the time
        // of day in date.
        commande.Parameters.AddWithValue("@date", Jour(date));

        using SqliteDataReader lecteur = commande.ExecuteReader();
        return lecteur.Read() ? LireLigne(lecteur) : null;
    }

    /// <summary>
    /// Réglages de calcul retenus pour la mission; les réglages généraux sans mission ou si elle est introuvable.
    /// </summary>
    private static ReglagesPointage ReglagesDe(long idMission)
        => idMission > 0
            ? new MissionRepository().TrouveParId(idMission)?.PointageRetenu ?? ReglagesPointage.Generaux
            : ReglagesPointage.Generaux;

    /// <summary>
    /// Inserts when IdPointage is zero or negative, otherwise updates by id. The object passed in
    /// is modified: its duration is recomputed, a timestamp is set, NonFacture may be cleared and,
    /// on insert, IdPointage receives the new id. An update whose id matches no row changes nothing
    /// and still returns that id.
    /// </summary>
    public long Enregistrer(Pointage pointage)
    {
        // Le pointage retient sa propre durée au lieu de la suivre dynamiquement.
        pointage.RecalculerDuree(ReglagesDe(pointage.IdMission));

        using SqliteConnection connexion = Database.OuvreConnexion();
        bool creation = pointage.IdPointage <= 0;

        // An insert sets only CreationDh and an update sets only ModifDh. The single @dh parameter
        // carries whichever applies, so an update never rewrites CREATION_DH.
        if (creation)
        {
            pointage.CreationDh = DateTime.Now;
        }
        else
        {
            pointage.ModifDh = DateTime.Now;
        }

        using SqliteCommand commande = new(creation
            ? """
              INSERT INTO POINTAGE_J (IDMISSION, LIBELLE, DATE, HEURE_DEBUT, HEURE_FIN, NB_MINUTES,
                PAUSE_REPAS_MIN, VALIDE, TELETRAVAIL, COMMENTAIRE, COMMENT_INT, IDRECAP_MOIS,
                COULEUR, NON_FACTURE, CREATION_DH)
              VALUES (@mission, @libelle, @date, @debut, @fin, @minutes, @pause, @valide, @teletravail,
                @commentaire, @interne, @recap, @couleur, @nonFacture, @dh);
              SELECT last_insert_rowid();
              """
            : """
              UPDATE POINTAGE_J SET IDMISSION = @mission, LIBELLE = @libelle, DATE = @date,
                HEURE_DEBUT = @debut, HEURE_FIN = @fin, NB_MINUTES = @minutes, PAUSE_REPAS_MIN = @pause,
                VALIDE = @valide, TELETRAVAIL = @teletravail, COMMENTAIRE = @commentaire,
                COMMENT_INT = @interne, IDRECAP_MOIS = @recap, COULEUR = @couleur, NON_FACTURE = @nonFacture, MODIF_DH = @dh
              WHERE IDPOINTAGE_J = @id
              """,
            connexion);
        commande.Parameters.AddWithValue("@mission", pointage.IdMission);
        commande.Parameters.AddWithValue("@libelle", pointage.Libelle);
        // A null date is stored as NULL. On reading, LireDate turns empty text back into null.
        commande.Parameters.AddWithValue("@date", (object?)pointage.Date?.ToString("yyyy-MM-dd") ?? DBNull.Value);
        // Only hours and minutes are kept, so 8:30:45 is stored as "08:30".
        commande.Parameters.AddWithValue("@debut", Heure(pointage.HeureDebut));
        commande.Parameters.AddWithValue("@fin", Heure(pointage.HeureFin));
        commande.Parameters.AddWithValue("@minutes", pointage.NbMinutes);
        commande.Parameters.AddWithValue("@pause", pointage.PauseRepasMinutes);
        commande.Parameters.AddWithValue("@valide", pointage.Valide ? 1 : 0);
        commande.Parameters.AddWithValue("@teletravail", pointage.Teletravail ? 1 : 0);
        commande.Parameters.AddWithValue("@commentaire", pointage.Commentaire);
        commande.Parameters.AddWithValue("@interne", pointage.CommentaireInterne);
        commande.Parameters.AddWithValue("@recap", pointage.IdRecapMois);
        commande.Parameters.AddWithValue("@couleur", pointage.Couleur.Trim());
        // The flag is cleared on the object itself as well, so the caller sees the value that was
        // stored.
        pointage.NonFacture = pointage.NonFacture && pointage.IdMission > 0; // un pointage sans mission ne se facture de toute façon pas
        commande.Parameters.AddWithValue("@nonFacture", pointage.NonFacture ? 1 : 0);
        commande.Parameters.AddWithValue("@dh", (object?)(creation ? pointage.CreationDh : pointage.ModifDh) ?? DBNull.Value);

        if (creation)
        {
            // The trailing SELECT last_insert_rowid() yields the id of the row just inserted.
            pointage.IdPointage = (long)commande.ExecuteScalar()!;
        }
        else
        {
            // Only the UPDATE text contains @id, so the parameter is bound for that branch alone.
            commande.Parameters.AddWithValue("@id", pointage.IdPointage);
            commande.ExecuteNonQuery();
        }

        return pointage.IdPointage;
    }

    /// <summary>
    /// Returns 0 when the source entry does not exist. NbMinutes, Valide, IdRecapMois and the
    /// timestamps are not copied. Enregistrer recomputes the duration, and the others keep the
    /// defaults of a new Pointage. Date.Date drops any time of day.
    /// </summary>
    public long Dupliquer(long idPointage, DateTime date)
    {
        Pointage? original = TrouveParId(idPointage);
        if (original is null)
        {
            return 0;
        }

        Pointage copie = new()
        {
            IdMission = original.IdMission,
            Libelle = original.Libelle,
            Date = date.Date,
            HeureDebut = original.HeureDebut,
            HeureFin = original.HeureFin,
            PauseRepasMinutes = original.PauseRepasMinutes,
            Teletravail = original.Teletravail,
            NonFacture = original.NonFacture,
            Couleur = original.Couleur,
            Commentaire = original.Commentaire,
            CommentaireInterne = original.CommentaireInterne
        };

        return Enregistrer(copie);
    }

    public void DefinirValidation(IEnumerable<long> ids, bool valide)
    {
        // The sequence is enumerated once here. An empty list returns before any connection is
        // opened.
        List<long> liste = ids.ToList();
        if (liste.Count == 0)
        {
            return;
        }

        using SqliteConnection connexion = Database.OuvreConnexion();

        using SqliteTransaction transaction = connexion.BeginTransaction();
        // If a statement throws, Commit is never reached and disposing the uncommitted transaction
        // rolls it back, so either all ids are updated or none are.
        foreach (long id in liste)
        {
            using SqliteCommand commande = new(
                "UPDATE POINTAGE_J SET VALIDE = @valide, MODIF_DH = @dh WHERE IDPOINTAGE_J = @id",
                connexion,
                transaction);
            commande.Parameters.AddWithValue("@valide", valide ? 1 : 0);
            commande.Parameters.AddWithValue("@dh", DateTime.Now);
            commande.Parameters.AddWithValue("@id", id);
            commande.ExecuteNonQuery();
        }

        transaction.Commit();
    }

    public void RattacherAuRecap(IEnumerable<long> ids, long idRecap)
    {
        List<long> liste = ids.ToList();
        if (liste.Count == 0)
        {
            return;
        }

        using SqliteConnection connexion = Database.OuvreConnexion();

        using SqliteTransaction transaction = connexion.BeginTransaction();
        // Each id gets its own UPDATE inside the shared transaction, and the batch follows the
        // same all-or-nothing rule as DefinirValidation.
        foreach (long id in liste)
        {
            // Rattacher au récapitulatif valide les pointages; l'inverse (le délier) ne change pas l'état.
            string modifValide = idRecap > 0 ? ", VALIDE = 1" : "";
            using SqliteCommand commande = new(
                $"UPDATE POINTAGE_J SET IDRECAP_MOIS = @recap{modifValide}, MODIF_DH = @dh WHERE IDPOINTAGE_J = @id",
                connexion,
                transaction);
            // For example, idRecap 12 produces "SET IDRECAP_MOIS = @recap, VALIDE = 1, MODIF_DH =
            // @dh", while idRecap 0 sets IDRECAP_MOIS to 0 and leaves VALIDE alone.
            commande.Parameters.AddWithValue("@recap", idRecap);
            commande.Parameters.AddWithValue("@dh", DateTime.Now);
            commande.Parameters.AddWithValue("@id", id);
            commande.ExecuteNonQuery();
        }

        transaction.Commit();
    }

    /// <summary>
    /// An id that matches no row is ignored without any signal to the caller.
    /// </summary>
    public void Supprimer(long idPointage)
    {
        using SqliteConnection connexion = Database.OuvreConnexion();

        using SqliteCommand commande = new("DELETE FROM POINTAGE_J WHERE IDPOINTAGE_J = @id", connexion);
        commande.Parameters.AddWithValue("@id", idPointage);
        commande.ExecuteNonQuery();
    }

    /// <summary>
    /// Column indexes follow the SELECT order used by every query in this class. NULL integers
    /// become 0, NULL text becomes "", and flags are true only for a non-NULL nonzero value.
    /// </summary>
    private static Pointage LireLigne(SqliteDataReader lecteur) => new()
    {
        IdPointage = lecteur.GetInt64(0),
        IdMission = lecteur.IsDBNull(1) ? 0 : lecteur.GetInt64(1),
        Libelle = Texte(lecteur, 2),
        Date = LireDate(lecteur, 3),
        HeureDebut = LireHeure(lecteur, 4),
        HeureFin = LireHeure(lecteur, 5),
        NbMinutes = lecteur.IsDBNull(6) ? 0 : lecteur.GetInt32(6),
        PauseRepasMinutes = lecteur.IsDBNull(7) ? 0 : lecteur.GetInt32(7),
        Valide = !lecteur.IsDBNull(8) && lecteur.GetInt64(8) != 0,
        Teletravail = !lecteur.IsDBNull(9) && lecteur.GetInt64(9) != 0,
        Commentaire = Texte(lecteur, 10),
        CommentaireInterne = Texte(lecteur, 11),
        IdRecapMois = lecteur.IsDBNull(12) ? 0 : lecteur.GetInt64(12),
        CreationDh = lecteur.GetDateTime(13),
        ModifDh = lecteur.IsDBNull(14) ? null : lecteur.GetDateTime(14),
        Couleur = Texte(lecteur, 15),
        NonFacture = !lecteur.IsDBNull(16) && lecteur.GetInt64(16) != 0
    };

    private static string Texte(SqliteDataReader lecteur, int colonne)
        => lecteur.IsDBNull(colonne) ? "" : lecteur.GetString(colonne);

    private static DateTime? LireDate(SqliteDataReader lecteur, int colonne)
    {
        string texte = Texte(lecteur, colonne);
        // Empty or NULL text gives null without calling the parser.
        return texte.Length > 0 ? OutilsDate.Analyser(texte) : null;
    }

    /// <summary>
    /// A NULL column reaches the parser as an empty string.
    /// </summary>
    private static TimeSpan? LireHeure(SqliteDataReader lecteur, int colonne)
        => OutilsHeure.AnalyserSaisie(Texte(lecteur, colonne));

    /// <summary>
    /// A null time is bound as DBNull, so the column is stored as NULL rather than as empty text.
    /// </summary>
    private static object Heure(TimeSpan? heure) => heure is null ? DBNull.Value : heure.Value.ToString(@"hh\:mm");

    /// <summary>
    /// Keep this format identical to the one Enregistrer uses for the stored date, or the date
    /// filters and lookups will stop matching the stored rows.
    /// </summary>
    private static string Jour(DateTime date) => date.ToString("yyyy-MM-dd");
}

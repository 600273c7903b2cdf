/*
 * Reads and writes missions in SQLite, with each method opening its own connection through
 * Database.OuvreConnexion. Reads share BaseSelect, and its column order fixes the indices that
 * LireLigne and LireReglagesPointage use to rebuild a Mission. Enregistrer inserts or updates a
 * mission using one parameter set filled by AjouteParametres, and logs real status changes through
 * HistoriqueRepository. Supprimer deletes events, history rows and the mission in one transaction,
 * then removes the GED files of the mission and of the events it listed beforehand.
 */
using Microsoft.Data.Sqlite;
using MesMissions.Core;
using MesMissions.Models;

namespace MesMissions.Data;

// Accès à la table MISSION (et aux jointures qui servent à l'affichage).
//
// Le statut d'une mission est un code court.
public class MissionRepository
{
    /// <summary>
    /// The position of each column here is the index read back in LireLigne (0 to 35): inserting or
    /// reordering a column shifts every later index there and in LireReglagesPointage.
    /// </summary>
    private const string Colonnes =
        "m.IDMISSION, m.DATE_SAISIE, m.STATUT, m.LIBELLE, m.REFERENCE, m.ORIGINE_CODE, "
        + "m.DATE_DEMARRAGE, m.DEMARRAGE_ASAP, m.DUREE_NOMBRE, m.DUREE_PERIODE, m.REMOTE_TAUX, "
        + "m.REMOTE_NON_DEFINI, m.NB_JOURS_TRAVAILLES, m.IDCONTACT, m.IDTIERS, m.LIEU_PRINCIPAL, "
        + "m.LISTE_OUTILS, m.DETAIL_MISSION, m.COMMENTAIRE, m.TYPE_CONTRAT, m.TJM_DONNE, "
        + "m.TJM_VALIDE, m.INTERESSANT, m.DOMAINE_ACTIVITE, m.CREATION_DH, m.MODIF_DH, "
        + "m.DELAI_REGLEMENT, m.POINTAGE_SPECIFIQUE, m.POINTAGE_DUREE_J, m.POINTAGE_HEURE_DEB, "
        + "m.POINTAGE_HEURE_FIN, m.POINTAGE_PAUSE_REPAS, m.POINTAGE_MINI, m.POINTAGE_MAXI, "
        + "t.LIBELLE, t.TYPE";

    /// <summary>
    /// LEFT JOIN keeps missions with no tiers; their t.LIBELLE and t.TYPE come back NULL and are
    /// read as empty strings. The trailing space lets callers append WHERE or ORDER BY directly.
    /// </summary>
    private const string BaseSelect =
        "SELECT " + Colonnes + " FROM MISSION m LEFT JOIN TIERS t ON t.IDTIERS = m.IDTIERS ";

    // Liste les missions, triées de la plus récente à la plus ancienne.
    // « # » pour les statuts actifs, « #EC » pour les statuts en cours ;
    // vide, « - » ou « -1 » pour tous les statuts ; un autre code filtre sur ce statut.
    public List<Mission> Lister(string filtreStatut = "", string recherche = "")
    {
        // Null means no status condition at all, while a list, even of one code, produces an IN
        // clause.
        var statuts = StatutsDuFiltre(filtreStatut);
        recherche = recherche.Trim();

        var sql = BaseSelect;
        var conditions = new List<string>();

        if (statuts != null)
        {
            // One numbered placeholder per code, e.g. two codes give "m.STATUT IN (@statut0,
            // @statut1)"; the loop below binds values with the same index, so both must iterate
            // the same list.
            var parametres = statuts.Select((_, index) => $"@statut{index}");
            conditions.Add($"m.STATUT IN ({string.Join(", ", parametres)})");
        }

        if (recherche.Length > 0)
        {
            // A single @motif is reused across all seven columns, so one bound value covers every
            // LIKE; t.LIBELLE is searchable only because of the join in BaseSelect.
            conditions.Add("(m.LIBELLE LIKE @motif OR m.REFERENCE LIKE @motif "
                + "OR m.LIEU_PRINCIPAL LIKE @motif  OR m.LISTE_OUTILS LIKE @motif "
                + "OR m.DETAIL_MISSION LIKE @motif  OR m.COMMENTAIRE LIKE @motif "
                + "OR t.LIBELLE LIKE @motif)");
        }

        if (conditions.Count > 0)
        {
            // Conditions are combined with AND, so a status filter and a search narrow each other;
            // the trailing space keeps ORDER BY separated.
            sql += "WHERE " + string.Join(" AND ", conditions) + " ";
        }
        // IDMISSION breaks ties between missions entered on the same day, so the order stays
        // stable.
        sql += "ORDER BY m.DATE_SAISIE DESC, m.IDMISSION DESC";

        using var connexion = Database.OuvreConnexion();
        using var commande = new SqliteCommand(sql, connexion);
        if (statuts != null)
        {
            for (var i = 0; i < statuts.Count; i++)
            {
                commande.Parameters.AddWithValue($"@statut{i}", statuts[i]);
            }
        }
        if (recherche.Length > 0)
        {
            // Wrapping in % makes the search match the text anywhere in the field, e.g. "net"
            // matches "dotnet dev".
            commande.Parameters.AddWithValue("@motif", "%" + recherche + "%");
        }

        var missions = new List<Mission>();
        using var lecteur = commande.ExecuteReader();
        while (lecteur.Read())
        {
            missions.Add(LireLigne(lecteur));
        }
        return missions;
    }

    // Codes de statut retenus par le filtre, ou null pour tous les statuts.
    private static List<string>? StatutsDuFiltre(string filtreStatut)
    {
        // "#" and "#EC" derive their codes from every value known to MissionStatuts, filtered by
        // ReglesMetier, so the lists follow the status table rather than fixed codes.
        switch (filtreStatut)
        {
            case "#":
                return MissionStatuts.Instance.Valeurs
                    .Select(valeur => valeur.Code)
                    .Where(code => ReglesMetier.StatutActif(code, true))
                    .ToList();
            case "#EC":
                return MissionStatuts.Instance.Valeurs
                    .Select(valeur => valeur.Code)
                    .Where(ReglesMetier.StatutEnCours)
                    .ToList();
            case "":
            case "-":
            case "-1":
                return null;
            default:
                // Any other string, including an unknown code, becomes an exact-match filter.
                return new List<string> { filtreStatut };
        }
    }

    // Missions rattachées au contact donné.
    public List<Mission> ListerParContact(long idContact)
    {
        // Zero or negative ids mean no contact, so the query is skipped and an empty list
        // returned.
        if (idContact <= 0)
        {
            return new List<Mission>();
        }
        using var connexion = Database.OuvreConnexion();
        using var commande = new SqliteCommand(
            BaseSelect + "WHERE m.IDCONTACT = @contact ORDER BY m.DATE_SAISIE DESC, m.IDMISSION DESC",
            connexion);
        commande.Parameters.AddWithValue("@contact", idContact);
        using var lecteur = commande.ExecuteReader();
        var missions = new List<Mission>();
        while (lecteur.Read())
        {
            missions.Add(LireLigne(lecteur));
        }
        return missions;
    }

    public Mission? TrouveParId(long idMission)
    {
        using var connexion = Database.OuvreConnexion();
        using var commande = new SqliteCommand(BaseSelect + "WHERE m.IDMISSION = @id", connexion);
        commande.Parameters.AddWithValue("@id", idMission);
        using var lecteur = commande.ExecuteReader();
        // Only the first row is read; null when no mission has that id.
        return lecteur.Read() ? LireLigne(lecteur) : null;
    }

    // Crée la mission si son identifiant vaut 0, sinon met à jour la fiche concernée.
    // Renvoie l'identifiant de la mission.
    public long Enregistrer(Mission mission)
    {
        // Statut précédent, pour enregistrer un changement de statut dans l'historique.
        string? statutPrecedent = null;
        // The stored status is fetched on a separate connection before the save, because after the
        // UPDATE the old value is gone.
        if (mission.IdMission > 0)
        {
            statutPrecedent = LireStatut(mission.IdMission);
            // Clearing it when the status is unchanged means the history entry below is written
            // only on a real change of an existing mission; creations, and missions whose stored
            // status reads as null, log nothing.
            if (statutPrecedent == mission.Statut)
            {
                statutPrecedent = null;
            }
        }

        using var connexion = Database.OuvreConnexion();
        // Zero or a negative id both count as a creation.
        var creation = mission.IdMission <= 0;
        if (creation)
        {
            mission.CreationDh = DateTime.Now;
            // A creation without an entry date gets today's date; an update keeps whatever
            // DateSaisie holds, even null.
            mission.DateSaisie ??= DateTime.Today;
        }
        else
        {
            mission.ModifDh = DateTime.Now;
        }

        // This list and colonnesValeurs must keep the same count and order, since the UPDATE pairs
        // them by position.
        const string colonnesEtValeurs =
            "DATE_SAISIE, STATUT, LIBELLE, REFERENCE, ORIGINE_CODE, DATE_DEMARRAGE, "
            + "DEMARRAGE_ASAP, DUREE_NOMBRE, DUREE_PERIODE, REMOTE_TAUX, REMOTE_NON_DEFINI, "
            + "NB_JOURS_TRAVAILLES, IDCONTACT, IDTIERS, LIEU_PRINCIPAL, LISTE_OUTILS, "
            + "DETAIL_MISSION, COMMENTAIRE, TYPE_CONTRAT, TJM_DONNE, TJM_VALIDE, INTERESSANT, "
            + "DOMAINE_ACTIVITE, DELAI_REGLEMENT, "
            + "POINTAGE_SPECIFIQUE, POINTAGE_DUREE_J, POINTAGE_HEURE_DEB, POINTAGE_HEURE_FIN, "
            + "POINTAGE_PAUSE_REPAS, POINTAGE_MINI, POINTAGE_MAXI";

        const string colonnesValeurs =
            "@dateSaisie, @statut, @libelle, @reference, @origine, @dateDemarrage, @asap, "
            + "@dureeNombre, @dureePeriode, @remoteTaux, @remoteNd, @nbJours, @idContact, "
            + "@idTiers, @lieu, @outils, @detail, @commentaire, @contrat, @tjmDonne, "
            + "@tjmValide, @interet, @activite, @delai, "
            + "@ptSpecifique, @ptDuree, @ptDebut, @ptFin, @ptPause, @ptMini, @ptMaxi";

        // The UPDATE is built by splitting both lists on ", " and zipping them, e.g. "DATE_SAISIE
        // = @dateSaisie, STATUT = @statut, …". The INSERT appends last_insert_rowid() so the same
        // command returns the new id.
        using var commande = new SqliteCommand(
            creation
                ? $"INSERT INTO MISSION ({colonnesEtValeurs}, CREATION_DH) "
                    + $"VALUES ({colonnesValeurs}, @dh); SELECT last_insert_rowid();"
                : $"UPDATE MISSION SET {string.Join(", ", colonnesEtValeurs.Split(", ").Zip(colonnesValeurs.Split(", "), (c, p) => $"{c} = {p}"))}, "
                    + "MODIF_DH = @dh WHERE IDMISSION = @id",
            connexion);

        AjouteParametres(commande, mission);
        // @dh fills CREATION_DH on insert and MODIF_DH on update, using the timestamp set on the
        // mission above so object and row agree.
        commande.Parameters.AddWithValue("@dh", creation ? mission.CreationDh : mission.ModifDh);

        if (creation)
        {
            // last_insert_rowid() comes back as a 64-bit integer, hence the cast; the id is
            // written back into the mission.
            mission.IdMission = (long)commande.ExecuteScalar()!;
        }
        else
        {
            // @id is bound only for the UPDATE, the only statement that uses it.
            commande.Parameters.AddWithValue("@id", mission.IdMission);
            commande.ExecuteNonQuery();
        }

        if (statutPrecedent != null)
        {
            // The entry records the new status value for this mission's IDMISSION.
            new HistoriqueRepository().Ajouter("MISSION", "IDMISSION", mission.IdMission,
                "STATUT", mission.Statut);
        }
        return mission.IdMission;
    }

    private static string? LireStatut(long idMission)
    {
        using var connexion = Database.OuvreConnexion();
        using var commande = new SqliteCommand("SELECT STATUT FROM MISSION WHERE IDMISSION = @id", connexion);
        commande.Parameters.AddWithValue("@id", idMission);
        // Null when no row exists or STATUT is NULL.
        return commande.ExecuteScalar() as string;
    }

    // Supprime la mission, ses événements et son historique — et les fichiers
    // de la GED qui leur sont rattachés.
    public void Supprimer(long idMission)
    {
        // Event ids are collected before the transaction because the EVENTX rows are deleted
        // inside it, and the ids are still needed afterwards to remove their GED files.
        var evenements = IdsEvenements(idMission);
        using (var connexion = Database.OuvreConnexion())
        using (var transaction = connexion.BeginTransaction())
        {
            void Executer(string sql)
            {
                using var commande = new SqliteCommand(sql, connexion, transaction);
                commande.Parameters.AddWithValue("@id", idMission);
                commande.ExecuteNonQuery();
            }

            Executer("DELETE FROM EVENTX WHERE IDMISSION = @id");
            // History keys are stored as text, so the numeric id is cast to match VALEUR_ID.
            Executer("DELETE FROM HISTORIQUE WHERE TABLE_NOM = 'MISSION' "
                     + "AND RUBRIQUE_ID = 'IDMISSION' AND VALEUR_ID = CAST(@id AS TEXT)");
            Executer("DELETE FROM MISSION WHERE IDMISSION = @id");
            // All three deletions commit together; if one fails before Commit, disposing the
            // transaction leaves the database unchanged.
            transaction.Commit();
        }

        // GED files are removed only after the commit, so a failed deletion leaves the files in
        // place.
        Ged.SupprimerPourFiche("MISSION", idMission);
        foreach (var idEvenement in evenements)
        {
            Ged.SupprimerPourFiche("EVENTX", idEvenement);
        }
    }

    // Identifiants des événements rattachés à la mission.
    public List<long> IdsEvenements(long idMission)
    {
        using var connexion = Database.OuvreConnexion();
        using var commande = new SqliteCommand(
            "SELECT IDEVENTX FROM EVENTX WHERE IDMISSION = @id", connexion);
        commande.Parameters.AddWithValue("@id", idMission);
        var ids = new List<long>();
        using var lecteur = commande.ExecuteReader();
        while (lecteur.Read())
        {
            ids.Add(lecteur.GetInt64(0));
        }
        return ids;
    }

    // Fichiers rattachés à la mission elle-même et à ses événements — ce qui
    // serait perdu définitivement par la suppression.
    public int CompterFichiersEmportes(long idMission)
    {
        // Counts the mission's own files plus those of each attached event, i.e. what Supprimer
        // would remove from the GED.
        var total = Ged.Compter("MISSION", idMission);
        total += IdsEvenements(idMission)
            .Sum(idEvenement => Ged.Compter("EVENTX", idEvenement));
        return total;
    }

    public int Compter(string statut = "")
    {
        using var connexion = Database.OuvreConnexion();
        // An empty status counts all missions; any other value counts exact matches only.
        using var commande = statut.Length == 0
            ? new SqliteCommand("SELECT COUNT(*) FROM MISSION", connexion)
            : new SqliteCommand("SELECT COUNT(*) FROM MISSION WHERE STATUT = @statut", connexion);
        if (statut.Length > 0)
        {
            commande.Parameters.AddWithValue("@statut", statut);
        }
        // COUNT(*) comes back as a 64-bit integer, hence the conversion.
        return Convert.ToInt32(commande.ExecuteScalar());
    }

    private static void AjouteParametres(SqliteCommand commande, Mission mission)
    {
        // Dates are stored as yyyy-MM-dd text and a missing date as NULL; LireDate reads them
        // back, treating NULL and empty text alike.
        commande.Parameters.AddWithValue("@dateSaisie", Jour(mission.DateSaisie) ?? (object)DBNull.Value);
        commande.Parameters.AddWithValue("@statut", mission.Statut);
        commande.Parameters.AddWithValue("@libelle", mission.Libelle);
        commande.Parameters.AddWithValue("@reference", mission.Reference);
        commande.Parameters.AddWithValue("@origine", mission.OrigineCode);
        commande.Parameters.AddWithValue("@dateDemarrage", Jour(mission.DateDemarrage) ?? (object)DBNull.Value);
        // Booleans are stored as 1 or 0; LireLigne reads them back with GetBoolean and treats NULL
        // as false.
        commande.Parameters.AddWithValue("@asap", mission.DemarrageAsap ? 1 : 0);
        commande.Parameters.AddWithValue("@dureeNombre", mission.DureeNombre);
        commande.Parameters.AddWithValue("@dureePeriode", mission.DureePeriode);
        commande.Parameters.AddWithValue("@remoteTaux", mission.RemoteTaux);
        commande.Parameters.AddWithValue("@remoteNd", mission.RemoteNonDefini ? 1 : 0);
        commande.Parameters.AddWithValue("@nbJours", mission.NbJoursTravailles);
        commande.Parameters.AddWithValue("@idContact", mission.IdContact);
        commande.Parameters.AddWithValue("@idTiers", mission.IdTiers);
        commande.Parameters.AddWithValue("@lieu", mission.LieuPrincipal);
        commande.Parameters.AddWithValue("@outils", mission.ListeOutils);
        commande.Parameters.AddWithValue("@detail", mission.DetailMission);
        commande.Parameters.AddWithValue("@commentaire", mission.Commentaire);
        commande.Parameters.AddWithValue("@contrat", mission.TypeContrat);
        commande.Parameters.AddWithValue("@tjmDonne", mission.TjmDonne);
        commande.Parameters.AddWithValue("@tjmValide", mission.TjmValide);
        commande.Parameters.AddWithValue("@interet", mission.Interessant);
        commande.Parameters.AddWithValue("@activite", mission.DomaineActivite);
        // The payment delay is stored as the text from Composer and rebuilt by
        // DelaiReglement.Analyser when read.
        commande.Parameters.AddWithValue("@delai", mission.DelaiReglement.Composer());
        var reglages = mission.PointageReglages;
        commande.Parameters.AddWithValue("@ptSpecifique", mission.PointageSpecifique ? 1 : 0);
        // Times are stored as text through Configuration.FormaterHeure; Heure parses them back,
        // falling back to the defaults.
        commande.Parameters.AddWithValue("@ptDuree", Configuration.FormaterHeure(reglages.DureeJournee));
        commande.Parameters.AddWithValue("@ptDebut", Configuration.FormaterHeure(reglages.HeureDebut));
        commande.Parameters.AddWithValue("@ptFin", Configuration.FormaterHeure(reglages.HeureFin));
        commande.Parameters.AddWithValue("@ptPause", reglages.PauseRepasMinutes);
        commande.Parameters.AddWithValue("@ptMini", reglages.MinutesMini);
        commande.Parameters.AddWithValue("@ptMaxi", reglages.MinutesMaxi);
    }

    private static string? Jour(DateTime? date)
        => date?.ToString("yyyy-MM-dd");

    private static Mission LireLigne(SqliteDataReader lecteur)
    {
        // Indices follow the order of Colonnes; numbers read as NULL become 0 and texts become "".
        return new Mission
        {
            IdMission = lecteur.GetInt64(0),
            DateSaisie = LireDate(lecteur, 1),
            Statut = Texte(lecteur, 2),
            Libelle = Texte(lecteur, 3),
            Reference = Texte(lecteur, 4),
            OrigineCode = Texte(lecteur, 5),
            DateDemarrage = LireDate(lecteur, 6),
            DemarrageAsap = !lecteur.IsDBNull(7) && lecteur.GetBoolean(7),
            DureeNombre = lecteur.IsDBNull(8) ? 0 : lecteur.GetInt32(8),
            DureePeriode = Texte(lecteur, 9),
            RemoteTaux = lecteur.IsDBNull(10) ? 0 : lecteur.GetInt32(10),
            RemoteNonDefini = !lecteur.IsDBNull(11) && lecteur.GetBoolean(11),
            NbJoursTravailles = lecteur.IsDBNull(12) ? 0 : lecteur.GetInt32(12),
            IdContact = lecteur.IsDBNull(13) ? 0 : lecteur.GetInt64(13),
            IdTiers = lecteur.IsDBNull(14) ? 0 : lecteur.GetInt64(14),
            LieuPrincipal = Texte(lecteur, 15),
            ListeOutils = Texte(lecteur, 16),
            DetailMission = Texte(lecteur, 17),
            Commentaire = Texte(lecteur, 18),
            TypeContrat = Texte(lecteur, 19),
            TjmDonne = lecteur.IsDBNull(20) ? 0 : lecteur.GetInt32(20),
            TjmValide = lecteur.IsDBNull(21) ? 0 : lecteur.GetInt32(21),
            Interessant = lecteur.IsDBNull(22) ? 0 : lecteur.GetInt32(22),
            DomaineActivite = Texte(lecteur, 23),
            CreationDh = lecteur.GetDateTime(24),
            ModifDh = lecteur.IsDBNull(25) ? null : lecteur.GetDateTime(25),
            DelaiReglement = DelaiReglement.Analyser(Texte(lecteur, 26)),
            PointageSpecifique = !lecteur.IsDBNull(27) && lecteur.GetBoolean(27),
            PointageReglages = LireReglagesPointage(lecteur),
            // Colonnes 28 à 33 : réglages de pointage, lus par
            // LireReglagesPointage ; libellés et types des tiers, index 34 à 35.
            TiersLibelle = Texte(lecteur, 34),
            TiersType = Texte(lecteur, 35)
        };
    }

    // Réglages de pointage d'une mission, d'après les colonnes POINTAGE_*
    // (index 28 à 33). Une durée, une heure ou une pause absente prend la
    // valeur par défaut ; un minimum ou un maximum absent vaut 0.
    private static ReglagesPointage LireReglagesPointage(SqliteDataReader lecteur)
    {
        // PauseRepasMinutes falls back to the default pause, but the minimum and maximum fall back
        // to 0, not to the defaults.
        var defaut = ReglagesPointage.Defaut;
        return new ReglagesPointage(
            DureeJournee: Heure(lecteur, 28, defaut.DureeJournee),
            HeureDebut: Heure(lecteur, 29, defaut.HeureDebut),
            HeureFin: Heure(lecteur, 30, defaut.HeureFin),
            PauseRepasMinutes: lecteur.IsDBNull(31) ? defaut.PauseRepasMinutes : lecteur.GetInt32(31),
            MinutesMini: lecteur.IsDBNull(32) ? 0 : lecteur.GetInt32(32),
            MinutesMaxi: lecteur.IsDBNull(33) ? 0 : lecteur.GetInt32(33));
    }

    /// <summary>
    /// A NULL column becomes "" through Texte, so Configuration.AnalyserHeure receives text; the
    /// default applies whenever it returns null.
    /// </summary>
    private static TimeSpan Heure(SqliteDataReader lecteur, int colonne, TimeSpan defaut)
        => Configuration.AnalyserHeure(Texte(lecteur, colonne)) ?? defaut;

    private static string Texte(SqliteDataReader lecteur, int colonne)
        => lecteur.IsDBNull(colonne) ? "" : lecteur.GetString(colonne);

    private static DateTime? LireDate(SqliteDataReader lecteur, int colonne)
    {
        if (lecteur.IsDBNull(colonne))
        {
            return null;
        }
        var valeur = lecteur.GetString(colonne);
        // An empty string is treated like NULL, so both give a mission without a date.
        return valeur.Length == 0 ? null : OutilsDate.Analyser(valeur);
    }
}

using System;
using System.Collections.Generic;
using MesMissions.Core;
using MesMissions.Models;

namespace MesMissions.Data;

/// <summary>
/// Accès à la table EVENTX – le journal des événements d'une mission (appels,
/// RDV, rapports). L'identifiant tient sur un long, pris tel quel dans la
/// colonne IDEVENTX.
/// MissionLibelle et ContactLibelle sont des libellés d'affichage : la base
/// ne conserve que les clés.
/// </summary>
public class EvenementRepository
{
    // Colonnes remontées pour l'affichage : événement, mission et contact.
    private const string Colonnes =
        "e.IDEVENTX, e.IDMISSION, e.EVENT_DATE, e.EVENT_HEURE, e.EVENT_TYPE, " +
        "e.IDCONTACT, e.AUTRES_CONTACTS, e.EVENT_DETAIL, e.CREATION_DH, " +
        "e.MODIF_DH, m.LIBELLE, c.PRENOM, c.NOM";

    /// <summary>
    /// LEFT JOIN keeps events that have no mission or contact. The trailing space lets a WHERE or
    /// ORDER BY be appended directly.
    /// </summary>
    private const string Jointures =
        "FROM EVENTX e " +
        "LEFT JOIN MISSION m ON m.IDMISSION = e.IDMISSION " +
        "LEFT JOIN CONTACT c ON c.IDCONTACT = e.IDCONTACT ";

    /// <summary>
    /// Les événements, du plus récent au plus ancien, sous réserve des filtres.
    /// recherche donne le motif cherché dans le détail, la mission et le contact ;
    /// filtreAction, un code exact ; portee, le périmètre – les seuls événements
    /// sans mission ou les seuls événements rattachés à une mission.
    /// idMission restreint aux événements d'une mission.
    /// </summary>
    public List<Evenement> Lister(
        string filtreAction = "",
        PorteeEvenement portee = PorteeEvenement.Tous,
        long idMission = 0,
        string recherche = "",
        DateTime? dateDebut = null,
        DateTime? dateFin = null)
    {
        // After trimming, a search made only of spaces adds no condition.
        recherche = recherche.Trim();

        var conditions = new List<string>();
        if (filtreAction.Length > 0)
        {
            conditions.Add("e.EVENT_TYPE = @action");
        }
        switch (portee)
        {
            case PorteeEvenement.ProspectionSeule:
                // Rows whose IDMISSION is NULL match neither scope, because a comparison with NULL
                // is never true in SQL. LireLigne still reads such a row's mission as zero.
                conditions.Add("e.IDMISSION <= 0");
                break;
            case PorteeEvenement.MissionSeule:
                conditions.Add("e.IDMISSION > 0");
                break;
        }
        // A zero or negative idMission applies no mission filter.
        if (idMission > 0)
        {
            conditions.Add("e.IDMISSION = @idMission");
        }
        if (dateDebut.HasValue)
        {
            conditions.Add("e.EVENT_DATE >= @dateDeb");
        }
        if (dateFin.HasValue)
        {
            conditions.Add("e.EVENT_DATE <= @dateFin");
        }
        if (recherche.Length > 0)
        {
            // The search text is not escaped, so a % or _ typed by the user acts as a wildcard. A
            // NULL label from a missing mission or contact fails its own test only, and the other
            // tests of the OR still apply.
            conditions.Add("(e.EVENT_DETAIL LIKE @motif OR m.LIBELLE LIKE @motif " +
                           " OR c.NOM LIKE @motif OR c.PRENOM LIKE @motif)");
        }

        string requete = $"SELECT {Colonnes} {Jointures}";
        if (conditions.Count > 0)
        {
            requete += "WHERE " + string.Join(" AND ", conditions) + " ";
        }
        // IDEVENTX breaks ties when date and hour are equal, so the order is stable. Under DESC,
        // SQLite sorts NULL dates last.
        requete += "ORDER BY e.EVENT_DATE DESC, e.EVENT_HEURE DESC, e.IDEVENTX DESC";

        using var connexion = Database.OuvreConnexion();
        using var commande = new Microsoft.Data.Sqlite.SqliteCommand(requete, connexion);
        // Each parameter is bound under the same test that added its condition above. The two
        // blocks must stay in step, or the query holds a placeholder with no value.
        if (filtreAction.Length > 0)
        {
            commande.Parameters.AddWithValue("@action", filtreAction);
        }
        if (idMission > 0)
        {
            commande.Parameters.AddWithValue("@idMission", idMission);
        }
        if (dateDebut.HasValue)
        {
            // The date is sent as yyyy-MM-dd text, so the string comparison with EVENT_DATE
            // follows calendar order. Dropping the time keeps every event of the end day.
            commande.Parameters.AddWithValue("@dateDeb", dateDebut.Value.ToString("yyyy-MM-dd"));
        }
        if (dateFin.HasValue)
        {
            commande.Parameters.AddWithValue("@dateFin", dateFin.Value.ToString("yyyy-MM-dd"));
        }
        if (recherche.Length > 0)
        {
            commande.Parameters.AddWithValue("@motif", "%" + recherche + "%");
        }
        var resultats = new List<Evenement>();
        using var lecteur = commande.ExecuteReader();
        while (lecteur.Read())
        {
            resultats.Add(LireLigne(lecteur));
        }
        return resultats;
    }

    public List<Evenement> ListerParContact(long idContact)
    {
        // A non-positive contact never opens a connection and gives an empty list.
        if (idContact <= 0)
        {
            return new List<Evenement>();
        }

        using var connexion = Database.OuvreConnexion();
        using var commande = new Microsoft.Data.Sqlite.SqliteCommand(
            $"SELECT {Colonnes} {Jointures}" +
            $"WHERE e.IDCONTACT = @contact " +
            $"ORDER BY e.EVENT_DATE DESC, e.EVENT_HEURE DESC, e.IDEVENTX DESC", connexion);
        commande.Parameters.AddWithValue("@contact", idContact);
        using var lecteur = commande.ExecuteReader();
        var resultats = new List<Evenement>();
        while (lecteur.Read())
        {
            resultats.Add(LireLigne(lecteur));
        }
        return resultats;
    }

    /// <summary>Retourne null si l'événement n'existe plus.</summary>
    public Evenement? TrouveParId(long idEvent)
    {
        using var connexion = Database.OuvreConnexion();
        using var commande = new Microsoft.Data.Sqlite.SqliteCommand(
            $"SELECT {Colonnes} {Jointures}" +
            $"WHERE e.IDEVENTX = @id", connexion);
        commande.Parameters.AddWithValue("@id", idEvent);
        using var lecteur = commande.ExecuteReader();
        return lecteur.Read() ? LireLigne(lecteur) : null;
    }

    /// <summary>
    /// Crée l'événement (IdEventx nul ou négatif) ou met la fiche à jour.
    /// Renvoie l'identifiant de l'événement.
    /// </summary>
    public long Enregistrer(Evenement evenement)
    {
        using var connexion = Database.OuvreConnexion();
        // Zero and negative identifiers both mean a new event. The object passed in is updated in
        // place with its timestamps and its new identifier.
        bool creation = evenement.IdEventx <= 0;
        if (creation)
        {
            // La date de création vient de l'horloge de la machine.
            evenement.CreationDh = DateTime.Now;
        }
        else
        {
            evenement.ModifDh = DateTime.Now;
        }

        // The INSERT and SELECT last_insert_rowid() run in one command on the same connection, so
        // the scalar is the row just inserted.
        string requete = creation
            ? "INSERT INTO EVENTX (IDMISSION, EVENT_DATE, EVENT_HEURE, EVENT_TYPE, " +
              "IDCONTACT, AUTRES_CONTACTS, EVENT_DETAIL, CREATION_DH) VALUES " +
              "(@idMission, @date, @heure, @type, @idContact, @autres, @detail, @dh); " +
              "SELECT last_insert_rowid();"
            : "UPDATE EVENTX SET IDMISSION = @idMission, EVENT_DATE = @date, " +
              "EVENT_HEURE = @heure, EVENT_TYPE = @type, IDCONTACT = @idContact, " +
              "AUTRES_CONTACTS = @autres, EVENT_DETAIL = @detail, MODIF_DH = @dh " +
              "WHERE IDEVENTX = @id";

        using var commande = new Microsoft.Data.Sqlite.SqliteCommand(requete, connexion);
        commande.Parameters.AddWithValue("@idMission", evenement.IdMission);
        commande.Parameters.AddWithValue("@date",
            (object?)evenement.EventDate?.ToString("yyyy-MM-dd") ?? DBNull.Value);
        // L'heure est un TimeSpan, stocké sous forme de chaîne HH:mm.
        commande.Parameters.AddWithValue("@heure",
            (object?)evenement.EventHeure?.ToString("hh\\:mm") ?? DBNull.Value);
        commande.Parameters.AddWithValue("@type", evenement.EventType);
        commande.Parameters.AddWithValue("@idContact", evenement.IdContact);
        commande.Parameters.AddWithValue("@autres", evenement.AutresContacts);
        commande.Parameters.AddWithValue("@detail", evenement.EventDetail);
        // This takes CreationDh on insert and ModifDh on update, matching the column each query
        // writes.
        commande.Parameters.AddWithValue("@dh", (object?)(creation ? evenement.CreationDh : evenement.ModifDh) ?? DBNull.Value);

        if (creation)
        {
            evenement.IdEventx = (long)commande.ExecuteScalar()!;
        }
        else
        {
            // @id is bound only for the UPDATE, because the INSERT text has no @id.
            commande.Parameters.AddWithValue("@id", evenement.IdEventx);
            commande.ExecuteNonQuery();
        }
        return evenement.IdEventx;
    }

    /// <summary>
    /// Supprime l'événement et les annexes du GED qui lui sont attachées.
    /// </summary>
    public void Supprimer(long idEvent)
    {
        using var connexion = Database.OuvreConnexion();
        using var commande = new Microsoft.Data.Sqlite.SqliteCommand(
            "DELETE FROM EVENTX WHERE IDEVENTX = @id", connexion);
        commande.Parameters.AddWithValue("@id", idEvent);
        commande.ExecuteNonQuery();
        // The annexes are removed after the row. If this call throws, the event is already
        // deleted.
        Ged.SupprimerPourFiche("EVENTX", idEvent);
    }

    /// <summary>
    /// Rattache un événement à une mission. La date et le type ne bougent pas :
    /// seules la mission et la date de modification changent.
    /// </summary>
    public void AssocierMission(long idEvent, long idMission)
    {
        using var connexion = Database.OuvreConnexion();
        using var commande = new Microsoft.Data.Sqlite.SqliteCommand(
            "UPDATE EVENTX SET IDMISSION = @idMission, MODIF_DH = @dh WHERE IDEVENTX = @id", connexion);
        commande.Parameters.AddWithValue("@idMission", idMission);
        commande.Parameters.AddWithValue("@dh", DateTime.Now);
        commande.Parameters.AddWithValue("@id", idEvent);
        commande.ExecuteNonQuery();
    }

    /// <summary>
    /// Renvoie le dernier événement d'une mission : date, puis heure, puis
    /// identifiant les plus grands. Null si la mission n'a aucun événement.
    /// </summary>
    public Evenement? DernierDeLaMission(long idMission)
    {
        using var connexion = Database.OuvreConnexion();
        using var commande = new Microsoft.Data.Sqlite.SqliteCommand(
            $"SELECT {Colonnes} {Jointures}" +
            $"WHERE e.IDMISSION = @id " +
            $"ORDER BY e.EVENT_DATE DESC, e.EVENT_HEURE DESC, e.IDEVENTX DESC LIMIT 1", connexion);
        commande.Parameters.AddWithValue("@id", idMission);
        using var lecteur = commande.ExecuteReader();
        return lecteur.Read() ? LireLigne(lecteur) : null;
    }

    /// <summary>
    /// Le dernier événement de chaque mission, en une seule requête.
    /// Dictionnaire indexé par IDMISSION. Les événements sans mission
    /// sont écartés.
    /// </summary>
    public Dictionary<long, Evenement> DerniersParMission()
    {
        using var connexion = Database.OuvreConnexion();
        using var commande = new Microsoft.Data.Sqlite.SqliteCommand(
            // La sous-requête corrélée retient, pour chaque mission, l'événement
            // le plus récent, dans le même ordre que DernierDeLaMission.
            $"SELECT {Colonnes} {Jointures}" +
            $"WHERE e.IDMISSION > 0 " +
            $"AND e.IDEVENTX = (" +
            $"    SELECT dernier.IDEVENTX FROM EVENTX dernier " +
            $"    WHERE dernier.IDMISSION = e.IDMISSION " +
            $"    ORDER BY dernier.EVENT_DATE DESC, dernier.EVENT_HEURE DESC, dernier.IDEVENTX DESC " +
            $"    LIMIT 1)", connexion);
        var resultats = new Dictionary<long, Evenement>();
        using var lecteur = commande.ExecuteReader();
        while (lecteur.Read())
        {
            var evenement = LireLigne(lecteur);
            // Assigning by key, not Add, means a repeated mission would replace its entry instead
            // of throwing.
            resultats[evenement.IdMission] = evenement;
        }
        return resultats;
    }

    /// <summary>
    /// Nombre d'événements d'un code dont la date ne dépasse pas la date butoir.
    /// idMission positif restreint à une mission, zéro à l'ensemble du fichier.
    /// La date butoir vaut dateInitiale avancée de nombreJours si celui-ci est
    /// positif, dateInitiale sinon ; elle est incluse.
    /// </summary>
    public int CompterParAction(long idMission, DateTime dateInitiale,
                                int nombreJours, string codeAction)
    {
        // For example, the 10th with nombreJours 5 gives the 15th. A value of 0 or less leaves the
        // 10th.
        DateTime dateMax = nombreJours > 0 ? dateInitiale.AddDays(nombreJours) : dateInitiale;

        using var connexion = Database.OuvreConnexion();

        string sql =
            "SELECT COUNT(*) FROM EVENTX " +
            "WHERE EVENT_DATE <= @dateMax AND EVENT_TYPE = @action";
        if (idMission > 0)
        {
            sql += " AND IDMISSION = @idMission";
        }

        using var commande = new Microsoft.Data.Sqlite.SqliteCommand(sql, connexion);
        // The time of day is dropped, so every event dated on the end day is counted.
        commande.Parameters.AddWithValue("@dateMax", dateMax.ToString("yyyy-MM-dd"));
        commande.Parameters.AddWithValue("@action", codeAction);
        if (idMission > 0)
        {
            commande.Parameters.AddWithValue("@idMission", idMission);
        }
        // COUNT(*) comes back as a long. Convert.ToInt32 throws OverflowException above
        // int.MaxValue.
        return Convert.ToInt32(commande.ExecuteScalar());
    }

    /// <summary>
    /// Décompte des événements d'un code groupés par mission, en une seule
    /// requête. Les événements sans mission sont écartés. La date butoir suit
    /// la même convention que CompterParAction.
    /// </summary>
    public Dictionary<long, int> CompterParActionEtMission(
        DateTime dateInitiale, int nombreJours, string codeAction)
    {
        DateTime dateMax = nombreJours > 0 ? dateInitiale.AddDays(nombreJours) : dateInitiale;

        using var connexion = Database.OuvreConnexion();
        using var commande = new Microsoft.Data.Sqlite.SqliteCommand(
            "SELECT IDMISSION, COUNT(*) FROM EVENTX " +
            "WHERE IDMISSION > 0 AND EVENT_DATE <= @dateMax AND EVENT_TYPE = @action " +
            "GROUP BY IDMISSION", connexion);
        commande.Parameters.AddWithValue("@dateMax", dateMax.ToString("yyyy-MM-dd"));
        commande.Parameters.AddWithValue("@action", codeAction);
        var resultats = new Dictionary<long, int>();
        using var lecteur = commande.ExecuteReader();
        while (lecteur.Read())
        {
            // GROUP BY gives one row per mission, so each key appears once.
            resultats[lecteur.GetInt64(0)] = lecteur.GetInt32(1);
        }
        return resultats;
    }

    /// <summary>Nombre d'événements rattachés à une mission.</summary>
    public int CompterParMission(long idMission)
    {
        using var connexion = Database.OuvreConnexion();
        using var commande = new Microsoft.Data.Sqlite.SqliteCommand(
            "SELECT COUNT(*) FROM EVENTX WHERE IDMISSION = @id", connexion);
        commande.Parameters.AddWithValue("@id", idMission);
        return Convert.ToInt32(commande.ExecuteScalar());
    }

    // Les colonnes arrivent dans l'ordre de la constante Colonnes. PRENOM et NOM
    // sont assemblés en un seul libellé de contact, IDMISSION et IDCONTACT
    // valent zéro quand ils sont nuls.
    private static Evenement LireLigne(Microsoft.Data.Sqlite.SqliteDataReader lecteur) => new Evenement
    {
        IdEventx = lecteur.GetInt64(0),
        IdMission = lecteur.IsDBNull(1) ? 0 : lecteur.GetInt64(1),
        EventDate = LireDate(lecteur, 2),
        EventHeure = LireHeure(lecteur, 3),
        EventType = Texte(lecteur, 4),
        IdContact = lecteur.IsDBNull(5) ? 0 : lecteur.GetInt64(5),
        AutresContacts = Texte(lecteur, 6),
        EventDetail = Texte(lecteur, 7),
        CreationDh = lecteur.GetDateTime(8),
        ModifDh = lecteur.IsDBNull(9) ? null : lecteur.GetDateTime(9),
        MissionLibelle = Texte(lecteur, 10),
        ContactLibelle = Libelles.Assembler(" ", Texte(lecteur, 11), Texte(lecteur, 12)),
    };

    // Une colonne nulle se lit comme une chaîne vide.
    private static string Texte(Microsoft.Data.Sqlite.SqliteDataReader lecteur, int colonne) =>
        lecteur.IsDBNull(colonne) ? "" : lecteur.GetString(colonne);

    private static DateTime? LireDate(Microsoft.Data.Sqlite.SqliteDataReader lecteur, int colonne)
    {
        string valeur = Texte(lecteur, colonne);
        // A NULL or empty date gives no date at all.
        return valeur.Length > 0 ? OutilsDate.Analyser(valeur) : null;
    }

    // L'heure se lit sous forme HH:mm ou HHmm ; vide, 0000 et 00:00 valent
    // « pas d'heure ».
    private static TimeSpan? LireHeure(Microsoft.Data.Sqlite.SqliteDataReader lecteur, int colonne)
    {
        string valeur = Texte(lecteur, colonne).Trim();
        // Because 0000 and 00:00 count as no hour, an event set at exactly midnight reads back
        // without an hour.
        if (valeur.Length == 0 || valeur == "0000" || valeur == "00:00")
        {
            return null;
        }
        // The invariant culture keeps parsing independent of the user's settings.
        if (TimeSpan.TryParseExact(valeur, @"hh\:mm",
                System.Globalization.CultureInfo.InvariantCulture, out TimeSpan heure))
        {
            return heure;
        }
        // This handles the four-digit form. For example, "0930" gives 9:30.
        if (valeur.Length == 4 &&
            int.TryParse(valeur.Substring(0, 2), out int h) &&
            int.TryParse(valeur.Substring(2), out int m))
        {
            return new TimeSpan(h, m, 0);
        }
        return null;
    }
}

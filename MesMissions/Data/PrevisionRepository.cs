/*
 * Reads and writes PREVISION rows in SQLite, each method opening its own connection through
 * Database.OuvreConnexion and disposing of it before returning. Single-table reads turn rows into
 * Prevision objects through LireLigne, which depends on the column order fixed in Colonnes. The
 * Gantt read instead joins MISSION and builds LignePrevisionGantt records, dropping rows whose
 * dates cannot be parsed. Enregistrer picks insert or update from the id, stamps the creation or
 * modification time, and writes dates as yyyy-MM-dd text.
 */
using Microsoft.Data.Sqlite;
using MesMissions.Core;
using MesMissions.Models;

namespace MesMissions.Data;

public sealed record LignePrevisionGantt(
    long IdPrevision, long IdMission, string Mission, string MissionStatut,
    DateTime DateDebut, DateTime DateFin, string Type, string Statut = "");

/// <summary>
/// Acces a la table PREVISION. Les colonnes DATE_DEBUT / DATE_FIN sont lues
/// en texte puis analysees via OutilsDate.
/// </summary>
public class PrevisionRepository
{
    /// <summary>
    /// The order here is the index order LireLigne reads, from 0 = IDPREVISION to 8 = MODIF_DH, so
    /// adding or moving a column means changing those indexes too.
    /// </summary>
    private const string Colonnes =
        "IDPREVISION, IDMISSION, DATE_DEBUT, DATE_FIN, TYPE, STATUT, COMMENTAIRE, CREATION_DH, MODIF_DH";

    public List<Prevision> ListerParMission(long idMission)
    {
        using var conn = Database.OuvreConnexion();
        using var cmd = new SqliteCommand(
            $"SELECT {Colonnes} FROM PREVISION WHERE IDMISSION = @id ORDER BY DATE_DEBUT, IDPREVISION", conn);
        cmd.Parameters.AddWithValue("@id", idMission);
        var liste = new List<Prevision>();
        using var lecteur = cmd.ExecuteReader();
        while (lecteur.Read()) liste.Add(LireLigne(lecteur));
        return liste;
    }

    public Prevision? TrouveParId(long idPrevision)
    {
        using var conn = Database.OuvreConnexion();
        using var cmd = new SqliteCommand($"SELECT {Colonnes} FROM PREVISION WHERE IDPREVISION = @id", conn);
        cmd.Parameters.AddWithValue("@id", idPrevision);
        using var lecteur = cmd.ExecuteReader();
        // Gives null when no row has this id.
        return lecteur.Read() ? LireLigne(lecteur) : null;
    }

    /// <summary>
    /// Previsions avec intitule de mission et statut de la mission, pour le Gantt.
    /// Seules les previsions completes (debut + fin) sont retenues.
    /// </summary>
    public List<LignePrevisionGantt> ListerPourGantt()
    {
        using var conn = Database.OuvreConnexion();
        // The SQL filter excludes NULL and empty dates, so GetString on columns 4 and 5 never
        // meets NULL, and the INNER JOIN drops previsions whose IDMISSION matches no mission.
        using var cmd = new SqliteCommand(
            "SELECT p.IDPREVISION, p.IDMISSION, m.LIBELLE, m.STATUT, p.DATE_DEBUT, p.DATE_FIN, "
            + "       p.TYPE, p.STATUT FROM PREVISION p "
            + "INNER JOIN MISSION m ON m.IDMISSION = p.IDMISSION "
            + "WHERE p.DATE_DEBUT IS NOT NULL AND p.DATE_DEBUT <> '' "
            + "  AND p.DATE_FIN IS NOT NULL AND p.DATE_FIN <> '' "
            + "ORDER BY p.DATE_DEBUT, p.IDPREVISION", conn);
        var liste = new List<LignePrevisionGantt>();
        using var lecteur = cmd.ExecuteReader();
        while (lecteur.Read())
        {
            DateTime? debut = OutilsDate.Analyser(lecteur.GetString(4));
            DateTime? fin = OutilsDate.Analyser(lecteur.GetString(5));
            // A non-empty date that OutilsDate.Analyser cannot turn into a value makes the row be
            // skipped instead of shown with a made-up date.
            if (debut is null || fin is null) continue;
            liste.Add(new LignePrevisionGantt(lecteur.GetInt64(0), lecteur.GetInt64(1),
                lecteur.IsDBNull(2) ? "" : lecteur.GetString(2),
                lecteur.IsDBNull(3) ? "" : lecteur.GetString(3),
                debut.Value, fin.Value,
                lecteur.IsDBNull(6) ? "" : lecteur.GetString(6),
                lecteur.IsDBNull(7) ? "" : lecteur.GetString(7)));
        }
        return liste;
    }

    /// <summary>Insere ou met a jour une prevision. Renvoie l'id de la ligne.</summary>
    public long Enregistrer(Prevision prevision)
    {
        using var conn = Database.OuvreConnexion();
        // An id of zero or below means the prevision has never been saved, so it takes the INSERT
        // branch.
        bool estNouvelle = prevision.IdPrevision <= 0;
        if (estNouvelle) prevision.CreationDh = DateTime.Now;
        else prevision.ModifDh = DateTime.Now;

        string sql = estNouvelle
            ? "INSERT INTO PREVISION (IDMISSION, DATE_DEBUT, DATE_FIN, TYPE, STATUT, COMMENTAIRE, CREATION_DH) "
              + "VALUES (@idMission, @debut, @fin, @type, @statut, @commentaire, @dh); SELECT last_insert_rowid();"
            : "UPDATE PREVISION SET IDMISSION = @idMission, DATE_DEBUT = @debut, DATE_FIN = @fin, "
              + "TYPE = @type, STATUT = @statut, COMMENTAIRE = @commentaire, MODIF_DH = @dh "
              + "WHERE IDPREVISION = @id";

        using var cmd = new SqliteCommand(sql, conn);
        cmd.Parameters.AddWithValue("@idMission", prevision.IdMission);
        // Only the day part is kept, as yyyy-MM-dd text; a missing date becomes DBNull so the
        // column is stored as NULL.
        cmd.Parameters.AddWithValue("@debut", prevision.DateDebut?.ToString("yyyy-MM-dd") ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@fin", prevision.DateFin?.ToString("yyyy-MM-dd") ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@type", prevision.Type);
        cmd.Parameters.AddWithValue("@statut", prevision.Statut);
        cmd.Parameters.AddWithValue("@commentaire", prevision.Commentaire);
        // @dh carries CreationDh on insert and ModifDh on update; ModifDh was set just above in
        // the update case, so it is not null here.
        cmd.Parameters.AddWithValue("@dh", estNouvelle ? (object)prevision.CreationDh : prevision.ModifDh!);

        if (estNouvelle)
        {
            // The trailing SELECT last_insert_rowid() returns the new 64-bit id, which is written
            // back into the object so a later save of it takes the UPDATE branch.
            prevision.IdPrevision = (long)cmd.ExecuteScalar()!;
        }
        else
        {
            // @id is added only here because the INSERT text has no @id placeholder; an id
            // matching no row updates nothing and is still returned.
            cmd.Parameters.AddWithValue("@id", prevision.IdPrevision);
            cmd.ExecuteNonQuery();
        }
        return prevision.IdPrevision;
    }

    public void Supprimer(long idPrevision)
    {
        using var conn = Database.OuvreConnexion();
        using var cmd = new SqliteCommand("DELETE FROM PREVISION WHERE IDPREVISION = @id", conn);
        cmd.Parameters.AddWithValue("@id", idPrevision);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// A NULL IDMISSION is read as 0, and text columns go through Texte so NULL becomes an empty
    /// string.
    /// </summary>
    private static Prevision LireLigne(SqliteDataReader lecteur) => new()
    {
        IdPrevision = lecteur.GetInt64(0),
        IdMission = lecteur.IsDBNull(1) ? 0 : lecteur.GetInt64(1),
        DateDebut = LireDate(lecteur, 2),
        DateFin = LireDate(lecteur, 3),
        Type = Texte(lecteur, 4), Statut = Texte(lecteur, 5), Commentaire = Texte(lecteur, 6),
        CreationDh = lecteur.GetDateTime(7),
        ModifDh = lecteur.IsDBNull(8) ? null : lecteur.GetDateTime(8),
    };

    private static string Texte(SqliteDataReader lecteur, int colonne) =>
        lecteur.IsDBNull(colonne) ? "" : lecteur.GetString(colonne);

    /// <summary>
    /// NULL or empty text gives null without calling OutilsDate.Analyser.
    /// </summary>
    private static DateTime? LireDate(SqliteDataReader lecteur, int colonne) =>
        Texte(lecteur, colonne).Length > 0 ? OutilsDate.Analyser(Texte(lecteur, colonne)) : null;
}

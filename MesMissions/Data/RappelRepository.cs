/*
 * Stores reminders in the RAPPEL table, each row optionally tied to another record by the
 * LIAISON_TYPE and LIAISON_ID pair. Lister reads rows, AReveiller keeps the unshown ones whose due
 * time, computed with their delay, has passed, MarquerAffiche sets the shown flag, and Repousser
 * reschedules a reminder and clears that flag. EnregistrerPourLiaison reuses the id of the first
 * row already tied to the same link before Enregistrer chooses between insert and update. Every
 * method opens and disposes of its own connection, and several of them return early, without
 * touching the database, on an id of zero or below.
 */
using Microsoft.Data.Sqlite;
using MesMissions.Core;

namespace MesMissions.Data;

/// <summary>
/// Rappel stocke dans la table RAPPEL.
/// </summary>
public sealed class Rappel
{
    /// <summary>
    /// Delay text read by ReglesMetier.CalculerEcheanceRappel; Repousser writes 'MIN:0' in the same
    /// form.
    /// </summary>
    public const string DelaiParDefaut = "MIN:30";

    public long IdRappel { get; set; }
    public string LiaisonType { get; set; } = "";
    public long LiaisonId { get; set; }
    public DateTime? RappelDh { get; set; }
    public string Message { get; set; } = "";
    public string Type { get; set; } = "R_NonBloq";
    public string Delai { get; set; } = DelaiParDefaut;
    /// <summary>
    /// Mirrors DEJA_AFFICHE on read only: Enregistrer always writes 0 whatever this property holds.
    /// </summary>
    public bool DejaAffiche { get; set; }
}

public class RappelRepository
{
    /// <summary>
    /// Column order here is the index order LireLigne reads, 0 = IDRAPPEL to 7 = DEJA_AFFICHE.
    /// </summary>
    private const string Colonnes =
        "IDRAPPEL, LIAISON_TYPE, LIAISON_ID, RAPPEL_DH, RAPPEL_MSG, RAPPEL_TYPE, RAPPEL_DELAI, DEJA_AFFICHE";

    public List<Rappel> Lister(bool nonAffichesSeulement = false)
    {
        // COALESCE makes a NULL flag count as not yet shown; the trailing space keeps the SQL
        // valid when the filter is joined to ORDER BY.
        string filtre = nonAffichesSeulement ? "WHERE COALESCE(DEJA_AFFICHE, 0) = 0 " : "";
        using var conn = Database.OuvreConnexion();
        using var cmd = new SqliteCommand(
            $"SELECT {Colonnes} FROM RAPPEL {filtre}ORDER BY RAPPEL_DH DESC, IDRAPPEL DESC", conn);
        using var lecteur = cmd.ExecuteReader();
        var liste = new List<Rappel>();
        while (lecteur.Read()) liste.Add(LireLigne(lecteur));
        return liste;
    }

    /// <summary>Rappels non affiches dont l'echeance (avec delai) est depassee.</summary>
    public List<Rappel> AReveiller(DateTime maintenant)
        => Lister(nonAffichesSeulement: true)
            .Where(r => r.RappelDh is not null
                        && ReglesMetier.CalculerEcheanceRappel(r.RappelDh.Value, r.Delai, true) <= maintenant)
            .ToList();

    public void MarquerAffiche(long idRappel)
    {
        // A non-positive id is ignored silently, as in the other id-based methods below.
        if (idRappel <= 0) return;
        using var conn = Database.OuvreConnexion();
        using var cmd = new SqliteCommand(
            "UPDATE RAPPEL SET DEJA_AFFICHE = 1, MODIF_DH = @dh WHERE IDRAPPEL = @id", conn);
        cmd.Parameters.AddWithValue("@dh", DateTime.Now);
        cmd.Parameters.AddWithValue("@id", idRappel);
        cmd.ExecuteNonQuery();
    }

    /// <summary>Repousse un rappel maintenant et le reaffiche.</summary>
    public void Repousser(long idRappel, string delai, string type)
    {
        if (idRappel <= 0) return;
        // The new due time already includes the chosen delay, which is why RAPPEL_DELAI is reset
        // to 'MIN:0' below: AReveiller then does not add that delay a second time.
        var echeance = ReglesMetier.CalculerEcheanceRappel(DateTime.Now, delai, false);
        using var conn = Database.OuvreConnexion();
        using var cmd = new SqliteCommand(
            "UPDATE RAPPEL SET RAPPEL_DH = @dh, RAPPEL_DELAI = 'MIN:0', RAPPEL_TYPE = @type, "
            + "DEJA_AFFICHE = 0, MODIF_DH = @modif WHERE IDRAPPEL = @id", conn);
        // Written as yyyy-MM-dd HH:mm:ss text, the same form Enregistrer uses, so sorting
        // RAPPEL_DH as text follows time order and LireDateHeure can read it back.
        cmd.Parameters.AddWithValue("@dh", echeance.ToString("yyyy-MM-dd HH:mm:ss"));
        cmd.Parameters.AddWithValue("@type", type);
        cmd.Parameters.AddWithValue("@modif", DateTime.Now);
        cmd.Parameters.AddWithValue("@id", idRappel);
        cmd.ExecuteNonQuery();
    }

    public Rappel? TrouveParId(long idRappel)
    {
        if (idRappel <= 0) return null;
        using var conn = Database.OuvreConnexion();
        using var cmd = new SqliteCommand($"SELECT {Colonnes} FROM RAPPEL WHERE IDRAPPEL = @id", conn);
        cmd.Parameters.AddWithValue("@id", idRappel);
        using var lecteur = cmd.ExecuteReader();
        return lecteur.Read() ? LireLigne(lecteur) : null;
    }

    public void Supprimer(long idRappel)
    {
        if (idRappel <= 0) return;
        using var conn = Database.OuvreConnexion();
        using var cmd = new SqliteCommand("DELETE FROM RAPPEL WHERE IDRAPPEL = @id", conn);
        cmd.Parameters.AddWithValue("@id", idRappel);
        cmd.ExecuteNonQuery();
    }

    public Rappel? TrouverParLiaison(string liaisonType, long liaisonId)
    {
        // An empty type or non-positive id returns null without running a query.
        if (liaisonType.Length == 0 || liaisonId <= 0) return null;
        using var conn = Database.OuvreConnexion();
        using var cmd = new SqliteCommand(
            $"SELECT {Colonnes} FROM RAPPEL WHERE LIAISON_TYPE = @type AND LIAISON_ID = @id "
            + "ORDER BY IDRAPPEL LIMIT 1", conn);
        cmd.Parameters.AddWithValue("@type", liaisonType);
        cmd.Parameters.AddWithValue("@id", liaisonId);
        using var lecteur = cmd.ExecuteReader();
        return lecteur.Read() ? LireLigne(lecteur) : null;
    }

    public long EnregistrerPourLiaison(Rappel rappel)
    {
        // Returns 0 to signal that nothing was saved because the link is incomplete.
        if (rappel.LiaisonType.Length == 0 || rappel.LiaisonId <= 0) return 0;
        var existant = TrouverParLiaison(rappel.LiaisonType, rappel.LiaisonId);
        // Taking the existing id makes Enregistrer update that row instead of inserting a
        // duplicate, while 0 forces an insert even if the caller set an id; for example, if the
        // link already has row 12 and the caller passed 40, row 12 is updated and 12 is returned.
        rappel.IdRappel = existant?.IdRappel ?? 0;
        return Enregistrer(rappel);
    }

    /// <summary>Insere ou met a jour un rappel. Renvoie l'id de la ligne.</summary>
    public long Enregistrer(Rappel rappel)
    {
        using var conn = Database.OuvreConnexion();
        bool estNouveau = rappel.IdRappel <= 0;
        string sql = estNouveau
            ? "INSERT INTO RAPPEL (LIAISON_TYPE, LIAISON_ID, RAPPEL_DH, RAPPEL_MSG, RAPPEL_TYPE, RAPPEL_DELAI, "
              + "DEJA_AFFICHE, CREATION_DH) VALUES (@type, @liaison, @dh, @message, @rappelType, @delai, 0, @creation); "
              + "SELECT last_insert_rowid();"
            : "UPDATE RAPPEL SET LIAISON_TYPE = @type, LIAISON_ID = @liaison, RAPPEL_DH = @dh, RAPPEL_MSG = @message, "
              + "RAPPEL_TYPE = @rappelType, RAPPEL_DELAI = @delai, DEJA_AFFICHE = 0, MODIF_DH = @creation "
              + "WHERE IDRAPPEL = @id";
        using var cmd = new SqliteCommand(sql, conn);
        cmd.Parameters.AddWithValue("@type", rappel.LiaisonType);
        cmd.Parameters.AddWithValue("@liaison", rappel.LiaisonId);
        cmd.Parameters.AddWithValue("@dh", rappel.RappelDh?.ToString("yyyy-MM-dd HH:mm:ss") ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@message", rappel.Message);
        cmd.Parameters.AddWithValue("@rappelType", rappel.Type);
        cmd.Parameters.AddWithValue("@delai", rappel.Delai);
        // One timestamp serves as CREATION_DH on insert or MODIF_DH on update, depending on the
        // branch.
        cmd.Parameters.AddWithValue("@creation", DateTime.Now);
        if (estNouveau)
        {
            // The new id comes from last_insert_rowid() and is written back into the object.
            rappel.IdRappel = (long)cmd.ExecuteScalar()!;
        }
        else
        {
            // @id exists only in the UPDATE text, so it is added only on this branch.
            cmd.Parameters.AddWithValue("@id", rappel.IdRappel);
            cmd.ExecuteNonQuery();
        }
        return rappel.IdRappel;
    }

    public void SupprimerParLiaison(string liaisonType, long liaisonId)
    {
        // Unlike TrouverParLiaison, which returns one row, this removes every reminder tied to the
        // link.
        if (liaisonType.Length == 0 || liaisonId <= 0) return;
        using var conn = Database.OuvreConnexion();
        using var cmd = new SqliteCommand(
            "DELETE FROM RAPPEL WHERE LIAISON_TYPE = @type AND LIAISON_ID = @id", conn);
        cmd.Parameters.AddWithValue("@type", liaisonType);
        cmd.Parameters.AddWithValue("@id", liaisonId);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// A NULL or empty RAPPEL_TYPE or RAPPEL_DELAI yields an empty string, not the class defaults,
    /// because these assignments replace the property initializers.
    /// </summary>
    private static Rappel LireLigne(SqliteDataReader lecteur) => new()
    {
        IdRappel = lecteur.GetInt64(0),
        LiaisonType = Texte(lecteur, 1),
        LiaisonId = lecteur.IsDBNull(2) ? 0 : lecteur.GetInt64(2),
        RappelDh = LireDateHeure(lecteur, 3),
        Message = Texte(lecteur, 4),
        Type = Texte(lecteur, 5),
        Delai = Texte(lecteur, 6),
        DejaAffiche = !lecteur.IsDBNull(7) && lecteur.GetInt64(7) != 0,
    };

    private static string Texte(SqliteDataReader lecteur, int colonne) =>
        lecteur.IsDBNull(colonne) ? "" : lecteur.GetString(colonne);

    /// <summary>
    /// NULL or empty text gives null without calling OutilsDate.Analyser, and such reminders are
    /// never returned by AReveiller.
    /// </summary>
    private static DateTime? LireDateHeure(SqliteDataReader lecteur, int colonne) =>
        Texte(lecteur, colonne).Length > 0 ? OutilsDate.Analyser(Texte(lecteur, colonne)) : null;
}

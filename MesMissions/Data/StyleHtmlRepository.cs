/*
 * Reads and writes the rows of STYLE_HTML, opening a new SQLite connection for each call. Every
 * SELECT uses the shared column list, so LireLigne can read by position. Writes go through
 * AjouterParametres, which also stamps the current local time. Enregistrer picks update or insert
 * from the id, and new rows take the next ORDRE so they land at the end; MettreAJourOrdre then
 * moves a single row.
 */
using System;
using System.Collections.Generic;
using Microsoft.Data.Sqlite;
using MesMissions.Models;

namespace MesMissions.Data;

/// <summary>
/// Acces a la table STYLE_HTML (styles proposes dans le ruban du champ HTML).
/// </summary>
public class StyleHtmlRepository
{
    /// <summary>
    /// The order here must match the indexes LireLigne reads (0 = IDSTYLE_HTML … 12 = MODIF_DH);
    /// adding a column means changing both.
    /// </summary>
    private const string Colonnes = "IDSTYLE_HTML, LIBELLE, POLICE, TAILLE, GRAS, ITALIQUE, SOULIGNE, "
        + "COULEUR, COULEUR_FOND, INTERLIGNE, ORDRE, CREATION_DH, MODIF_DH";

    /// <summary>Tous les styles, dans l'ordre du ruban.</summary>
    public List<StyleHtml> ListerTout()
    {
        var liste = new List<StyleHtml>();
        using var conn = Database.OuvreConnexion();
        using var cmd = new SqliteCommand(
            "SELECT " + Colonnes + " FROM STYLE_HTML ORDER BY ORDRE, IDSTYLE_HTML", conn);
        using var lecteur = cmd.ExecuteReader();
        while (lecteur.Read())
            liste.Add(LireLigne(lecteur));
        return liste;
    }

    public StyleHtml? TrouveParId(long idStyle)
    {
        using var conn = Database.OuvreConnexion();
        using var cmd = new SqliteCommand(
            "SELECT " + Colonnes + " FROM STYLE_HTML WHERE IDSTYLE_HTML = @id", conn);
        cmd.Parameters.AddWithValue("@id", idStyle);
        using var lecteur = cmd.ExecuteReader();
        // Returns null when no row has this id.
        return lecteur.Read() ? LireLigne(lecteur) : null;
    }

    /// <summary>Enregistre un style (UPDATE si l'id > 0, sinon INSERT en fin de ruban). Renvoie l'id.</summary>
    public long Enregistrer(StyleHtml style)
    {
        using var conn = Database.OuvreConnexion();

        // Any id ≤ 0, such as 0 for a new style, takes the insert path.
        if (style.IdStyleHtml > 0)
        {
            // ORDRE and CREATION_DH are left untouched on update; @dh fills MODIF_DH.
            const string sqlUpdate = @"UPDATE STYLE_HTML
SET LIBELLE = @libelle, POLICE = @police, TAILLE = @taille, GRAS = @gras, ITALIQUE = @italique,
    SOULIGNE = @souligne, COULEUR = @couleur, COULEUR_FOND = @fond, INTERLIGNE = @interligne, MODIF_DH = @dh
WHERE IDSTYLE_HTML = @id";
            using var cmdUpdate = new SqliteCommand(sqlUpdate, conn);
            AjouterParametres(cmdUpdate, style);
            cmdUpdate.Parameters.AddWithValue("@id", style.IdStyleHtml);
            // The count of affected rows is not checked: an id with no row updates nothing and is
            // still returned.
            cmdUpdate.ExecuteNonQuery();
            return style.IdStyleHtml;
        }

        // ORDRE is computed inside the statement as MAX + 1, or 1 on an empty table, so existing
        // orders 1, 2, 5 give 6; MODIF_DH stays unset. The trailing SELECT returns the new rowid
        // from the same connection.
        const string sqlInsert = @"INSERT INTO STYLE_HTML
(LIBELLE, POLICE, TAILLE, GRAS, ITALIQUE, SOULIGNE, COULEUR, COULEUR_FOND, INTERLIGNE, ORDRE, CREATION_DH)
VALUES (@libelle, @police, @taille, @gras, @italique, @souligne, @couleur, @fond, @interligne,
        (SELECT COALESCE(MAX(ORDRE), 0) + 1 FROM STYLE_HTML), @dh);
SELECT last_insert_rowid();";
        using var cmdInsert = new SqliteCommand(sqlInsert, conn);
        AjouterParametres(cmdInsert, style);
        // The new id is written back into the style passed in, so a second Enregistrer on the same
        // object updates it instead of inserting again.
        style.IdStyleHtml = (long)cmdInsert.ExecuteScalar()!;
        return style.IdStyleHtml;
    }

    public void MettreAJourOrdre(long idStyleHtml, int ordre)
    {
        using var conn = Database.OuvreConnexion();
        using var cmd = new SqliteCommand(
            "UPDATE STYLE_HTML SET ORDRE = @ordre, MODIF_DH = @dh WHERE IDSTYLE_HTML = @id", conn);
        cmd.Parameters.AddWithValue("@ordre", ordre);
        // Each call moves one row and also stamps MODIF_DH.
        cmd.Parameters.AddWithValue("@dh", DateTime.Now);
        cmd.Parameters.AddWithValue("@id", idStyleHtml);
        cmd.ExecuteNonQuery();
    }

    public void Supprimer(long idStyleHtml)
    {
        using var conn = Database.OuvreConnexion();
        using var cmd = new SqliteCommand("DELETE FROM STYLE_HTML WHERE IDSTYLE_HTML = @id", conn);
        cmd.Parameters.AddWithValue("@id", idStyleHtml);
        cmd.ExecuteNonQuery();
    }

    private static void AjouterParametres(SqliteCommand cmd, StyleHtml style)
    {
        cmd.Parameters.AddWithValue("@libelle", style.Libelle);
        cmd.Parameters.AddWithValue("@police", style.Police);
        cmd.Parameters.AddWithValue("@taille", style.Taille);
        // Booleans are stored as 0 or 1; LireLigne reads any non-zero value as true and NULL as
        // false.
        cmd.Parameters.AddWithValue("@gras", style.Gras ? 1 : 0);
        cmd.Parameters.AddWithValue("@italique", style.Italique ? 1 : 0);
        cmd.Parameters.AddWithValue("@souligne", style.Souligne ? 1 : 0);
        cmd.Parameters.AddWithValue("@couleur", style.Couleur);
        cmd.Parameters.AddWithValue("@fond", style.CouleurFond);
        cmd.Parameters.AddWithValue("@interligne", style.Interligne);
        // The same @dh value fills MODIF_DH on update and CREATION_DH on insert.
        cmd.Parameters.AddWithValue("@dh", DateTime.Now);
    }

    /// <summary>
    /// Nullable columns fall back to "", 0, false or null. The id and CREATION_DH are read without
    /// a null check and must be set in every row.
    /// </summary>
    private static StyleHtml LireLigne(SqliteDataReader lecteur) => new()
    {
        IdStyleHtml = lecteur.GetInt64(0),
        Libelle = lecteur.IsDBNull(1) ? "" : lecteur.GetString(1),
        Police = lecteur.IsDBNull(2) ? "" : lecteur.GetString(2),
        Taille = lecteur.IsDBNull(3) ? 0 : lecteur.GetInt32(3),
        Gras = !lecteur.IsDBNull(4) && lecteur.GetInt64(4) != 0,
        Italique = !lecteur.IsDBNull(5) && lecteur.GetInt64(5) != 0,
        Souligne = !lecteur.IsDBNull(6) && lecteur.GetInt64(6) != 0,
        Couleur = lecteur.IsDBNull(7) ? "" : lecteur.GetString(7),
        CouleurFond = lecteur.IsDBNull(8) ? "" : lecteur.GetString(8),
        Interligne = lecteur.IsDBNull(9) ? 0m : lecteur.GetDecimal(9),
        Ordre = lecteur.IsDBNull(10) ? 0 : lecteur.GetInt32(10),
        CreationDh = lecteur.GetDateTime(11),
        ModifDh = lecteur.IsDBNull(12) ? null : lecteur.GetDateTime(12)
    };
}

using System;
using System.Collections.Generic;
using Microsoft.Data.Sqlite;
using MesMissions.Models;

namespace MesMissions.Data;

/// <summary>
/// Acces a la table TODO_CATEGORIE (categories de cartes transverses a la GTD).
/// Suppression d'une categorie : ses cartes repassent a « Sans categorie ».
/// </summary>
public class TodoCategorieRepository
{
    /// <summary>
    /// LireLigne reads these columns by index 0 to 5, so changing their order here changes what
    /// each property receives.
    /// </summary>
    private const string Colonnes = "IDTODO_CATEGORIE, LIBELLE, COULEUR, ORDRE, CREATION_DH, MODIF_DH";

    public List<CategorieTodo> ListerTout()
    {
        var liste = new List<CategorieTodo>();
        using var conn = Database.OuvreConnexion();
        // The id tie-break keeps the order stable when several categories share the same ORDRE.
        using var cmd = new SqliteCommand(
            "SELECT " + Colonnes + " FROM TODO_CATEGORIE ORDER BY ORDRE, IDTODO_CATEGORIE", conn);
        using var lecteur = cmd.ExecuteReader();
        while (lecteur.Read())
            liste.Add(LireLigne(lecteur));
        return liste;
    }

    public CategorieTodo? TrouveParId(long idCategorie)
    {
        using var conn = Database.OuvreConnexion();
        using var cmd = new SqliteCommand(
            "SELECT " + Colonnes + " FROM TODO_CATEGORIE WHERE IDTODO_CATEGORIE = @id", conn);
        cmd.Parameters.AddWithValue("@id", idCategorie);
        using var lecteur = cmd.ExecuteReader();
        // Returns null when no row has this id.
        return lecteur.Read() ? LireLigne(lecteur) : null;
    }

    /// <summary>Enregistre une categorie (UPDATE si l'id > 0, sinon INSERT). Renvoie l'id.</summary>
    public long Enregistrer(CategorieTodo categorie)
    {
        using var conn = Database.OuvreConnexion();

        if (categorie.IdTodoCategorie > 0)
        {
            const string sqlUpdate = @"UPDATE TODO_CATEGORIE
SET LIBELLE = @libelle, COULEUR = @couleur, ORDRE = @ordre, MODIF_DH = @dh
WHERE IDTODO_CATEGORIE = @id";
            using var cmdUpdate = new SqliteCommand(sqlUpdate, conn);
            cmdUpdate.Parameters.AddWithValue("@libelle", categorie.Libelle);
            cmdUpdate.Parameters.AddWithValue("@couleur", categorie.Couleur);
            cmdUpdate.Parameters.AddWithValue("@ordre", categorie.Ordre);
            // CREATION_DH is left untouched; only MODIF_DH is stamped.
            cmdUpdate.Parameters.AddWithValue("@dh", DateTime.Now);
            cmdUpdate.Parameters.AddWithValue("@id", categorie.IdTodoCategorie);
            cmdUpdate.ExecuteNonQuery();
            // If no row has this id, the UPDATE changes nothing and the id is still returned as
            // is.
            return categorie.IdTodoCategorie;
        }

        // An order of 0 or less means "append at the end": with a current maximum of 3, the new
        // category gets 4.
        if (categorie.Ordre <= 0)
            categorie.Ordre = OrdreMax() + 1;

        // The INSERT and last_insert_rowid run as one batch on the same connection, so the scalar
        // is the new row's id; MODIF_DH stays null until the first update.
        const string sqlInsert = @"INSERT INTO TODO_CATEGORIE (LIBELLE, COULEUR, ORDRE, CREATION_DH)
VALUES (@libelle, @couleur, @ordre, @dh);
SELECT last_insert_rowid();";
        using var cmdInsert = new SqliteCommand(sqlInsert, conn);
        cmdInsert.Parameters.AddWithValue("@libelle", categorie.Libelle);
        cmdInsert.Parameters.AddWithValue("@couleur", categorie.Couleur);
        cmdInsert.Parameters.AddWithValue("@ordre", categorie.Ordre);
        cmdInsert.Parameters.AddWithValue("@dh", DateTime.Now);
        categorie.IdTodoCategorie = (long)cmdInsert.ExecuteScalar()!;
        return categorie.IdTodoCategorie;
    }

    public int OrdreMax()
    {
        using var conn = Database.OuvreConnexion();
        // COALESCE turns the empty-table NULL into 0, so the first category created gets order 1.
        using var cmd = new SqliteCommand("SELECT COALESCE(MAX(ORDRE), 0) FROM TODO_CATEGORIE", conn);
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    /// <summary>
    /// Only this row moves; other categories are not renumbered, so two rows can end up with the
    /// same ORDRE and ListerTout then falls back to id order.
    /// </summary>
    public void MettreAJourOrdre(long idCategorie, int ordre)
    {
        using var conn = Database.OuvreConnexion();
        using var cmd = new SqliteCommand(
            "UPDATE TODO_CATEGORIE SET ORDRE = @ordre, MODIF_DH = @dh WHERE IDTODO_CATEGORIE = @id", conn);
        cmd.Parameters.AddWithValue("@ordre", ordre);
        cmd.Parameters.AddWithValue("@dh", DateTime.Now);
        cmd.Parameters.AddWithValue("@id", idCategorie);
        cmd.ExecuteNonQuery();
    }

    /// <summary>Supprime la categorie ; ses cartes passent a « Sans categorie » (id 0).</summary>
    public void Supprimer(long idCategorie)
    {
        using var conn = Database.OuvreConnexion();
        // If anything throws before Commit, disposing the uncommitted transaction rolls back both
        // statements, so cards are never detached from a category that still exists.
        using var transaction = conn.BeginTransaction();
        // Cards are moved to id 0, the « Sans categorie » value, before the category row is
        // removed.
        using (var cmdDetache = new SqliteCommand(
            "UPDATE TODO_LIST SET IDTODO_CATEGORIE = 0, MODIF_DH = @dh WHERE IDTODO_CATEGORIE = @id", conn, transaction))
        {
            cmdDetache.Parameters.AddWithValue("@dh", DateTime.Now);
            cmdDetache.Parameters.AddWithValue("@id", idCategorie);
            cmdDetache.ExecuteNonQuery();
        }
        using (var cmdSuppression = new SqliteCommand(
            "DELETE FROM TODO_CATEGORIE WHERE IDTODO_CATEGORIE = @id", conn, transaction))
        {
            cmdSuppression.Parameters.AddWithValue("@id", idCategorie);
            cmdSuppression.ExecuteNonQuery();
        }
        transaction.Commit();
    }

    /// <summary>Nombre de cartes (archivees incluses) rangees dans cette categorie.</summary>
    public int CompterCartes(long idCategorie)
    {
        using var conn = Database.OuvreConnexion();
        using var cmd = new SqliteCommand(
            "SELECT COUNT(*) FROM TODO_LIST WHERE IDTODO_CATEGORIE = @id", conn);
        cmd.Parameters.AddWithValue("@id", idCategorie);
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    /// <summary>Verifie l'unicite du libelle, en ignorant la categorie idAExclure.</summary>
    public bool LibelleExiste(string libelle, long idAExclure = 0)
    {
        using var conn = Database.OuvreConnexion();
        using var cmd = new SqliteCommand(
            "SELECT COUNT(*) FROM TODO_CATEGORIE WHERE LIBELLE = @libelle COLLATE NOCASE AND IDTODO_CATEGORIE <> @id", conn);
        cmd.Parameters.AddWithValue("@libelle", libelle);
        cmd.Parameters.AddWithValue("@id", idAExclure);
        return Convert.ToInt32(cmd.ExecuteScalar()) > 0;
    }

    /// <summary>
    /// A null or empty COULEUR falls back to "#5B6B7C", and a null LIBELLE or ORDRE to "" and 0,
    /// but CREATION_DH is read without a null check.
    /// </summary>
    private static CategorieTodo LireLigne(SqliteDataReader lecteur) => new()
    {
        IdTodoCategorie = lecteur.GetInt64(0),
        Libelle = lecteur.IsDBNull(1) ? "" : lecteur.GetString(1),
        Couleur = lecteur.IsDBNull(2) || lecteur.GetString(2).Length == 0 ? "#5B6B7C" : lecteur.GetString(2),
        Ordre = lecteur.IsDBNull(3) ? 0 : lecteur.GetInt32(3),
        CreationDh = lecteur.GetDateTime(4),
        ModifDh = lecteur.IsDBNull(5) ? null : lecteur.GetDateTime(5)
    };
}

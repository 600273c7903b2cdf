/*
 * Reads and writes document categories in SQLite, and each public method opens its own connection
 * through Database.OuvreConnexion and closes it on return. LireLigne turns each row into a
 * DocCategorie and relies on the column order in Colonnes. Enregistrer handles both insert and
 * update, and uses OrdreMax to put a new category last when no position is given. Supprimer also
 * changes the DOCUMENT table: it moves the category's documents to 0 and then deletes the
 * category, both in one transaction.
 */
using Microsoft.Data.Sqlite;
using MesMissions.Models;

namespace MesMissions.Data;

// Opérations CRUD sur les catégories de documents (DOC_CATEGORIE).
public class DocCategorieRepository
{
	/// <summary>
	/// The column order here fixes the indexes read by LireLigne, so a change to this list must be
	/// matched there.
	/// </summary>
	private const string Colonnes =
		"IDDOC_CATEGORIE, LIBELLE, ORDRE, CREATION_DH, MODIF_DH";

	public List<DocCategorie> ListerTout()
	{
		// Categories come back sorted by ORDRE and then by LIBELLE, so categories with the same
		// position appear alphabetically.
		List<DocCategorie> liste = [];
		using SqliteConnection connexion = Database.OuvreConnexion();
		using SqliteCommand commande = new(
			$"SELECT {Colonnes} FROM DOC_CATEGORIE ORDER BY ORDRE, LIBELLE", connexion);
		using SqliteDataReader lecteur = commande.ExecuteReader();
		while (lecteur.Read())
		{
			liste.Add(LireLigne(lecteur));
		}

		return liste;
	}

	public DocCategorie? TrouveParId(long idCategorie)
	{
		using SqliteConnection connexion = Database.OuvreConnexion();
		using SqliteCommand commande = new(
			$"SELECT {Colonnes} FROM DOC_CATEGORIE WHERE IDDOC_CATEGORIE = @id", connexion);
		commande.Parameters.AddWithValue("@id", idCategorie);
		using SqliteDataReader lecteur = commande.ExecuteReader();
		return lecteur.Read() ? LireLigne(lecteur) : null;
	}

	public long Enregistrer(DocCategorie categorie)
	{
		using SqliteConnection connexion = Database.OuvreConnexion();

		// An id above 0 means the category is already stored and gets an update. The update does
		// not check how many rows it changed, so an unknown id does nothing and is still returned.
		if (categorie.IdDocCategorie > 0)
		{
			using SqliteCommand miseAJour = new("""
				UPDATE DOC_CATEGORIE
				SET LIBELLE = @libelle, ORDRE = @ordre, MODIF_DH = @dh
				WHERE IDDOC_CATEGORIE = @id
				""", connexion);
			miseAJour.Parameters.AddWithValue("@libelle", categorie.Libelle);
			miseAJour.Parameters.AddWithValue("@ordre", categorie.Ordre);
			miseAJour.Parameters.AddWithValue("@dh", DateTime.Now);
			miseAJour.Parameters.AddWithValue("@id", categorie.IdDocCategorie);
			miseAJour.ExecuteNonQuery();
			return categorie.IdDocCategorie;
		}

		// A position of 0 or less places the new category last. For example, with a highest ORDRE
		// of 3 it gets 4, and the object is given that value too.
		if (categorie.Ordre <= 0)
		{
			categorie.Ordre = OrdreMax() + 1;
		}

		using SqliteCommand creation = new("""
			INSERT INTO DOC_CATEGORIE (LIBELLE, ORDRE, CREATION_DH)
			VALUES (@libelle, @ordre, @dh);
			SELECT last_insert_rowid();
			""", connexion);
		creation.Parameters.AddWithValue("@libelle", categorie.Libelle);
		creation.Parameters.AddWithValue("@ordre", categorie.Ordre);
		creation.Parameters.AddWithValue("@dh", DateTime.Now);
		// Microsoft.Data.Sqlite returns SQLite integers as Int64, hence the cast. The INSERT
		// returns no rows, so the scalar comes from the SELECT that follows it in the same batch.
		categorie.IdDocCategorie = (long)creation.ExecuteScalar()!;
		return categorie.IdDocCategorie;
	}

	public int OrdreMax()
	{
		using SqliteConnection connexion = Database.OuvreConnexion();
		using SqliteCommand commande = new(
			"SELECT COALESCE(MAX(ORDRE), 0) FROM DOC_CATEGORIE", connexion);
		return Convert.ToInt32(commande.ExecuteScalar());
	}

	public void MettreAJourOrdre(long idCategorie, int ordre)
	{
		using SqliteConnection connexion = Database.OuvreConnexion();
		using SqliteCommand commande = new("""
			UPDATE DOC_CATEGORIE SET ORDRE = @ordre, MODIF_DH = @dh
			WHERE IDDOC_CATEGORIE = @id
			""", connexion);
		commande.Parameters.AddWithValue("@ordre", ordre);
		commande.Parameters.AddWithValue("@dh", DateTime.Now);
		commande.Parameters.AddWithValue("@id", idCategorie);
		commande.ExecuteNonQuery();
	}

	// Supprime la catégorie et détache les documents (ils deviennent "hors catégorie").
	public void Supprimer(long idCategorie)
	{
		using SqliteConnection connexion = Database.OuvreConnexion();
		using SqliteTransaction transaction = connexion.BeginTransaction();

		// Documents are detached before the delete, and in the same transaction. If a step throws
		// before Commit, disposing the transaction rolls both changes back.
		using (SqliteCommand detache = new(
			"UPDATE DOCUMENT SET IDDOC_CATEGORIE = 0, MODIF_DH = @dh WHERE IDDOC_CATEGORIE = @id",
			connexion, transaction))
		{
			detache.Parameters.AddWithValue("@dh", DateTime.Now);
			detache.Parameters.AddWithValue("@id", idCategorie);
			detache.ExecuteNonQuery();
		}

		using (SqliteCommand suppression = new(
			"DELETE FROM DOC_CATEGORIE WHERE IDDOC_CATEGORIE = @id",
			connexion, transaction))
		{
			suppression.Parameters.AddWithValue("@id", idCategorie);
			suppression.ExecuteNonQuery();
		}

		transaction.Commit();
	}

	// Nombre de documents rattachés à une catégorie donnée.
	public int CompterDocuments(long idCategorie)
	{
		using SqliteConnection connexion = Database.OuvreConnexion();
		using SqliteCommand commande = new(
			"SELECT COUNT(*) FROM DOCUMENT WHERE IDDOC_CATEGORIE = @id", connexion);
		commande.Parameters.AddWithValue("@id", idCategorie);
		return Convert.ToInt32(commande.ExecuteScalar());
	}

	/// <summary>
	/// With the default of 0, no category is excluded. Passing the edited category's own id lets it
	/// keep its current label. NOCASE makes "Factures" match "factures", but SQLite folds only
	/// ASCII letters.
	/// </summary>
	public bool LibelleExiste(string libelle, long idAExclure = 0)
	{
		using SqliteConnection connexion = Database.OuvreConnexion();
		using SqliteCommand commande = new("""
			SELECT COUNT(*) FROM DOC_CATEGORIE
			WHERE LIBELLE = @libelle COLLATE NOCASE AND IDDOC_CATEGORIE <> @id
			""", connexion);
		commande.Parameters.AddWithValue("@libelle", libelle);
		commande.Parameters.AddWithValue("@id", idAExclure);
		return Convert.ToInt32(commande.ExecuteScalar()) > 0;
	}

	/// <summary>
	/// A NULL label or position becomes "" or 0. CREATION_DH is read without a NULL check. MODIF_DH
	/// stays null for rows that have never been updated, because inserts leave it empty.
	/// </summary>
	private static DocCategorie LireLigne(SqliteDataReader lecteur)
	{
		return new DocCategorie
		{
			IdDocCategorie = lecteur.GetInt64(0),
			Libelle = lecteur.IsDBNull(1) ? "" : lecteur.GetString(1),
			Ordre = lecteur.IsDBNull(2) ? 0 : lecteur.GetInt32(2),
			CreationDh = lecteur.GetDateTime(3),
			ModifDh = lecteur.IsDBNull(4) ? null : lecteur.GetDateTime(4)
		};
	}
}

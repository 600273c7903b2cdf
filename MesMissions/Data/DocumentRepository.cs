/*
 * Reads and writes documents in SQLite, and each public method opens its own connection through
 * Database.OuvreConnexion. Enregistrer sends new documents to Creer and existing ones to Modifier.
 * Both use AjouteParametresCommuns for the shared columns and set the matching timestamp on the
 * object. LireLigne maps rows back in the order given by Colonnes. AssurerDocumentGeneral uses
 * Compter to add a default document when the table is empty.
 */
using Microsoft.Data.Sqlite;
using MesMissions.Models;

namespace MesMissions.Data;

// Opérations CRUD sur les documents (DOCUMENT).
public class DocumentRepository
{
	/// <summary>
	/// The column order here fixes the indexes read by LireLigne, so a change to this list must be
	/// matched there.
	/// </summary>
	private const string Colonnes =
		"IDDOCUMENT, TITRE, ORDRE, VALEUR, IDDOC_CATEGORIE, RUBAN_COMPLET, " +
		"FENETRE_LIBRE, CREATION_DH, MODIF_DH";

	public List<Document> ListerTout()
	{
		List<Document> liste = [];
		using SqliteConnection connexion = Database.OuvreConnexion();
		using SqliteCommand commande = new(
			$"SELECT {Colonnes} FROM DOCUMENT ORDER BY IDDOC_CATEGORIE, ORDRE", connexion);
		using SqliteDataReader lecteur = commande.ExecuteReader();
		while (lecteur.Read())
		{
			liste.Add(LireLigne(lecteur));
		}

		return liste;
	}

	public Document? TrouveParId(long idDocument)
	{
		using SqliteConnection connexion = Database.OuvreConnexion();
		using SqliteCommand commande = new(
			$"SELECT {Colonnes} FROM DOCUMENT WHERE IDDOCUMENT = @id", connexion);
		commande.Parameters.AddWithValue("@id", idDocument);
		using SqliteDataReader lecteur = commande.ExecuteReader();
		return lecteur.Read() ? LireLigne(lecteur) : null;
	}

	public long Enregistrer(Document doc)
	{
		// An id of 0 or less means a new row. Any other value is treated as an existing document
		// to update.
		if (doc.IdDocument <= 0)
		{
			return Creer(doc);
		}

		return Modifier(doc);
	}

	private long Creer(Document doc)
	{
		// The creation time is written to the object before the insert, so after the call the
		// caller's Document matches the stored row.
		doc.CreationDh = DateTime.Now;
		using SqliteConnection connexion = Database.OuvreConnexion();
		using SqliteCommand commande = new("""
			INSERT INTO DOCUMENT (TITRE, ORDRE, VALEUR, IDDOC_CATEGORIE, RUBAN_COMPLET, FENETRE_LIBRE, CREATION_DH)
			VALUES (@titre, @ordre, @valeur, @idCat, @ruban, @libre, @creationDh)
			""", connexion);
		AjouteParametresCommuns(commande, doc);
		commande.Parameters.AddWithValue("@creationDh", doc.CreationDh);
		commande.ExecuteNonQuery();

		using SqliteCommand dernier = new("SELECT last_insert_rowid()", connexion);
		// last_insert_rowid is tracked per connection, so this query has to run on the connection
		// that did the insert. It returns an Int64, which explains the cast.
		doc.IdDocument = (long)dernier.ExecuteScalar()!;
		return doc.IdDocument;
	}

	private long Modifier(Document doc)
	{
		// Only MODIF_DH is set on update. CREATION_DH is not in the SET list, so it keeps the
		// value from when the row was created.
		doc.ModifDh = DateTime.Now;
		using SqliteConnection connexion = Database.OuvreConnexion();
		using SqliteCommand commande = new("""
			UPDATE DOCUMENT
			SET TITRE = @titre, ORDRE = @ordre, VALEUR = @valeur,
			    IDDOC_CATEGORIE = @idCat, RUBAN_COMPLET = @ruban,
			    FENETRE_LIBRE = @libre, MODIF_DH = @modifDh
			WHERE IDDOCUMENT = @id
			""", connexion);
		AjouteParametresCommuns(commande, doc);
		commande.Parameters.AddWithValue("@modifDh", doc.ModifDh);
		commande.Parameters.AddWithValue("@id", doc.IdDocument);
		commande.ExecuteNonQuery();
		return doc.IdDocument;
	}

	/// <summary>
	/// Deleting an unknown id changes nothing and raises no error.
	/// </summary>
	public void Supprimer(long idDocument)
	{
		using SqliteConnection connexion = Database.OuvreConnexion();
		using SqliteCommand commande = new(
			"DELETE FROM DOCUMENT WHERE IDDOCUMENT = @id", connexion);
		commande.Parameters.AddWithValue("@id", idDocument);
		commande.ExecuteNonQuery();
	}

	public int Compter()
	{
		using SqliteConnection connexion = Database.OuvreConnexion();
		using SqliteCommand commande = new("SELECT COUNT(*) FROM DOCUMENT", connexion);
		return Convert.ToInt32(commande.ExecuteScalar());
	}

	public void MettreAJourOrdre(long idDocument, int ordre)
	{
		using SqliteConnection connexion = Database.OuvreConnexion();
		using SqliteCommand commande = new("""
			UPDATE DOCUMENT SET ORDRE = @ordre, MODIF_DH = @modifDh
			WHERE IDDOCUMENT = @id
			""", connexion);
		commande.Parameters.AddWithValue("@ordre", ordre);
		commande.Parameters.AddWithValue("@modifDh", DateTime.Now);
		commande.Parameters.AddWithValue("@id", idDocument);
		commande.ExecuteNonQuery();
	}

	public int OrdreMax()
	{
		using SqliteConnection connexion = Database.OuvreConnexion();
		using SqliteCommand commande = new("SELECT COALESCE(MAX(ORDRE), 0) FROM DOCUMENT", connexion);
		return Convert.ToInt32(commande.ExecuteScalar());
	}

	public void AssurerDocumentGeneral()
	{
		// The default document is added only when the table holds no documents at all. It has no
		// category (IdDocCategorie is left at its default) and position 1.
		if (Compter() == 0)
		{
			Enregistrer(new Document { Titre = "Général", Ordre = 1 });
		}
	}

	/// <summary>
	/// Creer and Modifier both use these six parameters, so a column added to both statements only
	/// needs to be bound here once.
	/// </summary>
	private static void AjouteParametresCommuns(SqliteCommand commande, Document doc)
	{
		commande.Parameters.AddWithValue("@titre", doc.Titre);
		commande.Parameters.AddWithValue("@ordre", doc.Ordre);
		commande.Parameters.AddWithValue("@valeur", doc.Valeur);
		commande.Parameters.AddWithValue("@idCat", doc.IdDocCategorie);
		commande.Parameters.AddWithValue("@ruban", doc.RubanComplet);
		commande.Parameters.AddWithValue("@libre", doc.FenetreLibre);
	}

	/// <summary>
	/// NULL text becomes "" and a NULL category becomes 0, which is the same value Supprimer in
	/// DocCategorieRepository writes for detached documents. NULL flags read as false, and MODIF_DH
	/// stays null until the first update.
	/// </summary>
	private static Document LireLigne(SqliteDataReader lecteur)
	{
		return new Document
		{
			IdDocument = lecteur.GetInt64(0),
			Titre = lecteur.IsDBNull(1) ? "" : lecteur.GetString(1),
			Ordre = lecteur.IsDBNull(2) ? 0 : lecteur.GetInt32(2),
			Valeur = lecteur.IsDBNull(3) ? "" : lecteur.GetString(3),
			IdDocCategorie = lecteur.IsDBNull(4) ? 0 : lecteur.GetInt64(4),
			RubanComplet = !lecteur.IsDBNull(5) && lecteur.GetBoolean(5),
			FenetreLibre = !lecteur.IsDBNull(6) && lecteur.GetBoolean(6),
			CreationDh = lecteur.GetDateTime(7),
			ModifDh = lecteur.IsDBNull(8) ? null : lecteur.GetDateTime(8)
		};
	}
}

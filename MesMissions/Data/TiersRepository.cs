/*
 * Reads and writes TIERS rows, mapping each row to a Tiers object through LireLigne in the column
 * order fixed by Colonnes. Enregistrer inserts when the identifier is not yet set and updates
 * otherwise, stamping the creation or modification time on the object passed in and writing the
 * new id back after an insert. Deleting a record also removes the documents filed under it through
 * Ged. Each method opens and disposes its own connection.
 */
using MesMissions.Core;
using MesMissions.Models;
using Microsoft.Data.Sqlite;

namespace MesMissions.Data;

/// <summary>Accès à la table <c>TIERS</c> (clients et fournisseurs).</summary>
public class TiersRepository
{
    /// <summary>
    /// LireLigne reads these columns by position, so their order here must match the indices used
    /// there.
    /// </summary>
    private const string Colonnes =
        "IDTIERS, TYPE, LIBELLE, ADRESSE, COMMENTAIRE, CREATION_DH, MODIF_DH, DELAI_REGLEMENT";

    public List<Tiers> ListerTout()
    {
        var resultat = new List<Tiers>();
        using var connexion = Database.OuvreConnexion();
        using var commande = new SqliteCommand(
            "SELECT " + Colonnes + " FROM TIERS ORDER BY LIBELLE", connexion);
        using var lecteur = commande.ExecuteReader();
        while (lecteur.Read())
            resultat.Add(LireLigne(lecteur));
        return resultat;
    }

    public int Compter()
    {
        using var connexion = Database.OuvreConnexion();
        using var commande = new SqliteCommand("SELECT COUNT(*) FROM TIERS", connexion);
        return Convert.ToInt32(commande.ExecuteScalar());
    }

    public Tiers? TrouveParId(long idTiers)
    {
        using var connexion = Database.OuvreConnexion();
        using var commande = new SqliteCommand(
            "SELECT " + Colonnes + " FROM TIERS WHERE IDTIERS = @id", connexion);
        commande.Parameters.AddWithValue("@id", idTiers);
        using var lecteur = commande.ExecuteReader();
        // Returns null when no row has that identifier.
        return lecteur.Read() ? LireLigne(lecteur) : null;
    }

    /// <summary>Insère ou met à jour le tiers. Retourne son identifiant.</summary>
    public long Enregistrer(Tiers tiers) => tiers.IdTiers <= 0 ? Creer(tiers) : Modifier(tiers);

    /// <summary>
    /// Called for an IdTiers of 0 or less, treated as a record not yet stored.
    /// </summary>
    private long Creer(Tiers tiers)
    {
        // Set on the object itself so the caller sees the stored creation time.
        tiers.CreationDh = DateTime.Now;
        using var connexion = Database.OuvreConnexion();
        using var commande = new SqliteCommand(
            "INSERT INTO TIERS (TYPE, LIBELLE, ADRESSE, COMMENTAIRE, DELAI_REGLEMENT, CREATION_DH) " +
            "VALUES (@type, @libelle, @adresse, @commentaire, @delai, @creationDh)", connexion);
        AjouteParametresCommuns(commande, tiers);
        commande.Parameters.AddWithValue("@creationDh", tiers.CreationDh);
        commande.ExecuteNonQuery();

        // last_insert_rowid depends on the connection, so it must run on the same connection as
        // the INSERT and right after it.
        using var dernierId = new SqliteCommand("SELECT last_insert_rowid()", connexion);
        // Writing the id back makes a later Enregistrer on the same object update the row instead
        // of inserting a second one.
        tiers.IdTiers = (long)dernierId.ExecuteScalar()!;
        return tiers.IdTiers;
    }

    private long Modifier(Tiers tiers)
    {
        // CREATION_DH is left unchanged on update; ModifDh is set here, which is why .Value below
        // cannot fail.
        tiers.ModifDh = DateTime.Now;
        using var connexion = Database.OuvreConnexion();
        using var commande = new SqliteCommand(
            "UPDATE TIERS SET TYPE = @type, LIBELLE = @libelle, ADRESSE = @adresse, " +
            "COMMENTAIRE = @commentaire, DELAI_REGLEMENT = @delai, MODIF_DH = @modifDh WHERE IDTIERS = @id", connexion);
        AjouteParametresCommuns(commande, tiers);
        commande.Parameters.AddWithValue("@modifDh", tiers.ModifDh.Value);
        commande.Parameters.AddWithValue("@id", tiers.IdTiers);
        commande.ExecuteNonQuery();
        return tiers.IdTiers;
    }

    public void Supprimer(long idTiers)
    {
        using var connexion = Database.OuvreConnexion();
        using var commande = new SqliteCommand("DELETE FROM TIERS WHERE IDTIERS = @id", connexion);
        commande.Parameters.AddWithValue("@id", idTiers);
        commande.ExecuteNonQuery();
        // Runs only after the row's DELETE has succeeded; an exception there leaves the documents
        // in place.
        Ged.SupprimerPourFiche("TIERS", idTiers);
    }

    private static void AjouteParametresCommuns(SqliteCommand commande, Tiers tiers)
    {
        commande.Parameters.AddWithValue("@type", tiers.Type);
        commande.Parameters.AddWithValue("@libelle", tiers.Libelle);
        commande.Parameters.AddWithValue("@adresse", tiers.Adresse);
        commande.Parameters.AddWithValue("@commentaire", tiers.Commentaire);
        // The delay is stored as text built by Composer and parsed back by DelaiReglement.Analyser
        // in LireLigne.
        commande.Parameters.AddWithValue("@delai", tiers.DelaiReglement.Composer());
    }

    /// <summary>
    /// TYPE and LIBELLE are read without a null check, so they must be non-null; null address or
    /// comment become empty strings and a null MODIF_DH stays null.
    /// </summary>
    private static Tiers LireLigne(SqliteDataReader lecteur) => new()
    {
        IdTiers = lecteur.GetInt64(0),
        Type = lecteur.GetString(1),
        Libelle = lecteur.GetString(2),
        Adresse = lecteur.IsDBNull(3) ? "" : lecteur.GetString(3),
        Commentaire = lecteur.IsDBNull(4) ? "" : lecteur.GetString(4),
        CreationDh = lecteur.GetDateTime(5),
        ModifDh = lecteur.IsDBNull(6) ? null : lecteur.GetDateTime(6),
        DelaiReglement = DelaiReglement.Analyser(lecteur.IsDBNull(7) ? null : lecteur.GetString(7))
    };
}

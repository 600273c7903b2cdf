using Microsoft.Data.Sqlite;

namespace MesMissions.Data;

/// <summary>
/// Accès à la table HISTORIQUE, qui consigne les valeurs successives des
/// colonnes suivies d'une fiche.
/// </summary>
public class HistoriqueRepository
{
    /// <summary>Consigne, horodatée, la nouvelle valeur d'une colonne d'une fiche.</summary>
    public void Ajouter(string table, string colonneId, long valeurId,
                        string colonne, string nouvelleValeur)
    {
        using SqliteConnection connexion = Database.OuvreConnexion();
        using SqliteCommand commande = new SqliteCommand(
            "INSERT INTO HISTORIQUE (TABLE_NOM, RUBRIQUE_ID, VALEUR_ID, RUBRIQUE_HISTO, NOUVELLE_VALEUR, CREATION_DH) " +
            "VALUES (@table, @colonneId, @valeurId, @colonne, @valeur, @dh)", connexion);

        commande.Parameters.AddWithValue("@table", table);
        commande.Parameters.AddWithValue("@colonneId", colonneId);
        // VALEUR_ID is stored as text. Lister converts the identifier the same way, so the
        // equality filter matches.
        commande.Parameters.AddWithValue("@valeurId", valeurId.ToString());
        commande.Parameters.AddWithValue("@colonne", colonne);
        commande.Parameters.AddWithValue("@valeur", nouvelleValeur);
        // Local time with no offset; ordering in Lister relies on these stored values.
        commande.Parameters.AddWithValue("@dh", DateTime.Now);
        commande.ExecuteNonQuery();
    }

    /// <summary>Modifications d'une fiche pour une colonne donnée, plus récentes en premier.</summary>
    public List<LigneHistorique> Lister(string table, string colonneId,
                                        long valeurId, string colonne)
    {
        using SqliteConnection connexion = Database.OuvreConnexion();
        using SqliteCommand commande = new SqliteCommand(
            "SELECT IDHISTORIQUE, CREATION_DH, NOUVELLE_VALEUR FROM HISTORIQUE " +
            "WHERE TABLE_NOM = @table AND RUBRIQUE_ID = @colonneId " +
            "  AND VALEUR_ID = @valeurId AND RUBRIQUE_HISTO = @colonne " +
            "ORDER BY CREATION_DH DESC, IDHISTORIQUE DESC", connexion);

        // These must match Ajouter's values exactly; all four columns form the key of a history
        // line.
        commande.Parameters.AddWithValue("@table", table);
        commande.Parameters.AddWithValue("@colonneId", colonneId);
        commande.Parameters.AddWithValue("@valeurId", valeurId.ToString());
        commande.Parameters.AddWithValue("@colonne", colonne);

        // Rows with the same CREATION_DH fall back to the larger IDHISTORIQUE first, so the order
        // stays stable.
        List<LigneHistorique> lignes = [];
        using var lecteur = commande.ExecuteReader();
        while (lecteur.Read())
        {
            // A NULL value is returned as an empty string, so it reads the same as a value cleared
            // to "".
            lignes.Add(new LigneHistorique(
                lecteur.GetInt64(0),
                lecteur.GetDateTime(1),
                lecteur.IsDBNull(2) ? "" : lecteur.GetString(2)));
        }

        return lignes;
    }
}

/// <summary>Une ligne de l'historique : valeur enregistrée et moment de la modification.</summary>
public sealed record LigneHistorique(long IdHistorique, DateTime Quand, string Valeur);

/// <summary>Un fichier JSON exporté, avec le nombre de lignes qu'il contient.</summary>
public sealed record FichierImport(
    string Table, string Fichier, string Chemin, int NbLignes);

/// <summary>
/// Résultat d'un import : les tables importées avec leur nombre de lignes, ou
/// <see cref="Erreur"/> s'il a échoué.
/// </summary>
public sealed record ResultatImport(
    IReadOnlyList<(string Table, int Lignes)> Importes, string? Erreur)
{
    /// <summary>Vrai si aucune erreur n'est survenue.</summary>
    public bool Succes => Erreur is null;

    /// <summary>Total des lignes importées.</summary>
    public int TotalLignes => Importes.Sum(i => i.Lignes);
}

using Microsoft.Data.Sqlite;

namespace MesMissions.Data;

/// <summary>
/// Lit la structure réelle de la base ouverte : ses tables, leurs colonnes (type, non nul, clé
/// primaire) et les clés étrangères déclarées.
/// </summary>
public static class StructureBdd
{
    /// <summary>Les tables utilisateur, par ordre alphabétique.</summary>
    public static List<TableBdd> Lire()
    {
        using var connexion = Database.OuvreConnexion();
        var noms = new List<string>();
        using (var commande = connexion.CreateCommand())
        {
            // Internal sqlite_ tables are left out. The names are read in full, and the reader is
            // disposed, before the per-table queries run on the same connection.
            commande.CommandText = "SELECT name FROM sqlite_master "
                + "WHERE type = 'table' AND name NOT LIKE 'sqlite_%' ORDER BY name";
            using var lecteur = commande.ExecuteReader();
            while (lecteur.Read()) noms.Add(lecteur.GetString(0));
        }
        return noms.Select(nom => new TableBdd(nom, Colonnes(connexion, nom))).ToList();
    }

    private static List<ColonneBdd> Colonnes(SqliteConnection connexion, string table)
    {
        // Colonne locale → table référencée.
        var references = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        using (var commande = connexion.CreateCommand())
        {
            commande.CommandText = "SELECT \"from\", \"table\" FROM pragma_foreign_key_list(@t)";
            commande.Parameters.AddWithValue("@t", table);
            using var lecteur = commande.ExecuteReader();
            while (lecteur.Read()) references[lecteur.GetString(0)] = lecteur.GetString(1);
        }

        var colonnes = new List<ColonneBdd>();
        using (var commande = connexion.CreateCommand())
        {
            // pk is the column's position in the primary key and 0 outside it, hence the test > 0;
            // notnull is 0 or 1.
            commande.CommandText = "SELECT name, type, \"notnull\", pk FROM pragma_table_info(@t) ORDER BY cid";
            commande.Parameters.AddWithValue("@t", table);
            using var lecteur = commande.ExecuteReader();
            while (lecteur.Read())
            {
                var nom = lecteur.GetString(0);
                // A column declared without a type has a NULL type, which is read as "" and mapped
                // to Autre.
                var type = lecteur.IsDBNull(1) ? "" : lecteur.GetString(1);
                colonnes.Add(new ColonneBdd(nom, type, TypeDe(type), lecteur.GetInt64(2) != 0,
                    lecteur.GetInt64(3) > 0, references.TryGetValue(nom, out var cible) ? cible : ""));
            }
        }
        return colonnes;
    }

    /// <summary>Le genre de donnée, selon les règles d'affinité de SQLite.</summary>
    private static TypeDonnee TypeDe(string typeSql)
    {
        // Tests run in SQLite's affinity order and the first match wins: "BIGINT" → Entier,
        // "VARCHAR(20)" → Texte, "" or "BLOB" → Autre, "REAL" or "DECIMAL(10,2)" → Numerique.
        // "CHARINT" gives Entier because INT is tested first.
        var type = typeSql.ToUpperInvariant();
        if (type.Contains("INT")) return TypeDonnee.Entier;
        if (type.Contains("CHAR") || type.Contains("CLOB") || type.Contains("TEXT")) return TypeDonnee.Texte;
        if (type.Length == 0 || type.Contains("BLOB")) return TypeDonnee.Autre;
        return TypeDonnee.Numerique;
    }
}

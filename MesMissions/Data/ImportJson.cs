/*
 * Reloads SQLite tables from a folder of JSON files, each holding an object whose first property
 * names a table and whose value is an array of row objects. Analyser lists the files with their
 * table name and row count. ImporterDossier keeps the readable files whose table exists and loads
 * each one through ImporterTable inside a single transaction. ImporterTable empties the table,
 * builds one parameterized INSERT from the columns that the first row shares with the schema, and
 * converts every value through ConvertirValeur. A failure while loading rolls every table back and
 * is returned as a message instead of being thrown.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using static MesMissions.Data.Database;

namespace MesMissions.Data;

/// <summary>
/// Import depuis les dossiers JSON exportés par l'ancienne application :
/// chaque fichier contient une table dont les lignes remplacent celles de la
/// table de même nom en base.
/// </summary>
public static class ImportJson
{
    /// <summary>Lit la tête de chaque fichier JSON d'un dossier d'export.</summary>
    public static List<FichierImport> Analyser(string dossier)
    {
        List<FichierImport> fichiers = [];
        // A missing folder yields an empty list, so ImporterDossier then imports nothing and
        // reports no error.
        if (!Directory.Exists(dossier))
        {
            return fichiers;
        }

        // Files are sorted by path, which fixes both the listing order and the order in which
        // tables are loaded.
        foreach (string chemin in Directory.EnumerateFiles(dossier, "*.json").OrderBy(c => c))
        {
            try
            {
                using JsonDocument document = JsonDocument.Parse(File.ReadAllText(chemin));
                JsonProperty element = document.RootElement.EnumerateObject().FirstOrDefault();
                // A first property that is not an array counts as zero rows but is still kept as
                // importable.
                int nbLignes = element.Value.ValueKind == JsonValueKind.Array ? element.Value.GetArrayLength() : 0;
                fichiers.Add(new FichierImport(element.Name, Path.GetFileName(chemin), chemin, nbLignes));
            }
            catch (JsonException)
            {
                // Unparsable JSON is marked with table "?" and -1 rows so it can be told apart
                // from an empty table; ImporterDossier filters these out.
                fichiers.Add(new FichierImport("?", Path.GetFileName(chemin), chemin, -1));
            }
        }

        return fichiers;
    }

    /// <summary>
    /// Vide puis recharge les tables de données à partir des fichiers du dossier d'export.
    /// </summary>
    public static ResultatImport ImporterDossier(string dossier, Action<string>? progression = null)
    {
        List<FichierImport> fichiers = Analyser(dossier).Where(f => f.NbLignes >= 0).ToList();

        using SqliteConnection connexion = OuvreConnexion();
        using (SqliteCommand cdeFk = connexion.CreateCommand())
        {
            cdeFk.CommandText = "PRAGMA foreign_keys = OFF";
            cdeFk.ExecuteNonQuery();
        }

        // The set ignores case, so a file naming "missions" still matches a table "Missions".
        HashSet<string> tables = TablesConnues(connexion);
        using SqliteTransaction transaction = connexion.BeginTransaction();
        List<(string Table, int NbLignes)> resultats = [];
        try
        {
            // Files whose table is not in the database are skipped and do not appear in the
            // results.
            foreach (FichierImport fichier in fichiers.Where(f => tables.Contains(f.Table)))
            {
                progression?.Invoke(fichier.Table);
                using JsonDocument document = JsonDocument.Parse(File.ReadAllText(fichier.Chemin));
                // The file is parsed a second time; First relies on Analyser having already found
                // a property in it.
                JsonProperty element = document.RootElement.EnumerateObject().First();
                int nb = ImporterTable(connexion, transaction, fichier.Table, element.Value);
                resultats.Add((fichier.Table, nb));
            }

            transaction.Commit();
        }
        catch (Exception exception)
        {
            transaction.Rollback();
            // The rows counted before the failure are still returned even though the rollback
            // undid them; a non-null message marks the import as failed.
            return new ResultatImport(resultats, exception.Message);
        }

        return new ResultatImport(resultats, null);
    }

    /// <summary>
    /// Insère les lignes d'une table en ne gardant que les colonnes connues du schéma ;
    /// les colonnes _DH deviennent des dates, les dates yyyyMMdd des chaînes ISO et les
    /// textes RTF du HTML.
    /// </summary>
    private static int ImporterTable(SqliteConnection connexion, SqliteTransaction transaction, string table, JsonElement lignes)
    {
        List<(string Nom, string Type, bool NotNull)> schema = Colonnes(connexion, table);

        using (SqliteCommand suppression = connexion.CreateCommand())
        {
            suppression.Transaction = transaction;
            // The delete runs before the emptiness checks, so a file with an empty or non-array
            // value still clears its table.
            suppression.CommandText = $"DELETE FROM \"{table}\"";
            suppression.ExecuteNonQuery();
        }

        if (lignes.ValueKind != JsonValueKind.Array || lignes.GetArrayLength() == 0)
        {
            return 0;
        }

        // Columns are taken from the first row only. If the first row is {"A":1,"X":2} and the
        // schema has A and B, only A is inserted for every row, and keys seen only in later rows
        // are ignored.
        List<string> communes = lignes[0].EnumerateObject()
            .Select(p => p.Name)
            .Where(nom => schema.Any(c => c.Nom.Equals(nom, StringComparison.OrdinalIgnoreCase)))
            .ToList();
        if (communes.Count == 0)
        {
            return 0;
        }

        // Each schema entry sits at the same index as its column in communes, so the NOT NULL flag
        // and type can be looked up by i.
        List<(string Nom, string Type, bool NotNull)> colonnesCommunes = communes.Select(c => schema.First(s => s.Nom.Equals(c, StringComparison.OrdinalIgnoreCase))).ToList();

        using SqliteCommand insertion = connexion.CreateCommand();
        insertion.Transaction = transaction;
        insertion.CommandText = $"INSERT INTO \"{table}\" ({string.Join(", ", communes.Select(c => $"\"{c}\""))}) " +
            $"VALUES ({string.Join(", ", communes.Select((_, i) => $"@p{i}"))})";
        // The parameters are created once and reused for every row; @p{i} is bound to communes[i].
        List<SqliteParameter> parametres = communes.Select((_, i) => insertion.Parameters.Add(new SqliteParameter($"@p{i}", DBNull.Value))).ToList();

        int nb = 0;
        foreach (JsonElement ligne in lignes.EnumerateArray())
        {
            for (int i = 0; i < communes.Count; i++)
            {
                // A column missing from a row becomes NULL, the same as an explicit JSON null or
                // an unreadable date.
                object? valeur = ligne.TryGetProperty(communes[i], out JsonElement brute) ? ConvertirValeur(communes[i], brute) : DBNull.Value;
                if (valeur is DBNull && colonnesCommunes[i].NotNull)
                {
                    // For a NOT NULL column, that NULL is replaced by a fallback so the insert is
                    // not rejected.
                    valeur = DefautNonNull(colonnesCommunes[i].Nom, colonnesCommunes[i].Type);
                }

                parametres[i].Value = valeur;
            }

            insertion.ExecuteNonQuery();
            nb++;
        }

        return nb;
    }

    /// <summary>Valeur de repli pour une colonne NOT NULL absente du JSON (date minimale pour les colonnes _DH, 0 pour les numériques, chaîne vide sinon).</summary>
    private static object DefautNonNull(string colonne, string type)
    {
        if (colonne.EndsWith("_DH", StringComparison.OrdinalIgnoreCase))
        {
            return DateTime.MinValue;
        }

        string t = type.ToUpperInvariant();
        // The type is matched by substring: "INTEGER" and "NUMERIC" give 0, while "TEXT" or an
        // empty declared type give an empty string.
        return t.Contains("INT") || t.Contains("REAL") || t.Contains("NUM") ? 0L : "";
    }

    private static object ConvertirValeur(string colonne, JsonElement valeur)
    {
        // Columns ending in _DH skip every other conversion, whatever the JSON kind of their
        // value.
        if (colonne.EndsWith("_DH", StringComparison.OrdinalIgnoreCase))
        {
            return ConvertirDateHeure(valeur);
        }

        switch (valeur.ValueKind)
        {
            case JsonValueKind.String:
                string texte = valeur.GetString() ?? "";
                // An eight-digit string that parses as yyyyMMdd is rewritten as yyyy-MM-dd. Eight
                // digits that do not form a date, such as month 13, fall through to text handling.
                if (texte.Length == 8 && texte.All(char.IsDigit) && DateTime.TryParseExact(texte, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime date))
                {
                    return date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                }

                // Every other string goes through both helpers, including plain text that contains
                // no RTF.
                return Core.RtfVersHtml.Convertir(Core.EncodageTexte.Reparer(texte));
            case JsonValueKind.Number:
                // A whole number such as 42 is stored as a long; a number that does not fit in a
                // long, such as 2.5, is stored as a double.
                return valeur.TryGetInt64(out long entier) ? (object)entier : valeur.GetDouble();
            case JsonValueKind.True:
                // Booleans are stored as the integers 1 and 0.
                return 1L;
            case JsonValueKind.False:
                return 0L;
            case JsonValueKind.Null:
                return DBNull.Value;
            default:
                // Objects and arrays are stored as their raw JSON text.
                return valeur.GetRawText();
        }
    }

    /// <summary>
    /// Convertit les dates de l'ancienne application ; les dates vides, commençant
    /// par 0000 ou illisibles deviennent NULL.
    /// </summary>
    private static object ConvertirDateHeure(JsonElement valeur)
    {
        // Numbers and JSON null in a _DH column also become NULL.
        if (valeur.ValueKind != JsonValueKind.String)
        {
            return DBNull.Value;
        }

        string texte = valeur.GetString() ?? "";
        if (texte.Length == 0 || texte.StartsWith("0000", StringComparison.Ordinal))
        {
            return DBNull.Value;
        }

        // Parsing uses the invariant culture, so the result does not depend on the machine's
        // regional settings.
        if (!DateTime.TryParse(texte, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime date))
        {
            return DBNull.Value;
        }

        return date;
    }

    private static List<(string Nom, string Type, bool NotNull)> Colonnes(SqliteConnection connexion, string table)
    {
        using SqliteCommand commande = connexion.CreateCommand();
        commande.CommandText = $"PRAGMA table_info(\"{table}\")";
        List<(string Nom, string Type, bool NotNull)> colonnes = [];
        using SqliteDataReader reader = commande.ExecuteReader();
        while (reader.Read())
        {
            string nom = reader.GetString(1);
            // The declared type is empty when a column is declared without one, and DefautNonNull
            // then treats it as text.
            string type = reader.IsDBNull(2) ? "" : reader.GetString(2);
            bool notNull = reader.GetInt64(3) != 0;
            colonnes.Add((nom, type, notNull));
        }

        return colonnes;
    }

    private static HashSet<string> TablesConnues(SqliteConnection connexion)
    {
        using SqliteCommand commande = connexion.CreateCommand();
        commande.CommandText = "SELECT name FROM sqlite_master WHERE type = 'table'";
        HashSet<string> tables = new(StringComparer.OrdinalIgnoreCase);
        using SqliteDataReader reader = commande.ExecuteReader();
        while (reader.Read())
        {
            tables.Add(reader.GetString(0));
        }

        return tables;
    }
}

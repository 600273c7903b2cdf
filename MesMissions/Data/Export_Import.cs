using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using GedFiles;
using Microsoft.Data.Sqlite;

namespace MesMissions.Data;

/// <summary>
/// Export des tables Sqlite de la base en fichiers JSON, un par table. Chaque
/// fichier porte le nom de sa table suivi de l'horodatage de l'export.
/// </summary>
public static class ExportJson
{
    /// <summary>Nom du sous-dossier créé dans le répertoire choisi.</summary>
    public static string NomDuSousDossier(DateTime jour) =>
        jour.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + "_Export";

    /// <summary>
    /// Dossier d'export tel qu'il sera créé lors d'un export : le répertoire choisi
    /// suivi du sous-dossier daté. S'il est vide, on retombe sur le répertoire où
    /// se trouve l'exécutable.
    /// </summary>
    public static string DossierCible(string saisi, DateTime? jour = null) =>
        Path.Combine(string.IsNullOrWhiteSpace(saisi) ? RepertoireCourant : saisi.Trim(),
            NomDuSousDossier(jour ?? DateTime.Today));

    /// <summary>
    /// Répertoire de l'exécutable, répertoire par défaut de l'export JSON, sans le
    /// séparateur final que <see cref="AppContext.BaseDirectory"/> laisse.
    /// </summary>
    public static string RepertoireCourant =>
        AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);

    /// <summary>
    /// Exporte toutes les tables. Les fichiers reçoivent en suffixe un horodatage
    /// à la minute.
    /// </summary>
    public static ResultatExport ExporterDossier(
        string dossier, Action<string>? progression = null)
    {
        // CreateDirectory does nothing if the folder already exists, so a second export on the
        // same day writes into the same dated folder. The files then differ only by their minute
        // stamp.
        string cible = DossierCible(dossier);
        Directory.CreateDirectory(cible);

        // One stamp is shared by every file of this export and by the attached-file backup, so
        // they can be matched. For table MISSION the file is named MISSION_<stamp>.json. Two
        // exports within the same minute produce the same names, and File.Create overwrites the
        // earlier files.
        string jour = DateTime.Now.ToString("yyyyMMdd_HHmm", CultureInfo.InvariantCulture);
        List<FichierExport> fichiers = [];

        using SqliteConnection connexion = Database.OuvreConnexion();
        foreach (string table in Tables(connexion))
        {
            // The callback fires before the table is written, so it names the table in progress.
            progression?.Invoke(table);

            string fichier = $"{table}_{jour}.json";
            int lignes = EcrireTable(connexion, table, Path.Combine(cible, fichier));
            fichiers.Add(new FichierExport(table, fichier, lignes));
        }

        // La base des fichiers joints est sauvegardée telle quelle, si le module
        // est disponible.
        if (!Ged.EstDisponible)
            return new ResultatExport(fichiers, cible, "", 0);

        // The backup uses the same stamp as the JSON files.
        string nom = $"ged_files_{jour}.db";
        // Each read of Ged.Store builds a new instance, so one is kept for both the backup and the
        // count.
        var store = Ged.Store;
        store.Sauvegarder(Path.Combine(cible, nom));
        return new ResultatExport(fichiers, cible, nom, store.CompterFichiers());
    }

    /// <summary>
    /// Tables utilisateur, dans l'ordre alphabétique. Le filtre « sqlite_% » couvre
    /// aussi la table interne « sqlite_sequence ».
    /// </summary>
    private static List<string> Tables(SqliteConnection connexion)
    {
        using var commande = connexion.CreateCommand();
        commande.CommandText =
            "SELECT name FROM sqlite_master WHERE type = 'table' " +
            "AND name NOT LIKE 'sqlite_%' ORDER BY name";

        List<string> tables = [];
        using var lecteur = commande.ExecuteReader();
        while (lecteur.Read()) tables.Add(lecteur.GetString(0));
        return tables;
    }

    /// <summary>Écrit la table demandée et renvoie le nombre de lignes exportées.</summary>
    private static int EcrireTable(SqliteConnection connexion, string table, string chemin)
    {
        // L'identifiant est entouré de guillemets, ceux qu'il contient étant
        // doublés.
        using var commande = connexion.CreateCommand();
        // A table named a"b becomes "a""b", so a quote inside the name cannot close the
        // identifier.
        commande.CommandText = $"SELECT * FROM \"{table.Replace("\"", "\"\"")}\"";

        using var flux = File.Create(chemin);
        using (Utf8JsonWriter ecrivain = new(flux, new JsonWriterOptions
        {
            Indented = true,
            // Les accolades, accents et apostrophes restent lisibles ; seuls les
            // caractères incompatibles avec le JSON sont échappés.
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        }))
        {
            ecrivain.WriteStartObject();
            // Output shape: {"TABLE": [ {column: value, ...}, ... ]}. An empty table still gives
            // an empty array and 0 rows.
            ecrivain.WriteStartArray(table);

            int lignes = 0;
            using var lecteur = commande.ExecuteReader();
            while (lecteur.Read())
            {
                ecrivain.WriteStartObject();
                for (int i = 0; i < lecteur.FieldCount; i++)
                    EcrireValeur(ecrivain, lecteur.GetName(i), lecteur, i);
                ecrivain.WriteEndObject();
                lignes++;
            }

            ecrivain.WriteEndArray();
            ecrivain.WriteEndObject();
            // This writes the buffered bytes to the file before the stream is closed at the end of
            // the method.
            ecrivain.Flush();
            return lignes;
        }
    }

    private static void EcrireValeur(
        Utf8JsonWriter ecrivain, string nom, SqliteDataReader lecteur, int colonne)
    {
        // NULL is tested first, so it always becomes JSON null whatever the column type.
        if (lecteur.IsDBNull(colonne))
        {
            ecrivain.WriteNull(nom);
            return;
        }

        Type type = lecteur.GetFieldType(colonne);

        if (type == typeof(long) || type == typeof(int))
        {
            // int columns are also read through GetInt64, so a single WriteNumber overload covers
            // both.
            ecrivain.WriteNumber(nom, lecteur.GetInt64(colonne));
            return;
        }

        if (type == typeof(double) || type == typeof(decimal) || type == typeof(float))
        {
            ecrivain.WriteNumber(nom, lecteur.GetDouble(colonne));
            return;
        }

        if (type == typeof(byte[]))
        {
            // Du binaire éventuel passe en base64 pour que le fichier reste du
            // texte valide.
            ecrivain.WriteBase64String(nom, (byte[])lecteur.GetValue(colonne));
            return;
        }

        // Tout le reste (TEXT, DATE…) est écrit sous forme de chaîne, comme stocké.
        ecrivain.WriteString(nom, lecteur.GetValue(colonne)?.ToString() ?? "");
    }

    /// <summary>Message de confirmation de l'export.</summary>
    public static string Resumer(ResultatExport resultat)
    {
        StringBuilder sb = new StringBuilder()
            .Append(resultat.Fichiers.Count)
            .Append(" fichier(s) — ")
            .Append(resultat.TotalLignes)
            .Append(" ligne(s)");

        // The attached-file part appears only when a backup was written, that is, when the module
        // was available.
        if (resultat.SauvegardeFichiers.Length > 0)
            sb.Append(" — ").Append(resultat.NombreFichiers).Append(" fichier(s) joint(s)");

        return sb.Append(" — ").Append(resultat.Dossier).ToString();
    }
}

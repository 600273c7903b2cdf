using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;

namespace MesMissions.Data;

/// <summary>
/// Gère l'accès à la base SQLite : chaîne de connexion, ouverture, chiffrement.
/// </summary>
public static class Database
{
    public const string CheminFichier = "MesMissions.db";
    private const string RessourceSchema = "MesMissions.Sql.creation_tables.sql";
    private const string SuffixeAncien = "__old";

    /// <summary>Mot de passe de chiffrement saisi par l'utilisateur. Vide = non chiffré.</summary>
    public static string CodeAcces { get; set; } = "";

    /// <summary>La base de données existe-t-elle déjà ?</summary>
    public static bool BaseExiste => File.Exists(CheminFichier);

    /// <summary>Chaîne de connexion courante, construite avec le code de la session.</summary>
    private static string ConnectionString => ChaineConnexion(CodeAcces);

    /// <summary>
    /// ReadWriteCreate means opening never fails on a missing file: SQLite creates it. Every
    /// connection string carries the password, so pooled connections are keyed by the code in use.
    /// </summary>
    private static string ChaineConnexion(string code) => new SqliteConnectionStringBuilder
    {
        DataSource = CheminFichier,
        Mode = SqliteOpenMode.ReadWriteCreate,
        Password = code
    }.ToString();

    /// <summary>Ouvre une connexion avec le code de la session courante. L'appelant doit la disposer.</summary>
    public static SqliteConnection OuvreConnexion()
    {
        // The caller owns the connection. SQLite does not store the foreign_keys setting in the
        // file, so each new connection has to switch it on again.
        var connexion = new SqliteConnection(ConnectionString);
        connexion.Open();
        using var commande = connexion.CreateCommand();
        commande.CommandText = "PRAGMA foreign_keys = ON;";
        commande.ExecuteNonQuery();
        return connexion;
    }

    /// <summary>Vérifie que le code courant permet d'ouvrir la base (true si le code est valide).</summary>
    public static bool CodeValide() => VerifierCode(CodeAcces);

    /// <summary>Vérifie qu'un code permet d'ouvrir la base (sans utiliser la session courante).</summary>
    public static bool VerifierCode(string code)
    {
        try
        {
            using var connexion = new SqliteConnection(ChaineConnexion(code));
            connexion.Open();
            using var commande = connexion.CreateCommand();
            // Opening alone may succeed with a wrong key. Reading sqlite_master forces SQLite to
            // read the file's content, which fails if the key does not match.
            commande.CommandText = "SELECT count(*) FROM sqlite_master;";
            commande.ExecuteScalar();
            return true;
        }
        catch (SqliteException)
        {
            // Any SQLite error is treated as an invalid code, not only a key mismatch.
            return false;
        }
    }

    /// <summary>
    /// Change le code de chiffrement de la base. La base doit être ouverte avec le code courant :
    /// c'est le fichier lui-même qui est rechiffré (pragma rekey). En cas d'échec, le code applicatif
    /// n'est pas modifié.
    ///
    /// Le coffre GED, s'il est disponible, est rechiffré avec le même secret via
    /// <see cref="GedFiles.GedStore"/> ; il est remis à l'ancien code si le rechiffrement de la base échoue.
    /// </summary>
    public static void ChangerCode(string nouveauCode)
    {
        var ancienCode = CodeAcces;

        // The GED vault is rekeyed first. If that throws, the database is untouched and CodeAcces
        // keeps the old code.
        if (Ged.EstDisponible)
            new GedFiles.GedStore(Ged.Chemin, ancienCode, "MesMissions").ChangerCle(nouveauCode);

        try
        {
            using var connexion = OuvreConnexion();
            using var commande = connexion.CreateCommand();
            commande.CommandText = "SELECT quote($code);";
            commande.Parameters.AddWithValue("$code", nouveauCode);
            var litteral = (string)commande.ExecuteScalar()!;
            commande.CommandText = "PRAGMA rekey = " + litteral;
            commande.Parameters.Clear();
            commande.ExecuteNonQuery();
        }
        catch
        {
            // The database rekey failed, so the vault is put back on the old code to keep both
            // secrets the same.
            if (Ged.EstDisponible)
                new GedFiles.GedStore(Ged.Chemin, nouveauCode, "MesMissions").ChangerCle(ancienCode);
            throw;
        }

        // Les connexions en pool ont été ouvertes avec l'ancien code.
        SqliteConnection.ClearAllPools();
        // Les connexions suivantes doivent utiliser le nouveau code.
        CodeAcces = nouveauCode;
    }

    /// <summary>Crée la base si elle n'existe pas encore, en appliquant le schéma SQLite.</summary>
    public static void Initialiser()
    {
        // Les CREATE TABLE IF NOT EXISTS n'altèrent pas une table existante : les nouvelles colonnes
        // sont ajoutées à part (AjouterColonnesManquantes).
        using var connexion = OuvreConnexion();
        using var commande = connexion.CreateCommand();
        commande.CommandText = LireSchema();
        commande.ExecuteNonQuery();
    }

    private static string LireSchema()
    {
        using var flux = typeof(Database).Assembly.GetManifestResourceStream(RessourceSchema)
            ?? throw new InvalidOperationException(
                $"Ressource '{RessourceSchema}' introuvable : vérifier l'entrée EmbeddedResource du .csproj.");
        using var lecteur = new StreamReader(flux);
        return lecteur.ReadToEnd();
    }

    /// <summary>
    /// Met la base au schéma courant :
    /// 1. désactive les clés étrangères ;
    /// 2. reconstruit les tables porteuses de clés étrangères depuis <c>creation_tables.sql</c>,
    ///    en recopiant leurs données ;
    /// 3. renomme les colonnes rebaptisées ;
    /// 4. ajoute les colonnes manquantes.
    /// </summary>
    public static void MigrerSchema()
    {
        using var connexion = OuvreConnexion();
        // This must run before BeginTransaction, because SQLite ignores a foreign_keys change
        // inside a transaction. With the checks still on, dropping and rebuilding referenced
        // tables could fail.
        Executer(connexion, null, "PRAGMA foreign_keys = OFF");
        ReconstruireSansCleEtrangere(connexion);
        RenommerColonnesRebaptisees(connexion);
        AjouterColonnesManquantes(connexion);
    }

    private static void ReconstruireSansCleEtrangere(SqliteConnection connexion)
    {
        var tables = TablesAvecCleEtrangere(connexion);
        // With no table to rebuild, no transaction is opened and the schema script is not run
        // here.
        if (tables.Count == 0) return;

        // SQLite DDL is transactional. A rollback brings back the original names, indexes and
        // data.
        using var transaction = connexion.BeginTransaction();
        try
        {
            // 1) On renomme les tables à reconstruire, puis on supprime leurs index :
            //    SQLite les suit au renommage, or deux index ne peuvent pas s'appeler pareil.
            foreach (var table in tables)
            {
                Executer(connexion, transaction, $"ALTER TABLE \"{table}\" RENAME TO \"{table}{SuffixeAncien}\"");
                foreach (var index in IndexUtilisateur(connexion, transaction, table + SuffixeAncien))
                    Executer(connexion, transaction, "DROP INDEX \"" + index + "\"");
            }

            // 2) Recréation du schéma courant.
            Executer(connexion, transaction, LireSchema());

            // 3) Reprise des lignes, puis suppression des anciennes tables.
            foreach (var table in tables)
            {
                CopierDonnees(connexion, transaction, table + SuffixeAncien, table);
                Executer(connexion, transaction, "DROP TABLE \"" + table + "__old\"");
            }

            transaction.Commit();
        }
        catch
        {
            // The exception is rethrown after the rollback, so MigrerSchema stops before any
            // column renaming or adding.
            transaction.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Renomme sur place les colonnes rebaptisées, avant que <see cref="AjouterColonnesManquantes"/>
    /// ne vérifie ce qui manque — sinon il ajouterait la colonne sous son nouveau nom à côté de l'ancienne.
    /// </summary>
    private static void RenommerColonnesRebaptisees(SqliteConnection connexion)
    {
        RenommerColonneSiPresente(connexion, "DIALOGUE_CONFIG", "DH_CREATION", "CREATION_DH");
        RenommerColonneSiPresente(connexion, "DIALOGUE_CONFIG", "DH_MODIF", "MODIF_DH");
    }

    private static void RenommerColonneSiPresente(
        SqliteConnection connexion, string table, string ancien, string nouveau)
    {
        var colonnes = ColonnesTable(connexion, null, table)
            .Select(colonne => colonne.Nom)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Running this twice does nothing. It also does nothing when both names already exist,
        // which avoids a duplicate-column error.
        if (!colonnes.Contains(ancien) || colonnes.Contains(nouveau)) return;
        Executer(connexion, null, $"ALTER TABLE {table} RENAME COLUMN {ancien} TO {nouveau}");
    }

    /// <summary>
    /// Ajoute, table par table, les colonnes absentes de la base : NOT NULL avec défaut pour
    /// celles déclarées NOT NULL, nullable pour les autres. La référence est une base en mémoire
    /// créée à partir du script de schéma. Les tables absentes de la base ne sont pas créées ici.
    /// </summary>
    private static void AjouterColonnesManquantes(SqliteConnection connexion)
    {
        // The reference base has no password and disappears when it is disposed. It only serves to
        // read the expected columns.
        using var courante = new SqliteConnection("Data Source=:memory:");
        courante.Open();
        // Base de référence au schéma courant.
        Executer(courante, null, LireSchema());

        foreach (var table in TablesUtilisateur(courante))
        {
            var existantes = ColonnesTable(connexion, null, table)
                .Select(colonne => colonne.Nom)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            if (existantes.Count == 0) continue; // table absente de la base

            foreach (var colonne in ColonnesTable(courante, null, table))
            {
                if (existantes.Contains(colonne.Nom)) continue;
                // SQLite refuses ADD COLUMN ... NOT NULL without a non-null default, hence Defaut.
                var definition = $"\"{colonne.Nom}\" {colonne.Type}"
                    + (colonne.NotNull ? " NOT NULL DEFAULT " + Defaut(colonne.Nom, colonne.Type) : "");
                Executer(connexion, null, $"ALTER TABLE \"{table}\" ADD COLUMN {definition}");
            }
        }
    }

    /// <summary>Les tables utilisateur de la base, hors tables de sauvegarde.</summary>
    private static List<string> TablesUtilisateur(SqliteConnection connexion)
    {
        using var commande = connexion.CreateCommand();
        commande.CommandText = "SELECT name FROM sqlite_master "
            + "WHERE type = 'table' AND name NOT LIKE 'sqlite_%' AND name NOT LIKE '%__old'";
        var tables = new List<string>();
        using var lecteur = commande.ExecuteReader();
        while (lecteur.Read()) tables.Add(lecteur.GetString(0));
        return tables;
    }

    private static List<string> TablesAvecCleEtrangere(SqliteConnection connexion)
    {
        var tables = new List<string>();
        foreach (var table in TablesUtilisateur(connexion))
        {
            using var commande = connexion.CreateCommand();
            commande.CommandText = "SELECT COUNT(*) FROM pragma_foreign_key_list(@t)";
            commande.Parameters.AddWithValue("@t", table);
            // COUNT(*) comes back from SQLite as a 64-bit integer, so it is read as long.
            if ((long)commande.ExecuteScalar()! > 0)
                tables.Add(table);
        }
        return tables;
    }

    private static List<string> IndexUtilisateur(
        SqliteConnection connexion, SqliteTransaction transaction, string table)
    {
        using var commande = connexion.CreateCommand();
        commande.Transaction = transaction;
        commande.CommandText = "SELECT name FROM sqlite_master "
            + "WHERE type = 'index' AND tbl_name = @t AND sql IS NOT NULL";
        commande.Parameters.AddWithValue("@t", table);
        var index = new List<string>();
        using var lecteur = commande.ExecuteReader();
        while (lecteur.Read()) index.Add(lecteur.GetString(0));
        return index;
    }

    private static void CopierDonnees(
        SqliteConnection connexion, SqliteTransaction transaction, string source, string cible)
    {
        var colonnesSource = ColonnesTable(connexion, transaction, source)
            .Select(c => c.Nom)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        var colonnes = ColonnesTable(connexion, transaction, cible)
            .Where(c => colonnesSource.Contains(c.Nom))
            .ToList();

        // With no column in common, no row is carried over, and the caller still drops the source
        // table.
        if (colonnes.Count == 0) return;

        // Seules les colonnes communes sont reprises ; pour les colonnes NOT NULL, un NULL
        // de l'ancienne table est remplacé par le défaut.
        var liste = string.Join(", ", colonnes.Select(c => "\"" + c.Nom + "\""));
        // For example, a NULL in an INTEGER NOT NULL column is copied as 0, and a NULL in
        // CREATION_DH is copied as '0001-01-01 00:00:00'.
        var listeLue = string.Join(", ", colonnes.Select(c => c.NotNull
            ? $"COALESCE(\"{c.Nom}\", {Defaut(c.Nom, c.Type)})"
            : "\"" + c.Nom + "\""));
        Executer(connexion, transaction,
            $"INSERT INTO \"{cible}\" ({liste}) SELECT {listeLue} FROM \"{source}\"");
    }

    private static string Defaut(string colonne, string type)
    {
        // The _DH suffix is checked before the type, so a date column gets a date-shaped text
        // default whatever its declared type.
        if (colonne.EndsWith("_DH", StringComparison.OrdinalIgnoreCase))
            return "'0001-01-01 00:00:00'";

        var t = type.ToUpperInvariant();
        // The type is matched on substrings: "BIGINT" gives 0, "VARCHAR(20)" gives '', and an
        // empty type gives ''.
        return t.Contains("INT") || t.Contains("REAL") || t.Contains("NUM") ? "0" : "''";
    }

    private static List<(string Nom, string Type, bool NotNull)> ColonnesTable(
        SqliteConnection connexion, SqliteTransaction? transaction, string table)
    {
        using var commande = connexion.CreateCommand();
        commande.Transaction = transaction;
        commande.CommandText = "PRAGMA table_info(\"" + table + "\")";
        var colonnes = new List<(string, string, bool)>();
        using var lecteur = commande.ExecuteReader();
        while (lecteur.Read())
        {
            var nom = lecteur.GetString(1);
            // A column declared without a type has an empty type here, and Defaut then returns ''.
            var type = lecteur.IsDBNull(2) ? "" : lecteur.GetString(2);
            colonnes.Add((nom, type, lecteur.GetInt64(3) != 0));
        }
        return colonnes;
    }

    private static void Executer(SqliteConnection connexion, SqliteTransaction? transaction, string sql)
    {
        using var commande = connexion.CreateCommand();
        commande.Transaction = transaction;
        commande.CommandText = sql;
        commande.ExecuteNonQuery();
    }
}

/*
 * Startup database tests that build on BaseDeTest without its database, so each test starts in an
 * empty folder and calls Initialiser, MigrerSchema or the seeding itself. Valeur and Executer open
 * a new connection for each statement through Database.OuvreConnexion, with the test's access
 * code.
 */
using MesMissions.Data;
using Microsoft.Data.Sqlite;

namespace MesMissions.Tests;

/// <summary>La base du démarrage : création chiffrée, schéma rejouable, migration, code d'accès, amorçage.</summary>
public sealed class DemarrageTests : BaseDeTest
{
    /// <summary>
    /// No database is created here, which lets the migration test write old-style tables before
    /// Initialiser runs.
    /// </summary>
    public DemarrageTests() : base(creerLaBase: false) { }

    /// <summary>
    /// Returns the first column of the first row. SQLite counts come back as long, hence the 1L and
    /// 0L in the assertions.
    /// </summary>
    private static object? Valeur(string sql)
    {
        using var connexion = Database.OuvreConnexion();
        using var commande = connexion.CreateCommand();
        commande.CommandText = sql;
        return commande.ExecuteScalar();
    }

    private static void Executer(string sql)
    {
        using var connexion = Database.OuvreConnexion();
        using var commande = connexion.CreateCommand();
        commande.CommandText = sql;
        commande.ExecuteNonQuery();
    }

    [Fact]
    public void Cree_une_base_chiffree_que_le_schema_et_la_migration_rejouent_sans_perte()
    {
        Database.Initialiser();
        Database.MigrerSchema();
        new TiersRepository().Enregistrer(new Models.Tiers { Libelle = "ACME" });

        // Running both steps a second time must neither fail nor lose the ACME row written between
        // the two runs.
        Database.Initialiser();
        Database.MigrerSchema();

        Assert.Equal(1L, Valeur("SELECT COUNT(*) FROM TIERS"));
        // Tables whose names start with "sqlite_" are SQLite's own, so only the application's
        // tables are counted.
        Assert.Equal(22L, Valeur("SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite_%'"));
        // Sans le code, le fichier n'est pas lisible.
        Assert.DoesNotContain("SQLite format 3", File.ReadAllText(Database.CheminFichier).Substring(0, 16));
    }

    [Fact]
    public void Verifie_le_code_d_acces_bon_mauvais_ou_vide()
    {
        Database.Initialiser();
        // Pooled connections left by Initialiser are cleared, so each VerifierCode call opens a
        // new connection with the code it is given.
        SqliteConnection.ClearAllPools();

        Assert.True(Database.VerifierCode(Code));
        Assert.False(Database.VerifierCode("autre"));
        Assert.False(Database.VerifierCode(""));
    }

    [Fact]
    public void Migre_une_ancienne_base_vers_le_schema_en_gardant_ses_lignes()
    {
        // Une base d'avant : une colonne manque, une table porte une clé étrangère,
        // DIALOGUE_CONFIG a encore ses anciens noms de colonnes.
        Executer("""
            CREATE TABLE TIERS (IDTIERS INTEGER PRIMARY KEY, TYPE TEXT NOT NULL DEFAULT '', LIBELLE TEXT NOT NULL DEFAULT '',
                                ADRESSE TEXT, COMMENTAIRE TEXT, CREATION_DH TEXT NOT NULL DEFAULT '', MODIF_DH TEXT);
            INSERT INTO TIERS (IDTIERS, TYPE, LIBELLE, CREATION_DH) VALUES (4, 'T_ESN', 'ACME', '2024-01-01 00:00:00');
            CREATE TABLE CONTACT (IDCONTACT INTEGER PRIMARY KEY, IDLIAISON INTEGER REFERENCES TIERS (IDTIERS), NOM TEXT);
            INSERT INTO CONTACT (IDCONTACT, IDLIAISON, NOM) VALUES (9, 4, 'Martin');
            CREATE TABLE DIALOGUE_CONFIG (CODE TEXT, LIBELLE TEXT, VALEUR TEXT, DH_CREATION TEXT, DH_MODIF TEXT);
            INSERT INTO DIALOGUE_CONFIG VALUES ('EXPORT_DOSSIER_DU_JOUR', 'Export', '1', '2024-01-01 00:00:00', NULL);
            """);

        // Initialiser and MigrerSchema now run over the old tables built above rather than over an
        // empty file.
        Database.Initialiser();
        Database.MigrerSchema();

        // The missing column has been added, and the row that existed before reads it as null or
        // empty.
        Assert.Equal("", Valeur("SELECT DELAI_REGLEMENT FROM TIERS WHERE IDTIERS = 4") as string ?? "");
        // The foreign key on CONTACT is gone after migration, and the contact row that used it can
        // still be read.
        Assert.Equal(0L, Valeur("SELECT COUNT(*) FROM pragma_foreign_key_list('CONTACT')"));
        Assert.Equal("Martin", new ContactRepository().TrouveParId(9)?.Nom);
        // The old DH_CREATION value now sits in CREATION_DH, so the renamed columns kept their
        // data.
        Assert.Equal("2024-01-01 00:00:00", Valeur("SELECT CREATION_DH FROM DIALOGUE_CONFIG"));
        Assert.True(new DialogueConfigRepository().Lire("EXPORT_DOSSIER_DU_JOUR"));
    }

    [Fact]
    public void L_amorcage_rejoue_ne_double_rien()
    {
        Database.Initialiser();
        Amorcage.SemerListesParDefaut();
        var avant = (Valeur("SELECT COUNT(*) FROM PARAM"), Valeur("SELECT COUNT(*) FROM CONFIG_CHARGE"), Valeur("SELECT COUNT(*) FROM TODO_ETAPE"));

        Amorcage.SemerListesParDefaut();

        // A non-zero count for CONFIG_CHARGE keeps the equality below from passing merely because
        // nothing was seeded.
        Assert.NotEqual(0L, avant.Item2);
        Assert.Equal(avant, (Valeur("SELECT COUNT(*) FROM PARAM"), Valeur("SELECT COUNT(*) FROM CONFIG_CHARGE"), Valeur("SELECT COUNT(*) FROM TODO_ETAPE")));
    }
}

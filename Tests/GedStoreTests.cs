/*
 * Tests of GedStore on its own, outside BaseDeTest. Each test gets its own temporary folder
 * holding an encrypted ged_files.db, opened with the key "secret" and the application
 * "MesMissions". A file is attached to a pair of table name and record id. Some tests open raw
 * Sqlite connections with the same password to set up states directly in GED_LIEN or GED_MODULE.
 */
using GedFiles;
using Microsoft.Data.Sqlite;

namespace MesMissions.Tests;

/// <summary>La GED chiffrée (part 001), telle que le programme s'en sert pour les fichiers joints.</summary>
public sealed class GedStoreTests : IDisposable
{
    private readonly string _dossier = Path.Combine(Path.GetTempPath(), "ged-" + Guid.NewGuid().ToString("N"));
    private readonly GedStore _ged;

    public GedStoreTests()
    {
        Directory.CreateDirectory(_dossier);
        // Arguments are the database path, the encryption key and the application name.
        // Initialiser runs before any test uses the store.
        _ged = new GedStore(Path.Combine(_dossier, "ged_files.db"), "secret", "MesMissions");
        _ged.Initialiser();
    }

    public void Dispose()
    {
        // Pooled connections are cleared before the folder is deleted, because an open connection
        // can keep the database file locked.
        SqliteConnection.ClearAllPools();
        Directory.Delete(_dossier, true);
    }

    private string Fichier(string nom, string texte)
    {
        var chemin = Path.Combine(_dossier, nom);
        File.WriteAllText(chemin, texte);
        return chemin;
    }

    [Fact]
    public void Ajoute_compte_extrait_remplace_et_supprime_un_fichier_d_une_fiche()
    {
        // The title and extension come from the source file name, and the MIME type from its
        // extension. A second file on record 8 makes the per-record counts meaningful.
        var fichier = _ged.Ajouter("MISSION", "7", Fichier("devis.pdf", "version 1"));
        _ged.Ajouter("MISSION", "8", Fichier("autre.txt", "x"));

        Assert.Equal(("devis", ".pdf", "application/pdf"), (fichier.Titre, fichier.Extension, fichier.TypeMime));
        Assert.Equal(1, _ged.Compter("MISSION", "7"));
        Assert.Equal(new Dictionary<string, int> { ["7"] = 1, ["8"] = 1 }, _ged.CompterParFiche("MISSION"));
        Assert.Equal("devis", Assert.Single(_ged.Lister("MISSION", "7")).Titre);

        // Remplacer keeps the file's Id and swaps its content, so extracting by the same Id must
        // give the second version.
        _ged.Remplacer(fichier.Id, Fichier("devis2.pdf", "version 2"));
        var extrait = Path.Combine(_dossier, "extrait.pdf");
        _ged.ExtraireVers(fichier.Id, extrait);
        Assert.Equal("version 2", File.ReadAllText(extrait));

        _ged.Supprimer(fichier.Id);
        Assert.Equal(0, _ged.Compter("MISSION", "7"));
        Assert.Null(_ged.Trouver(fichier.Id));
    }

    [Fact]
    public void Un_fichier_rattache_a_deux_fiches_ne_part_qu_avec_son_dernier_lien()
    {
        var fichier = _ged.Ajouter("TIERS", "1", Fichier("kbis.pdf", "k"));
        // Le second rattachement, posé comme le fait la GED pour une autre application.
        using (var connexion = new SqliteConnection(new SqliteConnectionStringBuilder
               { DataSource = _ged.CheminBase, Password = "secret" }.ToString()))
        {
            connexion.Open();
            using var commande = connexion.CreateCommand();
            // GED_LIEN holds a single row at this point, so this adds exactly one link, from the
            // same file to CONTACT record 2.
            commande.CommandText = "INSERT INTO GED_LIEN SELECT ID_FICHIER, APPLICATION, 'CONTACT', '2', CREATION_DH FROM GED_LIEN";
            commande.ExecuteNonQuery();
        }

        // Removing the TIERS link deletes no file while the CONTACT link remains. Removing the
        // last link deletes it, and SupprimerPourFiche returns 1.
        Assert.Equal(0, _ged.SupprimerPourFiche("TIERS", "1"));
        Assert.NotNull(_ged.Trouver(fichier.Id));
        Assert.Equal(1, _ged.SupprimerPourFiche("CONTACT", "2"));
        Assert.Null(_ged.Trouver(fichier.Id));
    }

    [Fact]
    public void Change_la_cle_puis_l_ancienne_ne_lit_plus_et_la_sauvegarde_garde_la_nouvelle()
    {
        _ged.Ajouter("EVENTX", "3", Fichier("cr.txt", "compte rendu"));
        _ged.ChangerCle("nouveau");

        // A new store opened with the old key fails with a SqliteException, while the new key
        // still reads the one file.
        Assert.ThrowsAny<SqliteException>(() => new GedStore(_ged.CheminBase, "secret", "MesMissions").CompterFichiers());
        Assert.Equal(1, new GedStore(_ged.CheminBase, "nouveau", "MesMissions").CompterFichiers());

        var copie = Path.Combine(_dossier, "sauvegarde.db");
        _ged.Sauvegarder(copie);
        Assert.Equal(1, new GedStore(copie, "nouveau", "MesMissions").Compter("EVENTX", "3"));
        // A second backup to a path that already exists throws IOException instead of overwriting
        // the copy.
        Assert.Throws<IOException>(() => _ged.Sauvegarder(copie));
    }

    [Fact]
    public void Refuse_une_base_d_un_schema_plus_recent()
    {
        using (var connexion = new SqliteConnection(new SqliteConnectionStringBuilder
               { DataSource = _ged.CheminBase, Password = "secret" }.ToString()))
        {
            connexion.Open();
            using var commande = connexion.CreateCommand();
            // The recorded schema version is raised to 9, and pools are cleared so that
            // Initialiser reopens the file. It must refuse the file and report 9 as
            // VersionTrouvee.
            commande.CommandText = "UPDATE GED_MODULE SET VALEUR = '9' WHERE CLE = 'VERSION_SCHEMA'";
            commande.ExecuteNonQuery();
        }
        SqliteConnection.ClearAllPools();

        Assert.Equal(9, Assert.Throws<GedVersionException>(() => _ged.Initialiser()).VersionTrouvee);
    }
}

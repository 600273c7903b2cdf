/*
 * Exercises the settings side of the application against the per-test database, document store and
 * access code that BaseDeTest supplies through Dossier, Code and Ged. The tests cover exporting to
 * a folder and importing into a fresh database, re-keying the database and attached files with a
 * new access code, and keeping codes unique within a parameter list. They also cover style
 * ordering and CSS output, launching an external tool with expanded tokens, reading the schema,
 * and refusing a licence key signed by a foreign private key. Two tests change process-wide state:
 * the current directory and an environment variable, which the licence test restores in its
 * finally block.
 */
using System.Diagnostics;
using GedFiles;
using MesMissions.Core;
using MesMissions.Data;
using MesMissions.Models;
using Microsoft.Data.Sqlite;

namespace MesMissions.Tests;

/// <summary>Paramétrage : code d'accès, listes de codes, styles, outils externes, base de données, licences.</summary>
public sealed class ParametrageTests : BaseDeTest
{
    /// <summary>
    /// Stores the text as UTF-8 in a file named devis.txt attached to the mission with that id. The
    /// stream is disposed as soon as Ajouter returns, so Ajouter has to read it before then.
    /// </summary>
    private static void JoindreFichier(long idMission, string texte)
    {
        using var flux = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(texte));
        Ged.Store.Ajouter(Ged.Mission, Ged.Id(idMission), flux, "devis.txt");
    }

    [Fact]
    public void Un_export_se_reimporte_dans_une_base_neuve_avec_ses_fichiers_joints()
    {
        // The ORIGINE entry gives the mission's OrigineCode an existing target, and it lets the
        // test check that parameters come back with the import as well as missions.
        new ParametreRepository().Ecrire("ORIGINE", "SALON", "Salon professionnel");
        // The label mixes guillemets and accented letters, so the comparison after the import also
        // checks that the text survives the export format unchanged.
        var mission = new Mission
        {
            Libelle = "Refonte « été » du SI", Statut = "S_Attente", OrigineCode = "SALON",
            DateDemarrage = new DateTime(2025, 3, 17), TjmDonne = 640, DetailMission = "<p>Détail</p>"
        };
        var idMission = new MissionRepository().Enregistrer(mission);
        new StyleHtmlRepository().Enregistrer(new StyleHtml { Libelle = "Alerte", Gras = true, Interligne = 1.5m });
        JoindreFichier(idMission, "contenu joint");

        // NombreFichiers counts the attached files written by the export; the one file comes from
        // JoindreFichier just above.
        var export = ExportJson.ExporterDossier(Path.Combine(Dossier, "exports"));
        Assert.Equal(1, export.NombreFichiers);
        // The export carries its own document store under SauvegardeFichiers, opened with the same
        // access code. Counting inside it proves the attached file was copied into the export.
        var sauvegarde = new GedStore(Path.Combine(export.Dossier, export.SauvegardeFichiers), Code, Ged.Application);
        Assert.Equal(1, sauvegarde.Compter(Ged.Mission, Ged.Id(idMission)));

        // Une base neuve, dans un autre dossier, puis l'import du dossier exporté.
        var neuve = Path.Combine(Dossier, "neuve");
        Directory.CreateDirectory(neuve);
        // The database initialised next is a new, empty one, as the null lookup below confirms.
        Directory.SetCurrentDirectory(neuve);
        // Clearing the pools closes pooled connections to the previous database, so none of them
        // can be reused for the new one.
        SqliteConnection.ClearAllPools();
        Database.Initialiser();
        Database.MigrerSchema();
        // The new base must not already hold the mission; otherwise the checks after the import
        // would prove nothing.
        Assert.Null(new MissionRepository().TrouveParId(idMission));

        var import = ImportJson.ImporterDossier(export.Dossier);

        // Erreur is passed as the assertion message, so a failed import shows its reason.
        Assert.True(import.Succes, import.Erreur);
        // The mission is looked up with the id from the old base, so the import keeps the original
        // identifiers.
        var relue = new MissionRepository().TrouveParId(idMission)!;
        Assert.Equal((mission.Libelle, mission.Statut, mission.DateDemarrage, mission.TjmDonne, mission.DetailMission),
            (relue.Libelle, relue.Statut, relue.DateDemarrage, relue.TjmDonne, relue.DetailMission));
        Assert.Equal("Salon professionnel", new ParametreRepository().Lire("ORIGINE", "SALON"));
        // Single also fails if the import duplicated the style or left another one behind.
        var style = Assert.Single(new StyleHtmlRepository().ListerTout());
        Assert.Equal(("Alerte", true, 1.5m), (style.Libelle, style.Gras, style.Interligne));
    }

    [Fact]
    public void ChangerCode_rechiffre_la_base_et_les_fichiers_joints()
    {
        // The file is attached to id 3 with no mission row, which is enough for the store to count
        // it.
        JoindreFichier(3, "avant le changement");

        Database.ChangerCode("nouveau code");

        Assert.False(Database.VerifierCode(Code));
        Assert.True(Database.VerifierCode("nouveau code"));
        // Opening the store with the new code finds the file, so the store was re-encrypted along
        // with the database.
        Assert.Equal(1, new GedStore(Ged.Chemin, "nouveau code", Ged.Application).Compter(Ged.Mission, "3"));
        // Under the old code, reading the store fails with a SqliteException instead of returning
        // a count.
        Assert.Throws<SqliteException>(() => new GedStore(Ged.Chemin, Code, Ged.Application).Compter(Ged.Mission, "3"));
        // The shared Ged helper keeps working after the change, so it now uses the new code.
        Assert.Equal(1, Ged.Compter(Ged.Mission, 3));
    }

    [Fact]
    public void Un_code_deja_present_dans_la_liste_est_refuse()
    {
        var parametres = new ParametreRepository();
        var idSalon = parametres.Enregistrer(0, "ORIGINE", "SALON", "Salon");
        var idReseau = parametres.Enregistrer(0, "ORIGINE", "RESEAU", "Réseau");

        // Enregistrer with id 0 creates an entry. A code already present in the same list yields 0
        // instead of a new id.
        Assert.Equal(0, parametres.Enregistrer(0, "ORIGINE", "SALON", "Autre salon"));
        // Renaming RESEAU to an existing code of the list returns false.
        Assert.False(parametres.Renommer(idReseau, "SALON", "Réseau"));
        // Neither refused call altered the existing rows: SALON keeps its label and RESEAU keeps
        // its code.
        Assert.Equal("Salon", parametres.LireParId(idSalon, out _));
        Assert.Equal("RESEAU", parametres.Lister("ORIGINE").Single(p => p.IdParam == idReseau).Code);
    }

    [Fact]
    public void Les_styles_se_lisent_dans_l_ordre_du_ruban()
    {
        var depot = new StyleHtmlRepository();
        var titre = depot.Enregistrer(new StyleHtml { Libelle = "Titre", Taille = 14, Couleur = "#336699" });
        var note = depot.Enregistrer(new StyleHtml { Libelle = "Note", Italique = true, CouleurFond = "#FFEECC" });
        // Without an explicit order, styles come back in creation order.
        Assert.Equal(["Titre", "Note"], depot.ListerTout().Select(s => s.Libelle));

        // Swapping the order values 2 and 1 reverses the list that the ribbon reads.
        depot.MettreAJourOrdre(titre, 2);
        depot.MettreAJourOrdre(note, 1);
        Assert.Equal(["Note", "Titre"], depot.ListerTout().Select(s => s.Libelle));
        // Css only emits the properties that are set: Taille 14 gives "font-size:14pt;" and
        // Couleur gives "color:#336699;". Nothing is written for the unset flags.
        Assert.Equal("font-size:14pt;color:#336699;", depot.TrouveParId(titre)!.Css());

        depot.Supprimer(note);
        Assert.Equal([titre], depot.ListerTout().Select(s => s.IdStyleHtml));
    }

    [Fact]
    public void Un_outil_externe_recoit_ses_arguments_et_ses_jetons()
    {
        // The script writes each argument on its own line into a temporary file and then renames
        // it to sortie. The output file therefore only appears once it is complete, and the
        // polling loop never reads it half written.
        var script = Path.Combine(Dossier, "outil.sh");
        var sortie = Path.Combine(Dossier, "arguments.txt");
        File.WriteAllText(script, "#!/bin/sh\nfor a in \"$@\"; do printf '%s\\n' \"$a\"; done > \"$0.tmp\"\nmv \"$0.tmp\" \""
            + sortie + "\"\n");
        // The script is made executable so that it can be started directly as the tool's program.
        Process.Start("chmod", "+x \"" + script + "\"")!.WaitForExit();
        var outil = new OutilExterne
        {
            Libelle = "Trace", Chemin = script,
            Arguments = "{DATE} \"deux mots\" C:\\dossier\\x $HOME \"\" {BASE}"
        };

        // An empty string from Lancer means the tool was started; the date given replaces {DATE}.
        Assert.Equal("", LanceurOutil.Lancer(outil, new DateTime(2025, 6, 30)));

        // The tool runs on its own, so the test polls for up to ten seconds, every 50 ms, until
        // the output appears.
        var attente = Stopwatch.StartNew();
        while (!File.Exists(sortie) && attente.Elapsed < TimeSpan.FromSeconds(10)) Thread.Sleep(50);
        // {DATE} becomes 20250630 for 30 June 2025. The quoted phrase stays one argument,
        // backslashes are kept, $HOME is passed literally and the empty quotes give an empty
        // argument. {BASE} becomes the database file in the test folder.
        Assert.Equal(["20250630", "deux mots", "C:\\dossier\\x", "$HOME", "", Path.Combine(Dossier, "MesMissions.db")],
            File.ReadAllLines(sortie));

        outil.Chemin = Path.Combine(Dossier, "absent.sh");
        // A missing program gives back a message starting with "Programme introuvable" rather than
        // an exception.
        Assert.StartsWith("Programme introuvable", LanceurOutil.Lancer(outil));
    }

    [Fact]
    public void StructureBdd_lit_les_colonnes_et_les_cles_etrangeres()
    {
        using (var connexion = Database.OuvreConnexion())
        using (var commande = connexion.CreateCommand())
        {
            // This extra table has exactly one foreign key, to MISSION, so that reading the links
            // can be checked.
            commande.CommandText = "CREATE TABLE ZZ_LIEN (ID INTEGER PRIMARY KEY, "
                + "IDMISSION INTEGER NOT NULL REFERENCES MISSION(IDMISSION), NOTE TEXT)";
            commande.ExecuteNonQuery();
        }

        var tables = StructureBdd.Lire();

        var style = tables.Single(t => t.Nom == "STYLE_HTML");
        Assert.Contains(style.Colonnes, c => c is { Nom: "IDSTYLE_HTML", ClePrimaire: true, Type: TypeDonnee.Entier });
        Assert.Contains(style.Colonnes, c => c is { Nom: "INTERLIGNE", Type: TypeDonnee.Numerique });
        Assert.Contains(style.Colonnes, c => c is { Nom: "CREATION_DH", NonNull: true, Type: TypeDonnee.Texte });
        var lien = tables.Single(t => t.Nom == "ZZ_LIEN");
        // NbLiens counts the table's foreign keys: one here.
        Assert.Equal(1, lien.NbLiens);
        Assert.Equal("MISSION", lien.Colonnes.Single(c => c.CleEtrangere).TableReferencee);
        // SQLite's internal tables are left out of the result.
        Assert.DoesNotContain(tables, t => t.Nom.StartsWith("sqlite_"));
    }

    [Fact]
    public void Une_cle_signee_par_une_autre_cle_privee_est_refusee()
    {
        // The previous value is saved so the finally block can restore it for the other tests.
        var ancienne = Environment.GetEnvironmentVariable(GenerationLicence.VariableEnvironnement);
        Environment.SetEnvironmentVariable(GenerationLicence.VariableEnvironnement, Path.Combine(Dossier, "autre.pem"));
        try
        {
            // A new private key is created at the test path; it is not the software's key, so
            // AccordeeAuLogiciel is false.
            GenerationLicence.CreerClePriveeSiAbsente();
            Assert.False(GenerationLicence.AccordeeAuLogiciel());
            // The content is signed with that foreign key for this database's number, valid for
            // one year.
            var cle = GenerationLicence.Signer(
                new ContenuLicence("Intrus", IdentiteBase.Numero(), DateTime.Today.AddYears(1)));

            Assert.False(CleLicence.Lire(cle).Signee);
            // Registering the key returns an error message instead of throwing, and leaves the
            // application in evaluation mode.
            Assert.Equal("Licence invalide : la clé n'a pas été reconnue.", SecuriteLicence.Enregistrer(cle));
            Assert.True(ModeEvaluation.Actif);
        }
        finally
        {
            Environment.SetEnvironmentVariable(GenerationLicence.VariableEnvironnement, ancienne);
        }
    }
}

/*
 * Tests the pieces shared by the screens: a three-level sort that goes through its text form, the
 * HTML editor and its ribbon, a confirmation dialog that can be kept answered, copies of attached
 * files edited outside and saved back, and links opened through xdg-open. The UI tests drive real
 * WinForms controls and find their children with Enfants from BaseDeTest. The link test replaces
 * xdg-open by putting a script first in PATH.
 */
using MesMissions.Controls;
using MesMissions.Data;
using MesMissions.Forms;
using MesMissions.Ui;

namespace MesMissions.Tests;

/// <summary>Les pièces communes des écrans : tri multi-niveaux, éditeur HTML, confirmations gardées, fichiers joints.</summary>
public sealed class PiecesCommunesTests : BaseDeTest
{
    private sealed record Ligne(string Client, int Tjm, string Ville);

    [Fact]
    public void Le_tri_a_trois_niveaux_se_garde_en_texte_et_se_relit_a_l_identique()
    {
        // The levels are serialised and read back before use, so the sort below runs on what the
        // text form preserved.
        var niveaux = Tri.Deserialiser(Tri.Serialiser(
            [new NiveauTri("Client"), new NiveauTri("Tjm", Ascendant: false), new NiveauTri("Ville")]));
        // Each level name maps to the key extracted from a row; text columns go through
        // CleTri.Texte.
        var cles = new Dictionary<string, Func<Ligne, IComparable>>
        {
            ["Client"] = l => CleTri.Texte(l.Client), ["Tjm"] = l => l.Tjm, ["Ville"] = l => CleTri.Texte(l.Ville),
        };
        Ligne[] lignes = [new("b", 500, "Lyon"), new("a", 500, "Paris"), new("a", 600, "Nice"), new("a", 500, "Lille")];

        var triees = Tri.Appliquer(lignes, niveaux, cles);

        // Client ascending puts the three "a" rows before Lyon. Among them, Tjm descending puts
        // 600 (Nice) first. Of the 500 rows, Ville ascending puts Lille before Paris.
        Assert.Equal(["Nice", "Lille", "Paris", "Lyon"], triees.Select(l => l.Ville));
    }

    [Fact]
    public void L_editeur_garde_le_html_recu_et_son_ruban_entoure_la_selection()
    {
        using var editeur = new HtmlEditor();
        editeur.Html = "<p>Un essai</p>";
        // Trim tolerates whitespace that the editor adds around the HTML.
        Assert.Equal("<p>Un essai</p>", editeur.Html.Trim());

        var saisie = Enfants<TextBox>(editeur).Single();
        // The text box shows the HTML source. Offsets 6 to 10 of "<p>Un essai</p>" cover "essai",
        // the word the G button wraps.
        saisie.Select(6, 5);
        Enfants<ToolStrip>(editeur).Single().Items.Cast<ToolStripItem>().First(b => b.Text == "G").PerformClick();

        Assert.Equal("<p>Un <b>essai</b></p>", editeur.Html.Trim());
    }

    [Fact]
    public void Une_confirmation_gardee_n_est_plus_demandee()
    {
        int questions = 0;
        // Demander shows a modal dialog, and the timer answers it on the UI thread while the
        // dialog pumps messages. Ticks with no open dialog do nothing.
        using var minuterie = new System.Windows.Forms.Timer { Interval = 50 };
        minuterie.Tick += (_, _) =>
        {
            var fenetre = Application.OpenForms.OfType<DialogueConfirmationForm>().FirstOrDefault();
            if (fenetre is null) return;
            questions++;
            // Ticking the box keeps the answer under TEST_CODE, then Oui closes the dialog.
            Enfants<CheckBox>(fenetre).Single().Checked = true;
            Enfants<Button>(fenetre).Single(b => b.Text == "Oui").PerformClick();
        };
        minuterie.Start();

        Assert.True(DialogueConfirmationForm.Demander(null!, "TEST_CODE", "Essai", "Titre", "On y va ?"));
        // The second call returns true without showing a dialog, so only one question is counted.
        Assert.True(DialogueConfirmationForm.Demander(null!, "TEST_CODE", "Essai", "Titre", "On y va ?"));
        Assert.Equal(1, questions);
    }

    [Fact]
    public void Un_fichier_joint_ouvert_et_modifie_est_retrouve_puis_remis_dans_sa_fiche()
    {
        // The working copies go under the test folder.
        CopiesFichiers.Racine = Path.Combine(Dossier, "copies");
        var source = Path.Combine(Dossier, "devis.txt");
        File.WriteAllText(source, "v1");
        var fichier = Ged.Store.Ajouter(Ged.Mission, Ged.Id(3), source);
        Assert.Equal(1, Ged.Compter(Ged.Mission, 3));

        // lancer: false creates the copy and returns its path without starting a program.
        var copie = CopiesFichiers.Ouvrir(fichier, lancer: false);
        Assert.Empty(CopiesFichiers.Modifiees());
        File.WriteAllText(copie, "v2");
        // The modification time is pushed a minute later so the copy is seen as changed since it
        // was made.
        File.SetLastWriteTimeUtc(copie, DateTime.UtcNow.AddMinutes(1));

        // Exactly one modified copy is listed, and Enregistrer puts it back into the store.
        CopiesFichiers.Enregistrer(Assert.Single(CopiesFichiers.Modifiees()));

        var extrait = Path.Combine(Dossier, "extrait.txt");
        Ged.Store.ExtraireVers(fichier.Id, extrait);
        Assert.Equal("v2", File.ReadAllText(extrait));
        // Once saved, the copy no longer counts as modified.
        Assert.Empty(CopiesFichiers.Modifiees());
        // SupprimerPourFiche returns the number of files it removed for the record.
        Assert.Equal(1, Ged.SupprimerPourFiche(Ged.Mission, 3));
        Assert.Equal(0, Ged.Compter(Ged.Mission, 3));
    }

    [Fact]
    public void Un_lien_ouvert_parvient_a_xdg_open_du_path_intact()
    {
        var journal = Path.Combine(Dossier, "ouvert.txt");
        // The fake xdg-open writes its first argument to a temporary file and renames it, so the
        // file only appears complete.
        File.WriteAllText(Path.Combine(Dossier, "xdg-open"), $"#!/bin/sh\nprintf '%s' \"$1\" > {journal}.tmp && mv {journal}.tmp {journal}\n");
        System.Diagnostics.Process.Start("chmod", "+x " + Path.Combine(Dossier, "xdg-open")).WaitForExit();
        var chemins = Environment.GetEnvironmentVariable("PATH");
        // Prepending the test folder makes this script the xdg-open that is found first; PATH is
        // restored right after the call.
        Environment.SetEnvironmentVariable("PATH", Dossier + ":" + chemins);
        try { MesMissions.Core.Outils.OuvreLien("https://exemple.fr/carte?q=Lyon&z=12#vue"); }
        finally { Environment.SetEnvironmentVariable("PATH", chemins); }

        // The link is opened asynchronously, so the test waits up to 100 × 50 ms, that is five
        // seconds.
        for (var essai = 0; essai < 100 && !File.Exists(journal); essai++) Thread.Sleep(50);
        // The query string and fragment, with ? & and #, reach the program unchanged as a single
        // argument.
        Assert.Equal("https://exemple.fr/carte?q=Lyon&z=12#vue", File.ReadAllText(journal));
    }
}

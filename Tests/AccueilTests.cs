/*
 * Tests of the home screen drive the real repositories and forms against the fresh database that
 * BaseDeTest builds for each test. Dashboard tests host a TableauBord in a shown window through
 * Heberger, then read a tile's text lines through Tuile and Textes. Licence tests build keys in
 * the right format but signed with a private key generated on the spot, so the refusal can only
 * come from the signature check. Dialogs that the code under test opens modally are answered
 * through QuandOuverte, which is armed before the blocking call so that its timer can act inside
 * the modal loop.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using MesMissions.Core;
using MesMissions.Data;
using MesMissions.Forms;
using MesMissions.Models;
using MesMissions.Ui;
using MesMissions.Ui.Controls;
using Microsoft.Win32;

namespace MesMissions.Tests;

/// <summary>L'accueil : le tableau de bord, la clé de licence, les bornes d'évaluation et le verrouillage.</summary>
public sealed class AccueilTests : BaseDeTest
{
    /// <summary>
    /// The French culture builds the expected group separator of the total: 1200 formatted with
    /// "N0" here, so the assertion does not depend on the machine's culture.
    /// </summary>
    private static readonly CultureInfo Fr = CultureInfo.GetCultureInfo("fr-FR");

    // ---- Tableau de bord ----

    [Fact]
    public void Le_tableau_de_bord_compte_missions_en_attente_relances_dues_et_CA_du_mois()
    {
        // Two missions are waiting and one is in progress, which gives the expected "2" on the
        // waiting tile; their ids also carry the events, time entries and forecasts below.
        var missions = new MissionRepository();
        long attenteA = missions.Enregistrer(new Mission { Libelle = "A", Statut = "S_Attente", TjmValide = 500, TjmDonne = 450 });
        long attenteB = missions.Enregistrer(new Mission { Libelle = "B", Statut = "S_Attente", TjmDonne = 400 });
        long enCours = missions.Enregistrer(new Mission { Libelle = "C", Statut = "S_EnCours", TjmDonne = 600 });

        // Relances : dues d'ici trois jours (même en retard) ; ni plus tard, ni d'une autre action.
        var evenements = new EvenementRepository();
        // Of these four events, only the reminders at -5 and +2 days should count, which gives the
        // "2" expected on the reminders tile.
        foreach (var (jours, action) in new[] { (-5, "A_Relancer"), (2, "A_Relancer"), (10, "A_Relancer"), (0, "A_Appeler") })
            evenements.Enregistrer(new Evenement { IdMission = attenteA, EventDate = DateTime.Today.AddDays(jours), EventType = action });

        // CA du mois : un jour ouvré du mois ; 7 h validées sur A (500), 3 h 30 non validées sur C (0,5 × 600),
        // une prévision sur B ce jour-là (400) ; celle de A est déjà pointée et ne compte pas deux fois.
        var jour = Enumerable.Range(0, 31).Select(i => new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1).AddDays(i))
            .First(d => !OutilsDate.EstFerie(d) && !OutilsDate.EstWeekEnd(d));
        // The validated entry on A is 9:00 to 16:00, seven hours. The unvalidated entry on C is
        // 9:00 to 12:30, half of the 600 day rate.
        var pointages = new PointageRepository();
        pointages.Enregistrer(new Pointage { IdMission = attenteA, Libelle = "Dev", Date = jour, HeureDebut = new(9, 0, 0), HeureFin = new(16, 0, 0), Valide = true });
        pointages.Enregistrer(new Pointage { IdMission = enCours, Libelle = "Revue", Date = jour, HeureDebut = new(9, 0, 0), HeureFin = new(12, 30, 0) });
        var previsions = new PrevisionRepository();
        foreach (var id in new[] { attenteA, attenteB })
            previsions.Enregistrer(new Prevision { IdMission = id, Type = "P_Mission", DateDebut = jour, DateFin = jour });

        // The pair is the validated amount and the total: 500 from A, then 500 + 300 (C) + 400
        // (B's forecast) = 1200, with A's forecast left out.
        Assert.Equal((500m, 1200m), new TableauBordRepository().CaPrevisionnelMois(DateTime.Today));
        using var fenetre = Heberger(out var tableau);
        Assert.Equal(["2"], Textes(tableau, "Missions en attente"));
        Assert.Equal(["2"], Textes(tableau, "Relances à effectuer"));
        // The first line of the CA tile is skipped. The next two lines must show the validated
        // amount and the total in French number format.
        Assert.Equal(["500 €", "total " + 1200.ToString("N0", Fr) + " €"], Textes(tableau, "CA prévisionnel").Skip(1));
    }

    [Fact]
    public void Une_tuile_masquee_dans_les_reglages_le_reste_au_rechargement_et_la_date_porte_la_semaine_ISO()
    {
        // The hidden state is stored as a parameter and Configuration is reloaded before hosting,
        // so the tile reads it from the settings as at startup.
        new ParametreRepository().Ecrire(Configuration.TypeParam, "TDB_MISSIONS_EN_ATTENTE", "0");
        Configuration.Charger();

        using var fenetre = Heberger(out var tableau);
        // Heberger has already reloaded once. This second Recharger checks that a reload does not
        // bring the masked tile back.
        tableau.Recharger();

        Assert.False(Tuile(tableau, "Missions en attente").Visible);
        Assert.True(Tuile(tableau, "Relances à effectuer").Visible);
        // The third line of the date tile carries the ISO 8601 week number, which can differ from
        // a plain week count around the turn of the year.
        Assert.Equal("S. " + ISOWeek.GetWeekOfYear(DateTime.Today), Textes(tableau, "Date du jour")[2]);
    }

    // ---- Licence ----

    [Fact]
    public void En_evaluation_la_tuile_Version_demande_la_licence_et_une_cle_d_une_autre_signature_est_refusee_a_l_ecran()
    {
        // With no licence recorded, the second line of the Version tile shows the evaluation text.
        using var fenetre = Heberger(out var tableau);
        Assert.Equal("Version d'évaluation", Textes(tableau, "Version")[1]);
        var demandee = false;
        tableau.LicenceDemandee += (_, _) => demandee = true;
        // The click goes through Cliquer because OnMouseClick is protected. The assertion then
        // shows that the tile raises LicenceDemandee.
        Cliquer(Tuile(tableau, "Version"));
        Assert.True(demandee);

        // La saisie de la tuile : la clé, bien formée mais signée d'une autre clé privée, est refusée avec sa raison.
        string erreur = "", champ = "";
        var restee = false;
        // This is armed before SaisirLicence, which shows the entry form modally. Inside it, a
        // second handler waits for the message box: its filter leaves out the entry form and the
        // main window, and it is armed before PerformClick because the click blocks while the box
        // is open.
        QuandOuverte<SaisieValeurForm>(saisie =>
        {
            var saisi = Enfants<ChampTexte>(saisie).Single();
            saisi.Texte = CleSigneeAilleurs(IdentiteBase.Numero(), DateTime.Today.AddYears(1));
            QuandOuverte<Form>(boite => { erreur = boite.Text; boite.Close(); }, f => f is not SaisieValeurForm && f != fenetre);
            ((IButtonControl)saisie.AcceptButton).PerformClick();
            // The field error and Visible are read before closing, to show that the entry form
            // stays open with the reason under the field after a refused key.
            champ = saisi.Erreur;
            restee = saisie.Visible;
            saisie.Close();
        });
        FenetrePrincipale.SaisirLicence(fenetre, tableau);

        // The box's caption, the field message and the unchanged evaluation mode together show
        // that a wrongly signed key changes nothing.
        Assert.Equal("Clé de licence", erreur);
        Assert.Equal("Licence invalide : la clé n'a pas été reconnue.", champ);
        Assert.True(restee);
        Assert.True(ModeEvaluation.Actif);
    }

    [Fact]
    public void Une_cle_mal_formee_ou_deposee_dans_les_parametres_sans_bonne_signature_ne_leve_pas_l_evaluation()
    {
        // Each of these malformed strings gets the same refusal text from Enregistrer.
        foreach (var cle in new[] { "ABCD-1234", "MML1.abc", "MML2.QQ==.QQ==", "MML1.pas base64.QQ==", "MML1.TU1MMXx4fHl8MjA5OTAxMDE=.QQ==" })
            Assert.Equal("Licence invalide : la clé n'a pas été reconnue.", SecuriteLicence.Enregistrer(cle));

        // Ni un paramètre écrit à la main, ni une date lointaine ne passent la signature.
        new ParametreRepository().Ecrire(SecuriteLicence.TypeParam, SecuriteLicence.CleParam,
            CleSigneeAilleurs(IdentiteBase.Numero(), new DateTime(2099, 1, 1)));
        // A well-formed key written straight into the parameters, even with a distant expiry, is
        // not returned when read back. The signature is therefore checked on reading, not only on
        // entry.
        Assert.Null(SecuriteLicence.LicenceEnregistree());
        Assert.True(ModeEvaluation.Actif);
    }

    // ---- Bornes d'évaluation ----

    [Fact]
    public void Chaque_borne_d_evaluation_permet_la_derniere_creation_puis_refuse_la_suivante()
    {
        using var fenetre = new Form();
        var missions = new MissionRepository();
        var tiers = new TiersRepository();
        var contacts = new ContactRepository();
        // The loops start at 1, so each table holds one record fewer than its limit. With
        // MaxMissions at 5 (per the refusal message), M1 to M4 exist and a fifth creation is still
        // allowed.
        for (var i = 1; i < ModeEvaluation.MaxMissions; i++) missions.Enregistrer(new Mission { Libelle = "M" + i, Statut = "S_Attente" });
        for (var i = 1; i < ModeEvaluation.MaxTiers; i++) tiers.Enregistrer(new Tiers { Libelle = "T" + i });
        for (var i = 1; i < ModeEvaluation.MaxContacts; i++) contacts.Enregistrer(new Contact { Nom = "C" + i });

        Assert.False(LimiteEvaluation.BloqueMission(fenetre));
        Assert.False(LimiteEvaluation.BloqueTiers(fenetre));
        Assert.False(LimiteEvaluation.BloqueContact(fenetre));

        // These three records bring each table to its limit, so the next creation of each kind
        // must be refused.
        missions.Enregistrer(new Mission { Libelle = "M5", Statut = "S_Attente" });
        tiers.Enregistrer(new Tiers { Libelle = "T5" });
        contacts.Enregistrer(new Contact { Nom = "C10" });

        var refus = new List<string>();
        foreach (var bloque in new Func<IWin32Window, bool>[] { LimiteEvaluation.BloqueMission, LimiteEvaluation.BloqueTiers, LimiteEvaluation.BloqueContact })
        {
            // Each limit check opens its own refusal box, so a new handler is armed on every pass.
            // The filter leaves out the owner window.
            QuandOuverte<Form>(boite => { refus.Add(boite.Text); boite.Close(); }, f => f != fenetre);
            Assert.True(bloque(fenetre));
        }
        // All three refusal boxes carry the caption LibelleTuile.
        Assert.Equal(Enumerable.Repeat(ModeEvaluation.LibelleTuile, 3), refus);
        Assert.StartsWith("Version d'évaluation : 5 missions au maximum.", ModeEvaluation.RefusMission());
        Assert.StartsWith("Version d'évaluation : 10 contacts au maximum.", ModeEvaluation.RefusContact());
    }

    [Fact]
    public void Modifier_sans_selection_est_une_creation_refusee_a_la_borne_comme_Nouveau()
    {
        // Unlike the previous test, these loops start at 0, so each table is filled exactly to its
        // limit before the lists open.
        for (var i = 0; i < ModeEvaluation.MaxMissions; i++) new MissionRepository().Enregistrer(new Mission { Libelle = "M" + i, Statut = "S_Attente" });
        for (var i = 0; i < ModeEvaluation.MaxTiers; i++) new TiersRepository().Enregistrer(new Tiers { Libelle = "T" + i });

        foreach (var liste in new Form[] { new MissionListForm(), new TiersListForm() })
        {
            using (liste)
            {
                liste.Show();
                // Clearing the current cell leaves Modifier with no row to edit. The expected
                // refusal box shows that this counts as a new creation against the limit.
                Enfants<DataGridView>(liste).First().CurrentCell = null;
                string? ouverte = null;
                QuandOuverte<Form>(boite => { ouverte = boite.Text; boite.Close(); }, f => f != liste);
                Enfants<BoutonMaterial>(liste).Single(b => b.Text == "Modifier").PerformClick();
                Assert.Equal(ModeEvaluation.LibelleTuile, ouverte);
            }
        }
    }

    // ---- Verrouillage ----

    [Fact]
    public void Le_verrouillage_de_session_ne_cede_qu_au_bon_code()
    {
        using var fenetre = new Form();
        // Sans le réglage, ou sur un déverrouillage de session, rien ne s'ouvre.
        FenetrePrincipale.Verrouiller(fenetre, SessionSwitchReason.SessionLock);
        // The first call above has the setting off, and the call below is an unlock. No handler is
        // armed at either call, so a dialog opening there would stay open.
        new ParametreRepository().Ecrire(Configuration.TypeParam, "SECURITE_VERROU_AUTO", "1");
        Configuration.Charger();
        FenetrePrincipale.Verrouiller(fenetre, SessionSwitchReason.SessionUnlock);

        string refus = "";
        bool ouverteApresRefus = false;
        DialogResult resultat = DialogResult.None;
        // A wrong code must leave the lock form open with its error. The right code must then set
        // DialogResult to OK. The form is closed by hand only if it is still showing.
        QuandOuverte<FormConnexion>(verrou =>
        {
            var code = Enfants<ChampTexte>(verrou).Single();
            code.Texte = "mauvais-code";
            ((IButtonControl)verrou.AcceptButton).PerformClick();
            refus = code.Erreur;
            ouverteApresRefus = verrou.Visible;
            code.Texte = Code;
            ((IButtonControl)verrou.AcceptButton).PerformClick();
            resultat = verrou.DialogResult;
            if (verrou.Visible) verrou.Close();
        });
        FenetrePrincipale.Verrouiller(fenetre, SessionSwitchReason.SessionLock);

        Assert.Equal("Code d'accès incorrect.", refus);
        Assert.True(ouverteApresRefus);
        Assert.Equal(DialogResult.OK, resultat);
    }

    // ---- Outils ----

    /// <summary>Une clé au bon format, signée d'une clé privée tirée ici : le logiciel ne connaît pas sa clé publique.</summary>
    private static string CleSigneeAilleurs(string installation, DateTime validite)
    {
        // The content holds a label, the installation number and the expiry. The signature is
        // computed over CleLicence.TexteASigner, the same text that the software checks.
        var contenu = new ContenuLicence("Essai", installation, validite);
        using var autre = Core.ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var texte = Encoding.UTF8.GetBytes(CleLicence.TexteASigner(contenu));
        var signature = autre.SignData(texte, HashAlgorithmName.SHA256);
        // This check shows that the signature itself is sound, so a refusal can come only from the
        // unknown key.
        Assert.True(autre.VerifyData(texte, signature, HashAlgorithmName.SHA256));
        return CleLicence.Composer(contenu, signature);
    }

    /// <summary>Le tableau de bord affiché dans une fenêtre (la visibilité des tuiles en dépend), rechargé.</summary>
    private static Form Heberger(out TableauBord tableau)
    {
        // The window is shown before Recharger because the tiles' visibility depends on being
        // displayed.
        var fenetre = new Form { Size = new Size(1600, 300) };
        tableau = new TableauBord { Dock = DockStyle.Fill };
        fenetre.Controls.Add(tableau);
        fenetre.Show();
        tableau.Recharger();
        return fenetre;
    }

    /// <summary>
    /// Single throws if no tile, or several tiles, carry the title, so a renamed or duplicated tile
    /// fails the test right here.
    /// </summary>
    private static WidgetTdb Tuile(TableauBord tableau, string titre) =>
        tableau.Controls.OfType<WidgetTdb>().Single(t => t.Titre == titre);

    private static string[] Textes(TableauBord tableau, string titre) =>
        Tuile(tableau, titre).Lignes.Select(l => l.Texte).ToArray();

    /// <summary>
    /// Reflection calls the protected OnMouseClick with a left click 20 pixels from the left,
    /// halfway down the control, so that the tile's click handling runs without real input.
    /// </summary>
    private static void Cliquer(Control controle) =>
        typeof(Control).GetMethod("OnMouseClick", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!
            .Invoke(controle, [new MouseEventArgs(MouseButtons.Left, 1, 20, controle.Height / 2, 0)]);
}

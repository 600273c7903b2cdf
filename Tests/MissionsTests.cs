/*
 * Tests missions, events, third parties, contacts, the AI job-offer parsing and mail sending. Most
 * tests fill the database through the repositories, then open the real forms or call the static
 * helpers. Small helpers create rows with defaults and read a grid column or a text field from an
 * open form by its bound property or its label. ServeurSmtp plays a one-session SMTP server on a
 * free loopback port. It logs every line it receives and answers each command through a callback,
 * so the mail tests can check both the dialogue and the resulting error messages.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using MesMissions.Core;
using MesMissions.Core.Ia;
using MesMissions.Data;
using MesMissions.Forms;
using MesMissions.Models;
using MesMissions.Ui.Controls;

namespace MesMissions.Tests;

/// <summary>Missions, évènements, tiers, contacts et mails.</summary>
public class MissionsTests : BaseDeTest
{
    /// <summary>
    /// Shared by the helpers and tests; xUnit creates a new class instance for each test, so each
    /// test gets new repositories.
    /// </summary>
    private readonly MissionRepository _missions = new();
    private readonly EvenementRepository _evenements = new();
    private readonly ContactRepository _contacts = new();

    private long Tiers(string libelle) => new TiersRepository().Enregistrer(new Tiers { Libelle = libelle, Type = "T_ESN" });

    /// <summary>
    /// Creates a mission, by default with the waiting status, and returns the id given by
    /// Enregistrer.
    /// </summary>
    private long Mission(string libelle, string statut = "S_Attente", int tjm = 0, long idTiers = 0, DateTime? saisie = null)
        => _missions.Enregistrer(new Mission { Libelle = libelle, Statut = statut, TjmDonne = tjm, IdTiers = idTiers, DateSaisie = saisie });

    /// <summary>
    /// An idMission of 0 creates an event not tied to any mission; the list and prospection tests
    /// rely on this.
    /// </summary>
    private long Evenement(long idMission, string action, DateTime date, string detail = "", long idContact = 0, string autres = "")
        => _evenements.Enregistrer(new Evenement
        {
            IdMission = idMission, EventType = action, EventDate = date, EventDetail = detail,
            IdContact = idContact, AutresContacts = autres,
        });

    /// <summary>
    /// Takes the form's first grid and finds the column bound to the given property. It returns
    /// each row's cell as text in display order, with an empty string for null, so order assertions
    /// can use it.
    /// </summary>
    private static List<string> Colonne(Form fenetre, string propriete)
    {
        var grille = Enfants<DataGridView>(fenetre).First();
        int index = grille.Columns.Cast<DataGridViewColumn>().First(colonne => colonne.DataPropertyName == propriete).Index;
        return grille.Rows.Cast<DataGridViewRow>().Select(ligne => ligne.Cells[index].Value?.ToString() ?? "").ToList();
    }

    private static ChampTexte Champ(Form fenetre, string libelle)
        => Enfants<ChampTexte>(fenetre).First(champ => champ.Libelle == libelle);

    [Fact]
    public void La_liste_des_missions_filtre_par_statut_et_texte_et_garde_son_tri_par_table()
    {
        // Three missions with rates 600, 450 and 700 and different statuses.
        Mission("Architecte Java", "S_Création", 600, saisie: new DateTime(2026, 1, 5));
        Mission("Développeur .NET", "S_Postulé", 450, saisie: new DateTime(2026, 2, 5));
        Mission("Chef de projet", "S_Abandonné", 700, saisie: new DateTime(2026, 3, 5));
        var parametres = new ParametreRepository();
        // With the saved sort kept for the mission table, the expected orders below follow the
        // rates 700, 600, 450 in decreasing order.
        parametres.Ecrire("TABLE_TRI_GARDER", "TABLE_MISSION", "1");
        parametres.Ecrire("TABLE_TRI_CONFIG", "TABLE_MISSION", MesMissions.Ui.Tri.Serialiser([new NiveauTri("TjmPropose", false)]));

        using var liste = new MissionListForm();
        liste.Show();
        // On opening, the abandoned mission is hidden while the rate order still holds.
        Assert.Equal(["Architecte Java", "Développeur .NET"], Colonne(liste, "Libelle"));

        // The "-" status filter shows every status, including the abandoned one.
        liste.AppliquerFiltreStatut("-");
        Assert.Equal(["Chef de projet", "Architecte Java", "Développeur .NET"], Colonne(liste, "Libelle"));

        // The text filter is applied together with the status filter; java matches the capitalised
        // label, so case is ignored.
        Champ(liste, "Filtre (contient…)").Texte = "java";
        liste.AppliquerFiltreStatut("-");
        Assert.Equal(["Architecte Java"], Colonne(liste, "Libelle"));
    }

    [Fact]
    public void Une_mission_sans_libelle_est_refusee()
    {
        // Valider returns a non-empty message for a label made only of spaces, and an empty string
        // when the mission is valid.
        Assert.NotEqual("", new Mission { Libelle = "  " }.Valider());
        Assert.Equal("", new Mission { Libelle = "Mission" }.Valider());
    }

    [Fact]
    public void Supprimer_une_mission_emporte_ses_evenements_son_historique_et_ses_fichiers()
    {
        long idMission = Mission("Mission à supprimer");
        long gardee = Mission("Mission gardée");
        // The status change is saved so that a STATUT history row exists before the deletion.
        var mission = _missions.TrouveParId(idMission)!;
        mission.Statut = "S_Postulé";
        _missions.Enregistrer(mission);
        long idEvenement = Evenement(idMission, "A_Relancer", DateTime.Today);
        Evenement(gardee, "A_Relancer", DateTime.Today);
        // The same file is attached both to the mission and to one of its events, each under its
        // own table key.
        File.WriteAllText("cv.txt", "cv");
        Ged.Store.Ajouter("MISSION", Ged.Id(idMission), "cv.txt");
        Ged.Store.Ajouter("EVENTX", Ged.Id(idEvenement), "cv.txt");
        Assert.Single(new HistoriqueRepository().Lister("MISSION", "IDMISSION", idMission, "STATUT"));

        // Deleting the mission must remove its events, its history and both attachments, while the
        // other mission's event stays.
        _missions.Supprimer(idMission);

        Assert.Null(_missions.TrouveParId(idMission));
        Assert.Empty(_evenements.Lister(idMission: idMission));
        Assert.Single(_evenements.Lister(idMission: gardee));
        Assert.Empty(new HistoriqueRepository().Lister("MISSION", "IDMISSION", idMission, "STATUT"));
        Assert.Equal(0, Ged.Compter("MISSION", idMission));
        Assert.Equal(0, Ged.Compter("EVENTX", idEvenement));
    }

    [Fact]
    public void Le_recap_cree_depuis_des_pointages_porte_leurs_totaux_au_tjm_de_la_mission()
    {
        // A started mission at 500 per day, linked to a third party.
        long idMission = Mission("Mission démarrée", "S_Démarré", 500, Tiers("ESN"));
        var depot = new PointageRepository();
        // Each pointage runs from 9:00 to 16:00, which is seven hours.
        long Pointer(int jour, bool nonFacture) => depot.Enregistrer(new Pointage
        {
            IdMission = idMission, Libelle = "Dev", Date = new DateTime(2026, 3, jour),
            HeureDebut = new TimeSpan(9, 0, 0), HeureFin = new TimeSpan(16, 0, 0), NonFacture = nonFacture,
        });
        // The third day is flagged not billed. The expected totals are 14 hours over 2 billed
        // days, 2 × 500 = 1000 excluding tax, with the period starting on the first day of the
        // month.
        var ids = new List<long> { Pointer(2, false), Pointer(3, false), Pointer(4, true) };

        // Id 0 means a new recap built from the given pointage ids; Appliquer saves it and returns
        // true.
        using var fiche = new RecapDetailForm(0, ids);
        fiche.Charger();
        Assert.True(fiche.Appliquer());

        var recap = new RecapMoisRepository().Lister().Single();
        Assert.Equal(new DateTime(2026, 3, 1), recap.PeriodeDebut);
        Assert.Equal((14m, 2m, 1000m), (recap.NbHeures, recap.NbJours, recap.CaHt));
        // Every pointage, including the unbilled one, is then linked to the new recap.
        Assert.All(ids, id => Assert.Equal(recap.IdRecapMois, depot.TrouveParId(id)!.IdRecapMois));
    }

    [Fact]
    public void L_analyse_ia_lit_le_bloc_json_et_ignore_une_reponse_illisible()
    {
        // As the expected excerpt shows, Nettoyer trims each line, collapses inner runs of spaces
        // and reduces four newlines to two.
        string prompt = AnalyseMissionIa.ConstruirePrompt(AnalyseMissionIa.Nettoyer("  Poste :   Dev  \n\n\n\nParis  "));
        Assert.Contains("Libellé du poste", prompt);
        Assert.Contains("Poste : Dev\n\nParis", prompt);

        // The reply has text around a fenced json block; Lire parses the block and keeps the text
        // after it as the comments.
        var infos = AnalyseMissionIa.Lire("Voici :\n```json\n{\"Libellé du poste\": \"Dev C#\", \"Durée en mois\": 6, "
            + "\"Technologies\": [\"C#\", \"SQL\"], \"Salaire\": null}\n```\nMission longue.");
        var valeurs = infos.Informations.ToDictionary(info => info.Code, info => info.Valeur);
        Assert.Equal("Dev C#", valeurs["Libellé du poste"]);
        // A number becomes its text, an array is joined with a comma and a space, and null becomes
        // empty. A known field missing from the JSON, such as the work place, is still listed with
        // an empty value.
        Assert.Equal("6", valeurs["Durée en mois"]);
        Assert.Equal("C#, SQL", valeurs["Technologies"]);
        Assert.Equal("", valeurs["Lieu de travail"]);
        Assert.Equal("", valeurs["Salaire"]);
        Assert.Equal("Mission longue.", infos.Commentaires);

        // A truncated JSON block gives no information and empty comments instead of an exception,
        // even though text follows the block.
        var illisible = AnalyseMissionIa.Lire("```json\n{\"Libellé du poste\": \n```\nDésolé.");
        Assert.Empty(illisible.Informations);
        Assert.Equal("", illisible.Commentaires);
    }

    [Fact]
    public void La_liste_des_evenements_se_limite_a_la_mission_et_suit_ses_filtres()
    {
        // Two missions and one event without a mission: the list for one mission shows only its
        // two events, while the global list shows all four.
        long java = Mission("Java");
        long net = Mission(".NET");
        Evenement(java, "A_Relancer", DateTime.Today, "relance java");
        Evenement(java, "A_Mail_Vers", DateTime.Today, "mail java");
        Evenement(net, "A_Relancer", DateTime.Today, "relance net");
        Evenement(0, "A_Relancer", DateTime.Today, "prospection");

        using var deLaMission = new EvenementListForm(java);
        deLaMission.Show();
        Assert.Equal(2, Colonne(deLaMission, "Detail").Count);

        using var toutes = new EvenementListForm();
        toutes.Show();
        Assert.Equal(4, Colonne(toutes, "Detail").Count);
        // Filtering on the action keeps the three reminders, including the one without a mission;
        // the text filter then narrows them to a single event.
        toutes.AppliquerFiltreAction("A_Relancer");
        Assert.Equal(3, Colonne(toutes, "Detail").Count);
        Champ(toutes, "Filtre (contient…)").Texte = "net";
        toutes.AppliquerFiltreAction("A_Relancer");
        Assert.Equal(["relance net"], Colonne(toutes, "Detail"));
    }

    [Fact]
    public void La_prospection_s_ouvre_sur_six_mois_et_sait_quand_un_filtre_est_actif()
    {
        // Two events without a mission, two and eight months old, plus one event tied to a
        // mission.
        Evenement(0, "A_Relancer", DateTime.Today.AddMonths(-2), "récente");
        Evenement(0, "A_Relancer", DateTime.Today.AddMonths(-8), "ancienne");
        Evenement(Mission("Mission"), "A_Relancer", DateTime.Today, "de mission");

        using var prospection = new ProspectionListForm();
        prospection.Show();
        var cartes = Enfants<ListeCartes<Evenement>>(prospection).Single();
        // Only the recent event without a mission appears: older events and mission-bound events
        // are left out of the default view.
        Assert.Equal(["récente"], cartes.Elements.Select(evenement => evenement.EventDetail));
        // FiltreActif is false for the default view and becomes true once filter text is entered.
        Assert.False(prospection.FiltreActif());

        Champ(prospection, "Filtre (contient…)").Texte = "ancienne";
        Assert.True(prospection.FiltreActif());
    }

    [Fact]
    public void Le_mailing_part_vers_chaque_contact_qui_a_une_adresse_avec_ses_marqueurs()
    {
        // The second contact's address is blank, so no message is expected for it.
        var contacts = new[]
        {
            new Contact { Prenom = "Anne", Nom = "Martin", AdresseMail = "anne@esn.test" },
            new Contact { Prenom = "Paul", Nom = "Durand", AdresseMail = " " },
            new Contact { Prenom = "Léa", Nom = "Petit", AdresseMail = "lea@client.test" },
        };

        // The placeholders in the subject and the body are replaced per contact, and the given
        // date fills DATE_J1 in day/month/year form.
        var messages = ProspectionMailingForm.Composer(contacts, "Offre du [~DATE_J1~]",
            "<p>Bonjour [~CONTACT_PRENOM~] [~CONTACT_NOM~]</p>", new DateTime(2026, 3, 2));

        // One message per contact with an address, each with a single recipient, in input order.
        Assert.Equal(["anne@esn.test", "lea@client.test"], messages.Select(message => message.Destinataires.Single()));
        Assert.Equal("Offre du 02/03/2026", messages[0].Sujet);
        Assert.Equal("<p>Bonjour Léa Petit</p>", messages[1].Html);
    }

    [Fact]
    public void Les_contacts_d_un_evenement_et_le_tiers_d_un_contact_sont_gardes_et_relus()
    {
        long esn = Tiers("ESN Alpha");
        long client = Tiers("Client Beta");
        // Two contacts belong to the first third party and one to the second.
        long anne = _contacts.Enregistrer(new Contact { LiaisonType = "TIERS", IdLiaison = esn, Nom = "Martin", Prenom = "Anne" });
        long paul = _contacts.Enregistrer(new Contact { LiaisonType = "TIERS", IdLiaison = client, Nom = "Durand", Prenom = "Paul" });
        long lea = _contacts.Enregistrer(new Contact { LiaisonType = "TIERS", IdLiaison = esn, Nom = "Petit", Prenom = "Léa" });
        Assert.Equal(client, _contacts.TrouveParId(paul)!.IdLiaison);
        // The search is by name here, and ListerTout fills TiersLibelle with the label of the
        // contact's third party.
        Assert.Equal("Client Beta", _contacts.ListerTout("Durand").Single().TiersLibelle);

        // The mission belongs to the first third party, and the secondary contacts are stored as
        // ids joined by a semicolon.
        long idEvenement = Evenement(Mission("Mission", idTiers: esn), "A_Mail_Vers", DateTime.Today,
            idContact: anne, autres: $"{paul};{lea}");
        var relu = _evenements.TrouveParId(idEvenement)!;

        // The main contact comes first, then each secondary one in stored order. The third party's
        // label is added in parentheses only for a contact whose third party differs from the
        // mission's.
        Assert.Equal("Anne Martin, Paul Durand (Client Beta), Léa Petit",
            CarteEvenement.ComposerContacts(relu, esn, CarteEvenement.ContactsParId()));

        // Un contact secondaire retiré sur la fiche fait demander l'enregistrement à la fermeture.
        using (var fiche = new EvenementDetailForm(idEvenement, relu.IdMission))
        {
            fiche.Show();
            // Setting the list field that holds the third contact's id to 0 removes that contact
            // from the form.
            Enfants<ChampListe>(fiche).Single(champ => champ.Code == lea.ToString()).Code = "0";
            // Answers Yes to the confirmation dialog that opens while the form is still visible,
            // so the change is saved on closing.
            QuandOuverte<Form>(question => question.DialogResult = DialogResult.Yes, f => f != fiche && fiche.Visible);
            fiche.Close();
        }
        // Only the second contact's id remains.
        Assert.Equal(paul.ToString(), _evenements.TrouveParId(idEvenement)!.AutresContacts);
    }

    /// <summary>Un serveur SMTP d'une session sur 127.0.0.1 ; <paramref name="reponses"/> choisit la réponse à chaque commande.</summary>
    private static (int Port, Task<string> Recu) ServeurSmtp(Func<string, string> reponses, string accueil = "220 test")
    {
        // Port 0 lets the system choose a free port; the listener stops after accepting one
        // client, so the server handles a single session.
        var ecoute = new TcpListener(IPAddress.Loopback, 0);
        ecoute.Start();
        int port = ((IPEndPoint)ecoute.LocalEndpoint).Port;
        var recu = Task.Run(() =>
        {
            using var client = ecoute.AcceptTcpClient();
            ecoute.Stop();
            using var flux = client.GetStream();
            using var lecteur = new StreamReader(flux, Encoding.ASCII);
            using var ecrivain = new StreamWriter(flux, Encoding.ASCII) { AutoFlush = true, NewLine = "\r\n" };
            var journal = new StringBuilder();
            // The greeting is sent first; the refusal test passes an error code here.
            ecrivain.WriteLine(accueil);
            string? ligne;
            while ((ligne = lecteur.ReadLine()) is not null)
            {
                journal.AppendLine(ligne);
                // DATA is handled here only when the callback answers 354: body lines are logged
                // up to the lone dot and then accepted with 250. Otherwise DATA gets the
                // callback's answer like any other command.
                if (ligne == "DATA" && reponses(ligne).StartsWith("354"))
                {
                    ecrivain.WriteLine("354 go");
                    while ((ligne = lecteur.ReadLine()) is not null and not ".") journal.AppendLine(ligne);
                    ecrivain.WriteLine("250 ok");
                    continue;
                }
                ecrivain.WriteLine(reponses(ligne));
                // QUIT ends the session after its reply, and a closed connection also ends the
                // loop.
                if (ligne == "QUIT") break;
            }
            // The log holds every command and body line received, without the server's replies.
            return journal.ToString();
        });
        return (port, recu);
    }

    /// <summary>
    /// Points at the local test server with a fixed sender address and display name; the other
    /// fields are false or empty.
    /// </summary>
    private static ReglagesMail Reglages(int port) => new("127.0.0.1", port, false, "", "", "moi@local.test", "Moi");

    private static MessageMail Message(params string[] destinataires)
    {
        var message = new MessageMail { Sujet = "Compte rendu", Html = "<p>Bonjour à tous</p>" };
        message.Destinataires.AddRange(destinataires);
        return message;
    }

    [Fact]
    public async Task Un_mail_envoye_arrive_au_serveur_smtp_avec_ses_en_tetes_et_son_corps_html()
    {
        var (port, recu) = ServeurSmtp(commande => commande switch
        {
            "DATA" => "354 go",
            "QUIT" => "221 bye",
            _ => "250 ok",
        });

        // With two recipients, each is expected to get its own RCPT TO, and both appear in the To
        // header.
        var resultat = EnvoiSmtp.Envoyer(Reglages(port), Message("anne@esn.test", "paul@client.test"));

        Assert.True(resultat.Reussi, resultat.Message);
        string journal = await recu;
        Assert.Contains("MAIL FROM:<moi@local.test>", journal);
        Assert.Contains("RCPT TO:<anne@esn.test>", journal);
        Assert.Contains("RCPT TO:<paul@client.test>", journal);
        Assert.Contains("To: <anne@esn.test>, <paul@client.test>", journal);
        Assert.Contains("Subject: Compte rendu", journal);
        Assert.Contains("Content-Type: text/html; charset=utf-8", journal);
        // The HTML body is expected as base64 of its UTF-8 bytes. Line breaks are removed before
        // the search because the encoded text may be wrapped over several lines.
        string base64 = Convert.ToBase64String(Encoding.UTF8.GetBytes("<p>Bonjour à tous</p>"));
        Assert.Contains(base64, journal.Replace("\r", "").Replace("\n", ""));
    }

    [Fact]
    public async Task Le_dialogue_smtp_rapporte_un_destinataire_refuse_et_un_serveur_qui_refuse()
    {
        // Every RCPT is refused with 550. The result must fail and name both the recipient and the
        // code, and DATA must never be sent.
        var (port, recu) = ServeurSmtp(commande => commande.StartsWith("RCPT") ? "550 inconnu" : commande == "QUIT" ? "221 bye" : "250 ok");
        var refuse = EnvoiSmtp.Envoyer(Reglages(port), Message("personne@nulle.part"));
        Assert.False(refuse.Reussi);
        Assert.Contains("personne@nulle.part", refuse.Message);
        Assert.Contains("550", refuse.Message);
        Assert.DoesNotContain("DATA", await recu);

        // A second server refuses in its greeting, and the failure message must carry its 554
        // code.
        var (portFerme, _) = ServeurSmtp(commande => "221 bye", accueil: "554 pas de service");
        var ferme = EnvoiSmtp.Envoyer(Reglages(portFerme), Message("anne@esn.test"));
        Assert.False(ferme.Reussi);
        Assert.Contains("554", ferme.Message);
    }
}

/*
 * Tests the AI provider clients, the tool-calling conversation, the agent's transport switch, the
 * data tools, and the phone notes link, release and conversion. The provider and notes tests run
 * against a local HTTP server. The nested Ecoute class opens an HttpListener on a free loopback
 * port and records every request (method, path, case-insensitive headers, JSON body). It answers
 * each request with a status and JSON computed by a callback, so a test both scripts the remote
 * service and inspects what the client sent. Static state such as AgentIa.Transport and the
 * ReleveNotes.Terminee handler is undone in finally blocks, and NotesMobiles.Adresse is pointed at
 * each test's own server.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using MesMissions.Core.Ia;
using MesMissions.Core.Mobile;
using MesMissions.Data;
using MesMissions.Forms;
using MesMissions.Models;
using MesMissions.Ui.Controls;

namespace MesMissions.Tests;

/// <summary>Les assistants IA (clients des fournisseurs, conversation avec outils) et les notes du téléphone.</summary>
public sealed class IaNotesTests : BaseDeTest
{
    // ---- IA ----

    [Fact]
    public async Task Le_client_Google_poste_le_prompt_au_modele_et_lit_le_texte_des_candidats()
    {
        // The text is split over two parts, and the expected "Bonjour" shows that the client joins
        // every part of the candidate, in order and without a separator.
        using var serveur = new Ecoute(_ => (200, """{"candidates":[{"content":{"parts":[{"text":"Bon"},{"text":"jour"}]}}]}"""));
        // The key is padded with spaces and the address holds a {modele} placeholder; the
        // assertions below expect the key trimmed and the placeholder replaced by the model name.
        var configuration = new ConfigurationIa("GOOGLE", "gem-1", " cle ", serveur.Adresse + "v1beta/models/{modele}:generateContent", "", "Sois bref");

        Assert.Equal("Bonjour", await new ClientGoogle().EnvoyerAsync(configuration, "Salut"));

        // Single also checks that exactly one HTTP call was made.
        var requete = serveur.Requetes.Single();
        Assert.Equal("/v1beta/models/gem-1:generateContent", requete.Chemin);
        Assert.Equal("cle", requete.Entetes["x-goog-api-key"]);
        // The user prompt is expected in contents[0].parts[0].text and the system prompt in
        // systemInstruction, both read back from the recorded JSON body.
        Assert.Equal("Salut", (string?)requete.Corps!["contents"]![0]!["parts"]![0]!["text"]);
        Assert.Equal("Sois bref", (string?)requete.Corps["systemInstruction"]!["parts"]![0]!["text"]);
    }

    [Fact]
    public async Task Le_client_Anthropic_envoie_cle_version_et_systeme_et_ne_lit_que_les_blocs_de_texte()
    {
        // The tool_use block between the two text blocks has no text; the expected "Un deux" shows
        // that non-text blocks are skipped and text blocks are joined as they come.
        using var serveur = new Ecoute(_ => (200,
            """{"content":[{"type":"text","text":"Un "},{"type":"tool_use","name":"x"},{"type":"text","text":"deux"}]}"""));
        var configuration = new ConfigurationIa("ANTHROPIC", "claude-t", "k", serveur.Adresse + "v1/messages", "", "");

        Assert.Equal("Un deux", await new ClientAnthropic().EnvoyerAsync(configuration, "Compte"));

        var requete = serveur.Requetes.Single();
        Assert.Equal("k", requete.Entetes["x-api-key"]);
        // Compared against the client's own VersionApi constant, so the test holds whatever
        // version the client sends.
        Assert.Equal(ClientAnthropic.VersionApi, requete.Entetes["anthropic-version"]);
        Assert.Equal("claude-t", (string?)requete.Corps!["model"]);
        Assert.Equal("Compte", (string?)requete.Corps["messages"]![0]!["content"]);
        Assert.False(requete.Corps.ContainsKey("system"));   // prompt système vide : non envoyé
    }

    [Fact]
    public async Task Une_conversation_OpenAI_execute_l_outil_demande_et_lui_renvoie_son_resultat()
    {
        // The reply depends on the role of the last message. Once the client has sent back a tool
        // result (role tool), the server answers with final text. Otherwise it asks for the tool
        // with id a1 and argument pID=7, which scripts a two-round exchange.
        using var serveur = new Ecoute(requete => requete.Corps!["messages"]!.AsArray().Last()!["role"]!.GetValue<string>() == "tool"
            ? (200, """{"choices":[{"message":{"role":"assistant","content":"C'est fait."}}]}""")
            : (200, """{"choices":[{"message":{"role":"assistant","content":null,"tool_calls":[{"id":"a1","type":"function","function":{"name":"MISSION_OuvrirDetail","arguments":"{\"pID\":\"7\"}"}}]}}]}"""));
        IReadOnlyDictionary<string, string>? recus = null;
        // The tool name has an accented letter while the server uses the unaccented
        // MISSION_OuvrirDetail. The assertions expect the client to send the unaccented name,
        // route the call back to this tool, and report the original name in OutilsAppeles. The
        // handler keeps the arguments it receives.
        var outil = new OutilIa("MISSION_OuvrirDétail", "Ouvrir", "Ouvrir une mission.", [new ParametreOutil("pID", "Identifiant")],
            arguments => { recus = arguments; return ResultatOutil.Reussi(new { ouverte = true }); });
        var configuration = new ConfigurationIa("PERSO", "m", "k", serveur.Adresse + "v1/chat/completions", "", "Système");
        // PERSO with no protocol is expected to give an OpenAI-style client, which must implement
        // IClientConversationIa for this cast to succeed.
        var client = (IClientConversationIa)ClientsIa.Pour(configuration)!;

        EchangeIa echange = await client.ConverserAsync(configuration, [new MessageIa(AuteurIa.Utilisateur, "Ouvre la 7")], [outil]);

        Assert.Equal("C'est fait.", echange.Texte);
        Assert.Equal(["MISSION_OuvrirDétail"], echange.OutilsAppeles);
        Assert.Equal("7", recus!["pID"]);
        var premiere = serveur.Requetes[0];
        Assert.Equal("Bearer k", premiere.Entetes["Authorization"]);
        Assert.Equal("MISSION_OuvrirDetail", (string?)premiere.Corps!["tools"]![0]!["function"]!["name"]);
        // In the second request, the last message must be the tool answer. It is tied to the call
        // by tool_call_id and carries the ResultatOutil serialized with reussi and donnees.
        var reponseOutil = serveur.Requetes[1].Corps!["messages"]!.AsArray().Last()!;
        Assert.Equal("a1", (string?)reponseOutil["tool_call_id"]);
        Assert.Equal("""{"reussi":true,"donnees":{"ouverte":true}}""", (string?)reponseOutil["content"]);
    }

    [Fact]
    public void ClientsIa_donne_le_client_du_protocole_choisi_a_defaut_celui_du_fournisseur()
    {
        // Only the provider and the protocol vary; every other configuration field is empty.
        static IClientIa? Pour(string fournisseur, string protocole) =>
            ClientsIa.Pour(new ConfigurationIa(fournisseur, "", "", "", protocole, ""));

        Assert.IsType<ClientGoogle>(Pour("GOOGLE", ""));
        Assert.IsType<ClientAnthropic>(Pour("ANTHROPIC", ""));
        // Each of these providers is expected to get a conversation-capable client whose Nom is
        // the display name paired with it here.
        foreach (var (protocole, nom) in new[] { ("OPENAI", "OpenAI"), ("OPENROUTER", "OpenRouter"), ("MISTRAL", "Mistral"), ("XAI", "xAI") })
        {
            var client = Pour(protocole, "");
            Assert.IsAssignableFrom<IClientConversationIa>(client);
            Assert.Equal(nom, client!.Nom);
        }
        // PERSO alone falls back to the OpenAI protocol.
        Assert.Equal("OpenAI", Pour("PERSO", "")!.Nom);
        // A non-empty protocol takes precedence over the provider's own client, here and on the
        // next line; an empty provider or an unknown protocol gives no client.
        Assert.IsType<ClientGoogle>(Pour("PERSO", "GOOGLE"));
        Assert.IsType<ClientAnthropic>(Pour("OPENROUTER", "ANTHROPIC"));
        Assert.Null(Pour("", "OPENAI"));       // aucun fournisseur
        Assert.Null(Pour("PERSO", "INCONNU"));
    }

    [Fact]
    public async Task AgentIa_refuse_sans_transport_et_avec_celui_de_l_hote_envoie_selon_les_reglages()
    {
        // For the model named absent, the server answers 404 with an error message. Otherwise it
        // echoes the content of the second message, which holds the user prompt because the first
        // holds the system prompt, so the reply shows what was sent.
        using var serveur = new Ecoute(requete => (string?)requete.Corps!["model"] == "absent"
            ? (404, """{"error":{"message":"Modèle inconnu."}}""")
            : (200, $$$"""{"choices":[{"message":{"content":"Vu : {{{(string?)requete.Corps["messages"]![1]!["content"]}}}"}}]}"""));
        var parametres = new ParametreRepository();
        // The settings are written under ConfigurationIa.TypeParam and read back by Charger; no
        // system prompt is stored, so the default one is expected.
        foreach (var (code, valeur) in new[] { ("FOURNISSEUR", "MISTRAL"), ("MODELE", "petit"), ("CLE_API", "k"), ("ADRESSE", serveur.Adresse + "v1/chat/completions") })
            parametres.Ecrire(ConfigurationIa.TypeParam, code, valeur);
        var configuration = ConfigurationIa.Charger();
        Assert.Equal(ConfigurationIa.PromptSystemeDefaut, configuration.PromptSysteme);

        // With no transport, the agent must refuse with MessageSansTransport; the server records
        // nothing for this call, since Requetes[0] below is the next call.
        AgentIa.Transport = null!;
        var refus = await Assert.ThrowsAsync<InvalidOperationException>(() => AgentIa.EnvoyerAsync(configuration, "Salut"));
        Assert.Equal(AgentIa.MessageSansTransport, refus.Message);
        try
        {
            // ClientsIa.EnvoyerAsync is plugged in as the host transport, and the finally block
            // sets it back to null.
            AgentIa.Transport = ClientsIa.EnvoyerAsync;
            Assert.Equal("Vu : Salut", await AgentIa.EnvoyerAsync(configuration, "Salut"));
            Assert.Equal(ConfigurationIa.PromptSystemeDefaut, (string?)serveur.Requetes[0].Corps!["messages"]![0]!["content"]);

            // The with expression copies the configuration with the model the server rejects. The
            // expected message combines the client name, the status code and its name, and the
            // message taken from the JSON error body.
            var echec = await Assert.ThrowsAsync<HttpRequestException>(() => AgentIa.EnvoyerAsync(configuration with { Modele = "absent" }, "Salut"));
            Assert.Equal("Mistral a répondu 404 (NotFound) : Modèle inconnu.", echec.Message);
        }
        finally
        {
            AgentIa.Transport = null!;
        }
    }

    [Fact]
    public void Les_outils_de_donnees_listent_les_missions_actives_et_refusent_un_mois_mal_ecrit()
    {
        // There are two active missions, and only the one whose label contains lyon is expected;
        // the match ignores case.
        long id = new MissionRepository().Enregistrer(new Mission { Libelle = "Audit Lyon", Statut = "S_EnCours" });
        new MissionRepository().Enregistrer(new Mission { Libelle = "Autre", Statut = "S_EnCours" });
        var registre = RegistreOutilsIa.Standard();

        // The result goes through EnJson and is parsed back, so this checks the JSON shape:
        // donnees is an array of objects, each with an id.
        var liste = JsonNode.Parse(registre.Executer("MISSION_Lister", new Dictionary<string, string> { ["pRecherche"] = "lyon" }).EnJson())!;
        Assert.Equal(id, (long)liste["donnees"]![0]!["id"]!);
        Assert.Single(liste["donnees"]!.AsArray());

        // The month is given as year-month. The slash form and an unknown tool name are expected
        // to return a failed result rather than throw.
        var ca = registre.Executer("CA_Mois", new Dictionary<string, string> { ["pMois"] = "2025-02" });
        Assert.True(ca.EstReussi);
        // Donnees holds the CaMois object itself, so it can be cast directly.
        Assert.Equal("2025-02", ((CaMois)ca.Donnees!).Mois);
        Assert.False(registre.Executer("CA_Mois", new Dictionary<string, string> { ["pMois"] = "02/2025" }).EstReussi);
        Assert.False(registre.Executer("INCONNU").EstReussi);
    }

    // ---- Notes du téléphone ----

    [Fact]
    public async Task Lier_le_telephone_inscrit_le_poste_tire_un_code_envoie_les_missions_et_se_reinscrit_si_le_jeton_est_refuse()
    {
        new MissionRepository().Enregistrer(new Mission { Libelle = "Audit", Statut = "S_EnCours" });
        var inscriptions = 0;
        // Each registration at /notes/postes returns a fresh token J1, J2 and so on. The code
        // endpoint rejects J1 with 401 and accepts any other token, which forces exactly one
        // re-registration.
        using var serveur = new Ecoute(requete => requete.Chemin switch
        {
            "/notes/postes" => (200, $$"""{"jeton":"J{{++inscriptions}}"}"""),
            "/notes/poste/code" when requete.Entetes["Authorization"] == "Bearer J1" => (401, "{}"),
            "/notes/poste/code" => (200, """{"code":"123456","expire_le":"2030-01-01T10:00:00+00:00","valable_minutes":10}"""),
            _ => (200, "{}"),
        });
        NotesMobiles.Adresse = serveur.Adresse + "notes";

        // The expected path list below starts with a registration, so this failing call sends no
        // request.
        await Assert.ThrowsAsync<ErreurServiceNotes>(() => NotesMobiles.ReleverAsync());   // pas encore inscrit
        CodeLiaison code = await NotesMobiles.NouveauCodeAsync();

        Assert.Equal("123456", code.Code);
        // The expected sequence is: register (J1), ask for a code (401), register again (J2), ask
        // again (200), then push the missions.
        Assert.Equal(["/notes/postes", "/notes/poste/code", "/notes/postes", "/notes/poste/code", "/notes/poste/missions"],
            serveur.Requetes.Select(r => r.Chemin));
        // The mission push uses the new token and sends each mission label in missions[].libelle.
        Assert.Equal("Bearer J2", serveur.Requetes.Last().Entetes["Authorization"]);
        Assert.Equal("Audit", (string?)serveur.Requetes.Last().Corps!["missions"]![0]!["libelle"]);
        Assert.True(NotesMobiles.EstInscrit);
    }

    [Fact]
    public async Task Le_releve_importe_chaque_lot_l_accuse_et_ne_double_pas_une_note_rendue_deux_fois()
    {
        // Three scripted answers to /poste/notes are consumed in order: a batch with suite true, a
        // batch with suite false, then n3 again for the next run.
        var file = new Queue<string>([
            """{"notes":[{"id":"n1","texte":"Appeler Paul","type":"EVENEMENT","mission_id":0},{"id":"n2","texte":"Relancer","type":"TODO"}],"suite":true}""",
            """{"notes":[{"id":"n3","texte":"CV","type":"DOCUMENT"}],"suite":false}""",
            """{"notes":[{"id":"n3","texte":"CV","type":"DOCUMENT"}],"suite":false}""",   // accusé perdu : rendue à nouveau
        ]);
        using var serveur = new Ecoute(requete => requete.Chemin == "/poste/notes" ? (200, file.Dequeue()) : (200, "{}"));
        NotesMobiles.Adresse = serveur.Adresse;
        // A stored token makes the phone count as linked without going through registration.
        new ParametreRepository().Ecrire(NotesMobiles.TypeParam, "JETON_POSTE", "J");

        var terminees = new List<IssueReleve>();
        // The handler collects each Terminee raise; it is detached in finally because the event is
        // static.
        EventHandler<IssueReleve> surFin = (_, issue) => terminees.Add(issue);
        ReleveNotes.Terminee += surFin;
        try
        {
            // The first run reads both batches and reports three new notes; the second run
            // receives n3 again and reports none.
            Assert.Equal(new IssueReleve(true, "3 nouvelles notes."), await ReleveNotes.LancerAsync());
            Assert.Equal(new IssueReleve(true, "Aucune nouvelle note."), await ReleveNotes.LancerAsync());
        }
        finally
        {
            ReleveNotes.Terminee -= surFin;
        }

        Assert.Equal(2, terminees.Count);
        // The ids of each acknowledgement are joined, giving one string per call.
        var accuses = serveur.Requetes.Where(r => r.Chemin == "/poste/notes/accuse").Select(r => string.Join(",", r.Corps!["ids"]!.AsArray()));
        // n3 is acknowledged on both runs, while the store below still holds only three notes, so
        // the repeated note is acknowledged but not imported twice.
        Assert.Equal(["n1,n2", "n3", "n3"], accuses);
        var notes = new NoteMobileRepository().Lister();
        Assert.Equal(3, notes.Count);
        Assert.Equal(3, new NoteMobileRepository().CompterEnAttente());
        Assert.Equal(TypesNoteMobile.Todo, notes.Single(n => n.IdDistant == "n2").Type);
    }

    [Fact]
    public async Task Sans_telephone_lie_le_releve_echoue_sur_l_invitation_a_lier_et_l_etat_est_nul()
    {
        // With no stored token, the state is null, unlinking returns false, and the release
        // returns the AucunTelephone outcome instead of throwing.
        Assert.Null(await NotesMobiles.EtatAsync());
        Assert.False(await NotesMobiles.DelierAsync());
        Assert.Equal(new IssueReleve(false, NotesMobiles.AucunTelephone), await ReleveNotes.LancerAsync());
    }

    [Fact]
    public void Decouper_prend_la_premiere_ligne_non_vide_pour_titre_et_reporte_en_entier_un_titre_trop_long()
    {
        // CRLF endings, surrounding blanks and the leading empty line are dropped. The first
        // non-empty trimmed line becomes the title, and the remaining lines, without the trailing
        // newline, form the body.
        Assert.Equal(("Titre", "ligne 1\nligne 2"), ConversionNotes.Decouper("\r\n  Titre  \r\nligne 1\nligne 2\n"));
        // Text made only of whitespace gives an empty title and an empty body.
        Assert.Equal(("", ""), ConversionNotes.Decouper(" \n \n"));

        // The first line is 119 letters, a space and five more letters, 125 characters in all.
        string long_ = new string('a', 119) + " bcdef";
        var (titre, developpement) = ConversionNotes.Decouper(long_ + "\nsuite");
        // The title keeps the 119 letters, cut at the space, and ends with a space and an
        // ellipsis. The body then holds the whole text, including the long first line.
        Assert.Equal(new string('a', 119) + " …", titre);
        Assert.Equal(long_ + "\nsuite", developpement);
    }

    [Fact]
    public void Une_note_deposee_sur_une_mission_devient_un_evenement_et_quitte_les_notes_en_attente()
    {
        long idMission = new MissionRepository().Enregistrer(new Mission { Libelle = "Audit", Statut = "S_EnCours" });
        var depot = new NoteMobileRepository();
        depot.Importer([new NoteMobile { IdDistant = "n1", Texte = "Appel de Paul\nRappeler lundi", Type = TypesNoteMobile.Evenement }]);
        // The listed row goes through Donnees and then Note to obtain the note to convert.
        var note = ConversionNotes.Note(ConversionNotes.Donnees(depot.Lister().Single()))!;
        var convertie = false;
        EventHandler<NoteMobile> surConversion = (_, _) => convertie = true;
        ConversionNotes.Convertie += surConversion;

        long idEvenement;
        using (var fenetre = new Form())
        {
            // Registered before the conversion opens the event form. It sets the first list field
            // that has real codes to its first non-empty code, then clicks Valider so the form
            // saves without user input.
            QuandOuverte<EvenementDetailForm>(fiche =>
            {
                var action = Enfants<ChampListe>(fiche).First(champ => champ.Elements.Any(e => e.Code.Length > 0));
                action.Code = action.Elements.First(e => e.Code.Length > 0).Code;
                Enfants<BoutonMaterial>(fiche).First(bouton => bouton.Text == "Valider").PerformClick();
            });
            // The form opens over this window, and VersEvenement returns the new event's id,
            // checked below to be positive.
            idEvenement = ConversionNotes.VersEvenement(fenetre, note, idMission);
        }
        ConversionNotes.Convertie -= surConversion;

        Assert.True(idEvenement > 0 && convertie);
        var evenement = new EvenementRepository().TrouveParId(idEvenement)!;
        Assert.Equal(idMission, evenement.IdMission);
        Assert.Contains("Rappeler lundi", evenement.EventDetail);
        var relue = depot.TrouveParId(note.IdNoteMobile);
        // The note is marked converted and points at the event table and the new id, which removes
        // it from the pending list.
        Assert.Equal((EtatNoteMobile.Convertie, ConversionNotes.TableEvenement, idEvenement), (relue.Etat, relue.CibleTable, relue.CibleId));
        Assert.Empty(depot.Lister());
        Assert.Null(ConversionNotes.Note(ConversionNotes.Donnees(relue)));   // une note convertie ne se dépose plus
    }

    // ---- Outils des tests ----

    private sealed record Requete(string Methode, string Chemin, IReadOnlyDictionary<string, string> Entetes, JsonObject? Corps);

    /// <summary>Serveur HTTP local (127.0.0.1) : chaque requête est retenue, la réponse est calculée par <c>repondre</c>.</summary>
    private sealed class Ecoute : IDisposable
    {
        private readonly HttpListener _ecoute = new();
        private readonly Func<Requete, (int Statut, string Json)> _repondre;

        public Ecoute(Func<Requete, (int Statut, string Json)> repondre)
        {
            _repondre = repondre;
            // Binding to port 0 lets the system pick a free port, which is read and then released
            // so that HttpListener can take it.
            var libre = new TcpListener(IPAddress.Loopback, 0);
            libre.Start();
            int port = ((IPEndPoint)libre.LocalEndpoint).Port;
            libre.Stop();
            Adresse = $"http://127.0.0.1:{port}/";
            _ecoute.Prefixes.Add(Adresse);
            _ecoute.Start();
            // The serving loop runs in the background, so the constructor returns once the
            // listener has started.
            _ = Task.Run(ServirAsync);
        }

        public string Adresse { get; }

        /// <summary>
        /// Filled by the serving loop under a lock on the list itself; the tests read it after
        /// their awaited client calls have returned.
        /// </summary>
        public List<Requete> Requetes { get; } = [];

        private async Task ServirAsync()
        {
            while (_ecoute.IsListening)
            {
                HttpListenerContext contexte;
                // Close in Dispose ends IsListening and makes the pending GetContextAsync throw,
                // which ends the loop quietly.
                try { contexte = await _ecoute.GetContextAsync(); }
                catch (Exception) { return; }
                // The body is read whole. An empty body gives a null Corps, and a JSON body that
                // is not an object also gives null through the as cast.
                string brut = new StreamReader(contexte.Request.InputStream, Encoding.UTF8).ReadToEnd();
                // Header names are keyed without regard to case, so tests can look up
                // Authorization or x-api-key in any case.
                var requete = new Requete(contexte.Request.HttpMethod, contexte.Request.Url!.AbsolutePath,
                    contexte.Request.Headers.AllKeys.ToDictionary(cle => cle!, cle => contexte.Request.Headers[cle]!, StringComparer.OrdinalIgnoreCase),
                    brut.Length > 0 ? JsonNode.Parse(brut) as JsonObject : null);
                lock (Requetes) Requetes.Add(requete);
                // Requests are answered one at a time in arrival order, because the loop finishes
                // each context before awaiting the next.
                var (statut, json) = _repondre(requete);
                byte[] octets = Encoding.UTF8.GetBytes(json);
                contexte.Response.StatusCode = statut;
                contexte.Response.ContentType = "application/json; charset=utf-8";
                contexte.Response.OutputStream.Write(octets, 0, octets.Length);
                contexte.Response.Close();
            }
        }

        /// <summary>
        /// Closing the listener stops the loop; the recorded requests stay readable.
        /// </summary>
        public void Dispose() => _ecoute.Close();
    }
}

/*
 * Builds chat-completions requests that carry a bearer key, sends them through the base class, and
 * reads back the message of the first choice. A one-shot prompt goes through Preparer and Lire. A
 * dialogue with tools goes through ConverserAsync, which rebuilds the message array from the
 * history and then loops: it sends the array, and when the reply asks for tools it appends that
 * reply, runs each tool, appends one tool message per call and sends again. The loop ends on a
 * reply without tool calls or after PlafondTours rounds.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace MesMissions.Core.Ia;

/// <summary>
/// Client du protocole OpenAI <c>chat/completions</c>, que parlent aussi OpenRouter, Mistral et
/// xAI : la clé porte dans l'en-tête <c>Authorization: Bearer</c>. Il tient la conversation avec
/// outils du panneau de l'assistant.
/// </summary>
public sealed class ClientOpenAi : ClientIaBase, IClientConversationIa
{
    /// <summary>
    /// Default endpoints: ClientsIa passes one of them to the constructor, and Requete hands it to
    /// Adresse as the fallback, together with the configuration.
    /// </summary>
    public const string AdresseOpenAi = "https://api.openai.com/v1/chat/completions";
    public const string AdresseOpenRouter = "https://openrouter.ai/api/v1/chat/completions";
    public const string AdresseMistral = "https://api.mistral.ai/v1/chat/completions";
    public const string AdresseXAi = "https://api.x.ai/v1/chat/completions";

    /// <summary>Nombre maximal d'allers-retours d'outils dans un même tour de dialogue.</summary>
    private const int PlafondTours = 8;

    /// <summary>
    /// _nom is what Nom returns; _adresseParDefaut is the fallback endpoint given to Adresse on
    /// every request.
    /// </summary>
    private readonly string _nom;
    private readonly string _adresseParDefaut;

    public ClientOpenAi(string nom, string adresseParDefaut, HttpClient? client = null) : base(client)
    {
        _nom = nom;
        _adresseParDefaut = adresseParDefaut;
    }

    public override string Nom => _nom;

    protected override HttpRequestMessage Preparer(ConfigurationIa configuration, string prompt)
    {
        // The system message, when the trimmed prompt is not empty, comes before the single user
        // message; passing null for the tools leaves the tools key out of the body.
        var messages = MessagesSysteme(configuration);
        messages.Add(new JsonObject { ["role"] = "user", ["content"] = prompt });
        return Requete(configuration, messages, null);
    }

    /// <summary>
    /// A body without choices, or a message whose content is not a JSON string (null when only tool
    /// calls came back, for instance), gives an empty string.
    /// </summary>
    protected override string Lire(string corps) => Message(corps) is { } message ? Texte(message) : "";

    /// <summary>
    /// Un tour de dialogue : l'historique part avec le schéma des outils ; chaque outil demandé
    /// est exécuté ici et son résultat renvoyé au modèle, jusqu'à sa réponse en texte.
    /// </summary>
    public async Task<EchangeIa> ConverserAsync(ConfigurationIa configuration, IReadOnlyList<MessageIa> historique,
        IReadOnlyList<OutilIa> outils)
    {
        // History entries written by AuteurIa.Outil are skipped, so earlier tool exchanges are not
        // replayed; every author other than Assistant is sent with the user role.
        var messages = MessagesSysteme(configuration);
        foreach (MessageIa message in historique.Where(message => message.Auteur != AuteurIa.Outil))
        {
            messages.Add(new JsonObject
            {
                ["role"] = message.Auteur == AuteurIa.Assistant ? "assistant" : "user",
                ["content"] = message.Texte,
            });
        }

        // Display names of the tools run during this turn, in call order with duplicates kept;
        // they are returned with the answer however the loop ends.
        var appeles = new List<string>();
        // Each round is one HTTP request. With PlafondTours = 8 the model can ask for tools in
        // eight rounds at most before the fallback message below.
        for (int tour = 0; tour < PlafondTours; tour++)
        {
            using HttpRequestMessage requete = Requete(configuration, messages, outils);
            // The whole array, grown by every earlier round, is cloned into each request. A reply
            // without choices becomes an empty object, which has no tool_calls and so ends the
            // turn with empty text.
            JsonObject reponse = Message(await TransmettreAsync(requete).ConfigureAwait(false)) ?? new JsonObject();
            if (reponse["tool_calls"] is not JsonArray appels || appels.Count == 0)
            {
                return new EchangeIa(Texte(reponse), appeles);
            }

            // The assistant message that holds tool_calls must come before the tool messages that
            // answer it. It is cloned because a JsonNode can have only one parent, and reponse is
            // still attached to the parsed document.
            messages.Add(reponse.DeepClone());
            foreach (JsonObject appel in appels.OfType<JsonObject>())
            {
                string nomApi = (string?)appel["function"]?["name"] ?? "";
                // Tools are matched on NomApi, the name sent in the schema. An unknown name does
                // not throw: it is answered with a failed result that names it.
                OutilIa? outil = outils.FirstOrDefault(candidat => candidat.NomApi == nomApi);
                ResultatOutil resultat = outil is null
                    ? ResultatOutil.Echoue("Outil inconnu : " + nomApi)
                    : outil.Executer(Arguments((string?)appel["function"]?["arguments"] ?? ""));
                // The tool's display name is recorded when the tool is known, otherwise the raw
                // name that was requested.
                appeles.Add(outil?.Nom ?? nomApi);
                messages.Add(new JsonObject
                {
                    ["role"] = "tool",
                    ["tool_call_id"] = (string?)appel["id"] ?? "",
                    ["content"] = resultat.EnJson(),
                });
            }
        }

        // Reached only when all eight rounds asked for tools.
        return new EchangeIa("L'assistant n'a pas conclu après " + PlafondTours + " appels d'outils.", appeles);
    }

    private static JsonArray MessagesSysteme(ConfigurationIa configuration)
    {
        var messages = new JsonArray();
        // A prompt made only of whitespace adds no system message.
        string promptSysteme = configuration.PromptSysteme.Trim();
        if (promptSysteme.Length > 0)
        {
            messages.Add(new JsonObject { ["role"] = "system", ["content"] = promptSysteme });
        }
        return messages;
    }

    private HttpRequestMessage Requete(ConfigurationIa configuration, JsonArray messages, IReadOnlyList<OutilIa>? outils)
    {
        var corps = new JsonObject
        {
            ["model"] = Modele(configuration, ""),
            ["messages"] = messages.DeepClone(),
            ["max_tokens"] = JetonsMaximum,
        };
        // A null or empty tool list leaves out the tools key entirely.
        if (outils is { Count: > 0 })
        {
            corps["tools"] = new JsonArray(outils.Select(Schema).ToArray<JsonNode?>());
        }

        var requete = new HttpRequestMessage(HttpMethod.Post, Adresse(configuration, _adresseParDefaut))
        {
            Content = new StringContent(corps.ToJsonString(), Encoding.UTF8, "application/json"),
        };
        requete.Headers.Add("Authorization", "Bearer " + configuration.CleApi.Trim());
        return requete;
    }

    /// <summary>Le schéma d'un outil : ses paramètres sont tous des textes, tous requis.</summary>
    private static JsonNode Schema(OutilIa outil)
    {
        // For example, CA_Mois gives properties { pMois: { type: string, description } } and
        // required [pMois]; a tool without parameters gives an empty object and an empty required
        // array.
        var proprietes = new JsonObject();
        foreach (ParametreOutil parametre in outil.Parametres)
        {
            proprietes[parametre.Nom] = new JsonObject { ["type"] = "string", ["description"] = parametre.Description };
        }
        return new JsonObject
        {
            ["type"] = "function",
            ["function"] = new JsonObject
            {
                ["name"] = outil.NomApi,
                ["description"] = outil.Description,
                ["parameters"] = new JsonObject
                {
                    ["type"] = "object",
                    ["properties"] = proprietes,
                    ["required"] = new JsonArray(outil.Parametres.Select(p => (JsonNode?)p.Nom).ToArray()),
                },
            },
        };
    }

    /// <summary>Les arguments d'un appel (un objet JSON en texte), chaque valeur rendue en texte.</summary>
    private static Dictionary<string, string> Arguments(string json)
    {
        // This method never throws on bad input: blank text, JSON that is not an object, or
        // malformed JSON all give an empty dictionary. Non-string values keep their JSON text, so
        // {"n": 3, "s": "a", "x": null} gives n → "3", s → "a", x → "".
        var arguments = new Dictionary<string, string>();
        if (json.Trim().Length == 0) return arguments;
        try
        {
            if (JsonNode.Parse(json) is JsonObject objet)
            {
                foreach (KeyValuePair<string, JsonNode?> paire in objet)
                {
                    arguments[paire.Key] = paire.Value is JsonValue texte && texte.GetValueKind() == JsonValueKind.String
                        ? texte.GetValue<string>()
                        : paire.Value?.ToJsonString() ?? "";
                }
            }
        }
        catch (JsonException)
        {
        }
        return arguments;
    }

    /// <summary>
    /// Takes choices[0].message. A missing or empty choices array, or a message that is not an
    /// object, gives null; a body that is not valid JSON throws JsonException to the caller.
    /// </summary>
    private static JsonObject? Message(string corps) =>
        JsonNode.Parse(corps)?["choices"] is JsonArray { Count: > 0 } choix ? choix[0]?["message"] as JsonObject : null;

    private static string Texte(JsonObject message) =>
        message["content"] is JsonValue contenu && contenu.GetValueKind() == JsonValueKind.String
            ? contenu.GetValue<string>()
            : "";
}

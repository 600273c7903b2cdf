/*
 * Builds the HTTP request for a messages-style chat endpoint and turns its JSON reply back into
 * plain text; the base class sends the request built by Preparer and hands the response body to
 * Lire.
 */
using System.Text;
using System.Text.Json;

namespace MesMissions.Core.Ia;

/// <summary>
/// Client du protocole Anthropic <c>messages</c> : la clé porte dans l'en-tête <c>x-api-key</c>,
/// la version de l'API dans <c>anthropic-version</c>.
/// </summary>
public sealed class ClientAnthropic : ClientIaBase
{
    public const string AdresseParDefaut = "https://api.anthropic.com/v1/messages";
    public const string VersionApi = "2023-06-01";

    public ClientAnthropic(HttpClient? client = null) : base(client)
    {
    }

    public override string Nom => "Anthropic";

    protected override HttpRequestMessage Preparer(ConfigurationIa configuration, string prompt)
    {
        // A blank system prompt becomes null, which the base serializer then leaves out of the
        // body entirely.
        string promptSysteme = configuration.PromptSysteme.Trim();
        var requete = new HttpRequestMessage(HttpMethod.Post, Adresse(configuration, AdresseParDefaut))
        {
            Content = CorpsJson(new
            {
                model = Modele(configuration, ""),
                max_tokens = JetonsMaximum,
                system = promptSysteme.Length > 0 ? promptSysteme : null,
                messages = new[] { new { role = "user", content = prompt } },
            }),
        };
        // The key is trimmed before it goes into the header, and the API version is added to every
        // request.
        requete.Headers.Add("x-api-key", configuration.CleApi.Trim());
        requete.Headers.Add("anthropic-version", VersionApi);
        return requete;
    }

    protected override string Lire(string corps)
    {
        using var document = JsonDocument.Parse(corps);
        // An object body with no content array, or a content that is not an array, yields an empty
        // string rather than an exception.
        if (!document.RootElement.TryGetProperty("content", out JsonElement contenu)
            || contenu.ValueKind != JsonValueKind.Array)
        {
            return "";
        }

        var texte = new StringBuilder();
        // Only blocks typed "text" are kept, appended in order with no separator; blocks of any
        // other type are skipped.
        foreach (JsonElement bloc in contenu.EnumerateArray())
        {
            if (bloc.TryGetProperty("type", out JsonElement type) && type.GetString() == "text"
                && bloc.TryGetProperty("text", out JsonElement fragment))
            {
                texte.Append(fragment.GetString());
            }
        }
        return texte.ToString();
    }
}

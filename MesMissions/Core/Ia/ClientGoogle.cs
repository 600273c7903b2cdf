/*
 * Builds a Gemini generateContent request from the configuration and reads the reply text back.
 * Preparer puts the model into the address and sends the prompt as a single user turn. It adds the
 * system prompt only when that prompt is not blank, caps the output at JetonsMaximum, and passes
 * the trimmed key in a header. Lire joins the text parts of the first candidate and returns an
 * empty string when that structure is missing.
 */
using System.Text;
using System.Text.Json;

namespace MesMissions.Core.Ia;

/// <summary>
/// Client du protocole Google Gemini : <c>generateContent</c>, la cle porte dans
/// l'en-tete <c>x-goog-api-key</c>.
/// </summary>
public sealed class ClientGoogle : ClientIaBase
{
    public const string AdresseParDefaut =
        "https://generativelanguage.googleapis.com/v1beta/models/{modele}:generateContent";

    public ClientGoogle(HttpClient? client = null) : base(client)
    {
    }

    public override string Nom => "Google";

    protected override HttpRequestMessage Preparer(ConfigurationIa configuration, string prompt)
    {
        string modele = Modele(configuration, "");
        // The placeholder is also replaced in a custom address: for model "m1", the default
        // becomes ".../models/m1:generateContent".
        string adresse = Adresse(configuration, AdresseParDefaut).Replace("{modele}", modele);
        string prompteSysteme = configuration.PromptSysteme.Trim();

        // systemInstruction is null when the trimmed system prompt is empty, so no blank
        // instruction is sent.
        var requete = new HttpRequestMessage(HttpMethod.Post, adresse)
        {
            Content = CorpsJson(new
            {
                contents = new[] { new { role = "user", parts = new[] { new { text = prompt } } } },
                systemInstruction = prompteSysteme.Length > 0
                    ? new { parts = new[] { new { text = prompteSysteme } } }
                    : null,
                generationConfig = new { maxOutputTokens = JetonsMaximum },
            }),
        };
        requete.Headers.Add("x-goog-api-key", configuration.CleApi.Trim());
        return requete;
    }

    protected override string Lire(string corps)
    {
        using var document = JsonDocument.Parse(corps);
        // A missing, non-array or empty candidates list yields "" rather than an exception.
        if (!document.RootElement.TryGetProperty("candidates", out var candidats)
            || candidats.ValueKind != JsonValueKind.Array
            || candidats.GetArrayLength() == 0)
        {
            return "";
        }

        if (!candidats[0].TryGetProperty("content", out JsonElement contenu)
            || !contenu.TryGetProperty("parts", out var parts)
            || parts.ValueKind != JsonValueKind.Array)
        {
            return "";
        }

        var texte = new StringBuilder();
        // Parts without a text property are skipped and the remaining fragments are joined with no
        // separator.
        foreach (JsonElement part in parts.EnumerateArray())
        {
            if (part.TryGetProperty("text", out JsonElement fragment))
            {
                texte.Append(fragment.GetString());
            }
        }

        return texte.ToString();
    }
}

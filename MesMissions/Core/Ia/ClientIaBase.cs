using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MesMissions.Core.Ia;

/// <summary>
/// Socle des clients d'un fournisseur d'IA : la sous-classe prépare la requête de son protocole
/// (<see cref="Preparer"/>) et lit le texte de la réponse (<see cref="Lire"/>) ; l'envoi, le
/// contrôle du statut et les réglages communs (modèle, adresse, plafond de jetons) sont ici.
/// </summary>
public abstract class ClientIaBase : IClientIa
{
    /// <summary>Transport partagé par défaut : les réponses d'un modèle peuvent être longues à venir.</summary>
    private static readonly HttpClient TransportParDefaut = new() { Timeout = TimeSpan.FromMinutes(3) };

    /// <summary>
    /// Null members are left out of request bodies, so optional fields are omitted rather than sent
    /// as null.
    /// </summary>
    private static readonly JsonSerializerOptions OptionsJson = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    protected ClientIaBase(HttpClient? client = null)
    {
        // Clients given no HttpClient share one with a three-minute timeout; a supplied client
        // keeps its own settings.
        Transport = client ?? TransportParDefaut;
    }

    /// <summary>Transport HTTP du client.</summary>
    protected HttpClient Transport { get; }

    public abstract string Nom { get; }

    /// <summary>Plafond des jetons de la réponse.</summary>
    public int JetonsMaximum => 4096;

    /// <summary>La requête du protocole pour ce prompt.</summary>
    protected abstract HttpRequestMessage Preparer(ConfigurationIa configuration, string prompt);

    /// <summary>Le texte de la réponse, tiré du corps JSON renvoyé.</summary>
    protected abstract string Lire(string corps);

    public async Task<string> EnvoyerAsync(ConfigurationIa configuration, string prompt)
    {
        using HttpRequestMessage requete = Preparer(configuration, prompt);
        return Lire(await TransmettreAsync(requete).ConfigureAwait(false));
    }

    /// <summary>Le modèle configuré, ou celui par défaut s'il est vide.</summary>
    protected static string Modele(ConfigurationIa configuration, string parDefaut)
    {
        string modele = configuration.Modele.Trim();
        return modele.Length > 0 ? modele : parDefaut;
    }

    /// <summary>L'adresse configurée, ou celle du fournisseur si elle est vide.</summary>
    protected static string Adresse(ConfigurationIa configuration, string parDefaut)
    {
        string adresse = configuration.Adresse.Trim();
        return adresse.Length > 0 ? adresse : parDefaut;
    }

    /// <summary>Corps JSON d'une requête ; les membres nuls ne sont pas écrits.</summary>
    protected static HttpContent CorpsJson(object corps)
    {
        return new StringContent(JsonSerializer.Serialize(corps, OptionsJson), Encoding.UTF8, "application/json");
    }

    /// <summary>
    /// Envoie la requête et rend le corps de la réponse. Un statut d'échec lève une
    /// <see cref="HttpRequestException"/> portant le message d'erreur du fournisseur.
    /// </summary>
    protected async Task<string> TransmettreAsync(HttpRequestMessage requete)
    {
        using HttpResponseMessage reponse = await Transport.SendAsync(requete).ConfigureAwait(false);
        // The body is read before the status is checked, so a failure can quote the provider's
        // message.
        string corps = await reponse.Content.ReadAsStringAsync().ConfigureAwait(false);
        if (!reponse.IsSuccessStatusCode)
        {
            // This gives, for example, "Anthropic a répondu 401 (Unauthorized) : " followed by the
            // message.
            throw new HttpRequestException($"{Nom} a répondu {(int)reponse.StatusCode} ({reponse.StatusCode}) : "
                + MessageErreur(corps));
        }
        return corps;
    }

    /// <summary>Le message d'un corps d'erreur (<c>error.message</c> chez tous les fournisseurs), sinon le corps brut.</summary>
    private static string MessageErreur(string corps)
    {
        // A body that is not JSON, including an empty one, throws JsonException and falls back to
        // the raw text.
        try
        {
            using var document = JsonDocument.Parse(corps);
            if (document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty("error", out JsonElement erreur))
            {
                // The error is accepted either as a plain string or as an object carrying message.
                if (erreur.ValueKind == JsonValueKind.String) return erreur.GetString() ?? "";
                if (erreur.ValueKind == JsonValueKind.Object && erreur.TryGetProperty("message", out JsonElement message))
                    return message.GetString() ?? "";
            }
        }
        catch (JsonException)
        {
        }
        // A raw body is cut to 300 characters to keep the exception message short.
        return corps.Length > 300 ? corps[..300] : corps;
    }
}

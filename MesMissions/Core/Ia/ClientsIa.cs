namespace MesMissions.Core.Ia;

/// <summary>
/// Le client qui parle le protocole de la configuration : celui choisi, à défaut celui du
/// fournisseur ; un fournisseur <c>PERSO</c> sans protocole parle OpenAI.
/// </summary>
public static class ClientsIa
{
    /// <summary>Le client de la configuration, ou null sans fournisseur ou pour un protocole inconnu.</summary>
    public static IClientIa? Pour(ConfigurationIa configuration)
    {
        // An inactive configuration gives null without the protocol being looked at.
        if (!configuration.Active)
        {
            return null;
        }

        string protocole = configuration.Protocole.Trim();
        if (protocole.Length == 0)
        {
            // An empty protocol falls back to the provider code. That code must then equal one of
            // the ProtocolesIa constants, or the switch gives null.
            protocole = configuration.Fournisseur == FournisseursIa.Personnalise
                ? ProtocolesIa.OpenAi
                : configuration.Fournisseur;
        }

        return protocole switch
        {
            ProtocolesIa.Google => new ClientGoogle(),
            ProtocolesIa.Anthropic => new ClientAnthropic(),
            ProtocolesIa.OpenAi => new ClientOpenAi("OpenAI", ClientOpenAi.AdresseOpenAi),
            ProtocolesIa.OpenRouter => new ClientOpenAi("OpenRouter", ClientOpenAi.AdresseOpenRouter),
            ProtocolesIa.Mistral => new ClientOpenAi("Mistral", ClientOpenAi.AdresseMistral),
            ProtocolesIa.XAi => new ClientOpenAi("xAI", ClientOpenAi.AdresseXAi),
            _ => null,
        };
    }

    /// <summary>
    /// L'envoi réel d'un prompt, que l'application hôte assigne à <see cref="AgentIa.Transport"/>.
    /// </summary>
    public static Task<string> EnvoyerAsync(ConfigurationIa configuration, string prompt)
    {
        // When Active is true, a null client can only mean the protocol matched no case.
        IClientIa client = Pour(configuration)
            ?? throw new InvalidOperationException(configuration.Active
                ? $"Le protocole « {configuration.Protocole} » n'est pas pris en charge."
                : "Aucun fournisseur n'est défini !");
        return client.EnvoyerAsync(configuration, prompt);
    }
}

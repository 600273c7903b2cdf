using MesMissions.Core.Ia;

namespace MesMissions.Core.Ia;

/// <summary>
/// Envoi des prompts au fournisseur d'IA. Le branchement serveur ne vit pas dans Mes Missions :
/// l'application hôte assigne <see cref="Transport"/> à l'envoi réel, et ce noyau garde les mêmes
/// points d'appel.
/// </summary>
public static class AgentIa
{
    /// <summary>
    /// Envoi réel du prompt, assigné par l'application hôte. Sans transport assigné, l'envoi
    /// échoue.
    /// </summary>
    public static Func<ConfigurationIa, string, Task<string>> Transport { get; set; }

    /// <summary>
    /// Vrai si un transport est assigné : l'interroger avant <see cref="EnvoyerAsync"/> quand une
    /// erreur explicite n'est pas souhaitée.
    /// </summary>
    public static bool Disponible => Transport != null;

    /// <summary>
    /// Message de l'exception levée par l'envoi si aucun transport n'est assigné.
    /// </summary>
    public const string MessageSansTransport = "Le dialogue avec le fournisseur n'est pas encore branché : les "
        + "réglages sont en place, mais le client d'envoi reste à écrire.";

    /// <summary>
    /// Envoi du prompt via le transport assigné par l'application hôte. Sans transport, exception
    /// <see cref="InvalidOperationException"/> (message <see cref="MessageSansTransport"/>).
    /// </summary>
    public static Task<string> EnvoyerAsync(ConfigurationIa configuration, string prompt)
    {
        // The property is read once into a local, so the null check and the call use the same
        // delegate even if the host reassigns Transport in between.
        var envoi = Transport;
        if (envoi == null)
        {
            throw new InvalidOperationException(MessageSansTransport);
        }
        // The transport's task is returned as it is; its failures reach the caller only when that
        // task is awaited.
        return envoi(configuration, prompt);
    }
}

/// <summary>
/// Information injectable dans un prompt : un code entre crochets (par exemple <c>date</c>) et sa
/// valeur.
/// </summary>
public sealed class InformationIa
{
    /// <summary>
    /// No validation is done: the code and the value are stored as given, null included.
    /// </summary>
    public InformationIa(string code, string valeur)
    {
        Code = code;
        Valeur = valeur;
    }

    public string Code { get; set; }

    public string Valeur { get; set; }
}

namespace MesMissions.Core;

/// <summary>
/// Vérifie que le serveur d'envoi répond et que l'authentification est acceptée.
/// </summary>
public static class TestSmtp
{
    /// <summary>Le délai d'attente respecté lors d'un test d'envoi.</summary>
    public const int DelaiMs = SessionSmtp.DelaiMs;

    /// <summary>Ouvre une session de test ; <see cref="Resultat.Message"/> décrit le résultat.</summary>
    public static Resultat Essayer(ReglagesMail reglages)
    {
        var tentative = SessionSmtp.Ouvrir(reglages);
        if (tentative.Session is not { } session)
            return new Resultat(false, tentative.Erreur);
        // The session only proves that connection and login work. Disposing it sends QUIT and
        // closes it at once.
        using (session)
            return new Resultat(true, session.Bienvenue);
    }

    /// <summary>Le résultat d'un test de connexion au serveur d'envoi.</summary>
    public sealed record Resultat(bool Reussi, string Message);
}

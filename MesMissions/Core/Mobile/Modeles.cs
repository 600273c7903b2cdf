namespace MesMissions.Core.Mobile;

/// <summary>Erreur du service de notes ; <c>JetonRefuse</c> signale que le jeton a été refusé.</summary>
public sealed class ErreurServiceNotes(string message, bool jetonRefuse = false, Exception? cause = null)
    : Exception(message, cause)
{
    /// <summary>
    /// Defaults to false, so only callers that pass jetonRefuse set it. The cause becomes
    /// InnerException.
    /// </summary>
    public bool JetonRefuse { get; } = jetonRefuse;
}

public sealed record EtatPoste(string Nom, TelephoneLie? Telephone, int ARelever, string Code, DateTime? CodeExpireLe);

public sealed record TelephoneLie(string Nom, DateTime LieLe, DateTime VuLe);

public sealed record CodeLiaison(string Code, DateTime ExpireLe, int ValableMinutes);

/// <summary>Mission visible au téléphone.</summary>
public sealed record MissionPourTelephone(long Id, string Libelle);

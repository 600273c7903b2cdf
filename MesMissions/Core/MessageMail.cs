namespace MesMissions.Core;

/// <summary>
/// Un message mail : destinataires, copies, sujet, corps HTML et expéditeur.
/// </summary>
public sealed class MessageMail
{
    public List<string> Destinataires { get; } = new();

    public List<string> Copie { get; } = new();

    /// <summary>Destinataires en copie invisible (cachée).</summary>
    public List<string> CopieInvisible { get; } = new();

    public string Sujet { get; set; } = "";

    /// <summary>Le corps du message, en HTML.</summary>
    public string Html { get; set; } = "";

    public string Expediteur { get; set; } = "";

    /// <summary>Renseigne les champs que l'appelant ne tient pas : l'expéditeur.</summary>
    public void Completer()
    {
        // This always overwrites any sender the caller had set.
        Expediteur = Configuration.MailExpediteur;
    }

    /// <summary>
    /// Ajoute le bloc de signature au corps du message — s'il y en a une, et pas
    /// déjà insérée.
    /// </summary>
    public void AjouterLaSignature()
    {
        string signature = Configuration.MailSignature.Trim();
        // The Contains check means repeated calls add the signature only once. A blank configured
        // signature adds nothing.
        if (signature.Length == 0 || Html.Contains(signature))
            return;
        // The "<p></p>" spacer is added only when the body has visible content; an empty or blank
        // body gets just the signature.
        Html += (Html.Trim().Length > 0 ? "<p></p>" : "") + signature;
    }

    /// <summary>
    /// Joint plusieurs adresses par « ; », ignore les adresses vides.
    /// </summary>
    public static string Joindre(IEnumerable<string> adresses)
        => string.Join(";", adresses.Where(adresse => adresse.Trim().Length > 0));
}

namespace MesMissions.Core;

/// <summary>Les réglages du serveur d'envoi des messages.</summary>
public sealed record ReglagesMail(
    string Serveur,
    int Port,
    bool Tls,
    string Utilisateur,
    string MotDePasse,
    string Expediteur,
    string Nom,
    bool CopieCachee = false,
    string AdresseCopieCachee = "")
{
    /// <summary>Les réglages en vigueur dans la configuration.</summary>
    public static ReglagesMail Actuels => new(
        Configuration.MailServeur,
        Configuration.MailPort,
        Configuration.MailTls,
        Configuration.MailUtilisateur,
        Configuration.MailMotDePasse,
        Configuration.MailExpediteur,
        Configuration.MailNomExpediteur,
        Configuration.MailCopieCachee,
        Configuration.MailAdresseCopieCachee);

    /// <summary>L'adresse qui reçoit la copie cachée ; vide sans copie cachée.</summary>
    public string DestinataireDeLaCopieCachee()
    {
        // Empty string, never null, means no blind copy is sent.
        if (!CopieCachee)
            return "";
        var adresse = AdresseCopieCachee.Trim();
        // A blank copy address falls back to the sender, so turning blind copy on without an
        // address copies the sender.
        return adresse.Length > 0 ? adresse : Expediteur.Trim();
    }
}

using System.Net.Sockets;
using System.Security.Authentication;
using System.Text;
using MesMissions.Data;
using MesMissions.Models;

namespace MesMissions.Core;

/// <summary>
/// Envoi d'un message par le serveur SMTP de l'utilisateur.
///
/// La session (connexion, chiffrement, authentification) est ouverte par
/// <see cref="SessionSmtp"/> ; cette classe dialogue avec le serveur et écrit
/// le message lui-même en MIME.
/// </summary>
public static class EnvoiSmtp
{
    /// <summary>Vrai si l'utilisateur peut envoyer le mail à partir de l'appli.</summary>
    public static bool Disponible => Configuration.MailInterne
        && Configuration.MailServeur.Trim().Length > 0
        && Configuration.MailExpediteur.Trim().Length > 0;

    /// <summary>
    /// Message holds either the error text to show the user or, on success, the confirmation that
    /// lists every address the server accepted.
    /// </summary>
    public sealed record Resultat(bool Reussi, string Message);

    public static Resultat Envoyer(ReglagesMail reglages, string destinataire,
        string sujet, string corpsHtml, string pieceJointe = "")
    {
        var message = new MessageMail { Sujet = sujet, Html = corpsHtml };
        message.Destinataires.Add(destinataire);
        return Envoyer(reglages, message, pieceJointe);
    }

    /// <summary>
    /// An empty path means no attachment. Any other value becomes a one-element list.
    /// </summary>
    public static Resultat Envoyer(ReglagesMail reglages, MessageMail message, string pieceJointe = "")
        => Envoyer(reglages, message,
            pieceJointe.Length == 0 ? Array.Empty<string>() : new[] { pieceJointe });

    /// <summary>Envoie plusieurs pièces jointes dans le même mail.</summary>
    public static Resultat Envoyer(ReglagesMail reglages, MessageMail message,
        IReadOnlyList<string> piecesJointes)
    {
        // To, Cc and Bcc are checked together after trimming, so a message with only blind copies
        // passes. Blank entries do not count. No connection is opened for an empty list.
        if (Adresses(message).Count == 0)
            return new Resultat(false, "Indiquez au moins un destinataire.");

        var ouverture = SessionSmtp.Ouvrir(reglages);
        if (ouverture.Session is null)
            return new Resultat(false, ouverture.Erreur);

        // The session is disposed on every return, including a refusal in the middle of the
        // dialogue.
        using var session = ouverture.Session;
        // Only network, TLS and aggregate errors become a Resultat. Any other exception reaches
        // the caller, for example an UnauthorizedAccessException while reading an attachment.
        try
        {
            return Expedier(session, reglages, message, piecesJointes);
        }
        catch (Exception ex) when (ex is SocketException or IOException
            or AuthenticationException or AggregateException)
        {
            return new Resultat(false, SessionSmtp.Expliquer(ex));
        }
    }

    private static List<string> Adresses(MessageMail message) =>
        message.Destinataires.Concat(message.Copie).Concat(message.CopieInvisible)
            .Select(adresse => adresse.Trim())
            .Where(adresse => adresse.Length > 0)
            .ToList();

    /// <summary>
    /// Les adresses auxquelles envoyer réellement : le destinataire, la copie,
    /// la copie cachée, et l'adresse de copie automatique lorsqu'elle est
    /// définie. SMTP se distribue ainsi indépendamment des en-têtes.
    /// </summary>
    private static List<string> AdressesEtCopieCachee(ReglagesMail reglages, MessageMail message)
    {
        // The automatic copy is added only if no address already matches it, ignoring case.
        // Duplicates inside the message's own lists are kept and each gets its own RCPT TO.
        var adresses = Adresses(message);
        var copie = reglages.DestinataireDeLaCopieCachee();
        if (copie.Length > 0 && !adresses.Any(adresse =>
                string.Equals(adresse, copie, StringComparison.OrdinalIgnoreCase)))
            adresses.Add(copie);
        return adresses;
    }

    private static Resultat Expedier(SessionSmtp session, ReglagesMail reglages,
        MessageMail message, IReadOnlyList<string> piecesJointes)
    {
        // Émetteur puis destinataires : MAIL FROM puis RCPT TO.
        // 250/251 = « oui, je prends le relais ».
        var reponse = session.Commande($"MAIL FROM:<{reglages.Expediteur}>");
        if (!SessionSmtp.Accepte(reponse, "250"))
            return new Resultat(false, "L'expéditeur a été refusé : " + reponse);

        // The blind copy and the automatic copy travel only through RCPT TO. Composer never writes
        // a Bcc header, so these addresses stay out of the headers.
        var toutes = AdressesEtCopieCachee(reglages, message);
        foreach (var adresse in toutes)
        {
            reponse = session.Commande($"RCPT TO:<{adresse}>");
            // 251 means the server will forward. A single refusal stops the send before DATA, so
            // nothing is delivered even if earlier recipients were accepted.
            if (!SessionSmtp.Accepte(reponse, "250") && !SessionSmtp.Accepte(reponse, "251"))
                return new Resultat(false, $"Le destinataire {adresse} a été refusé : " + reponse);
        }

        reponse = session.Commande("DATA");
        // 354 is the server's go-ahead to send the content.
        if (!SessionSmtp.Accepte(reponse, "354"))
            return new Resultat(false, "Le serveur refuse le contenu : " + reponse);

        // The message is composed only after the server has accepted every recipient. A failure
        // while reading an attachment therefore happens with the session already in DATA state.
        reponse = session.Donnees(Composer(reglages, message, piecesJointes));
        if (!SessionSmtp.Accepte(reponse, "250"))
            return new Resultat(false, "Le serveur a refusé le message : " + reponse);

        return new Resultat(true, $"Message envoyé à {string.Join(", ", toutes)}.");
    }

    /// <summary>
    /// Le message tel qu'il sortira de l'application, sous forme MIME :
    /// en-têtes, corps HTML encodé en base64 et, s'il y en a, pièces jointes
    /// <c>attachment; filename="x"</c> dans un mail « multipart ».
    /// </summary>
    public static string Composer(ReglagesMail reglages, string destinataire,
        string sujet, string corpsHtml, string pieceJointe = "")
    {
        var message = new MessageMail { Sujet = sujet, Html = corpsHtml };
        message.Destinataires.Add(destinataire);
        return Composer(reglages, message, pieceJointe);
    }

    public static string Composer(ReglagesMail reglages, MessageMail message, string pieceJointe = "") =>
        Composer(reglages, message, pieceJointe.Length == 0 ? Array.Empty<string>() : new[] { pieceJointe });

    public static string Composer(ReglagesMail reglages, MessageMail message,
        IReadOnlyList<string> piecesJointes)
    {
        var texteHtml = message.Html;
        var donnees = new StringBuilder();
        donnees.AppendLine($"From: {Adresse(reglages.Nom, reglages.Expediteur)}");
        donnees.AppendLine($"To: {Liste(message.Destinataires)}");
        if (Liste(message.Copie).Length > 0)
            donnees.AppendLine($"Cc: {Liste(message.Copie)}");
        donnees.AppendLine($"Subject: {EnteteEncodee(message.Sujet)}");
        donnees.AppendLine($"Date: {DateEnteteMail(DateTimeOffset.Now)}");
        donnees.AppendLine("MIME-Version: 1.0");

        if (piecesJointes.Count == 0)
        {
            donnees.AppendLine("Content-Type: text/html; charset=utf-8");
            donnees.AppendLine("Content-Transfer-Encoding: base64");
            donnees.AppendLine();
            donnees.Append(Encoder(Encoding.UTF8.GetBytes(texteHtml)));
        }
        else
        {
            // Les pièces jointes exigent un mail « multipart » : d'abord le
            // corps, les fichiers ensuite, encodés en base64.
            var limite = "MesMissions-" + Guid.NewGuid().ToString("N");
            donnees.AppendLine($"Content-Type: multipart/mixed; boundary=\"{limite}\"");
            donnees.AppendLine();

            donnees.AppendLine("--" + limite);
            donnees.AppendLine("Content-Type: text/html; charset=utf-8");
            donnees.AppendLine("Content-Transfer-Encoding: base64");
            donnees.AppendLine();
            // AppendLine, not Append, so the next boundary starts on its own line.
            donnees.AppendLine(Encoder(Encoding.UTF8.GetBytes(texteHtml)));

            foreach (var piece in piecesJointes)
            {
                // Only the file name goes into the headers. The file itself is read from the full
                // path.
                var nom = Path.GetFileName(piece);
                donnees.AppendLine("--" + limite);
                donnees.AppendLine($"Content-Type: application/octet-stream; name=\"{nom}\"");
                donnees.AppendLine("Content-Transfer-Encoding: base64");
                donnees.AppendLine($"Content-Disposition: attachment; filename=\"{nom}\"");
                donnees.AppendLine();
                donnees.AppendLine(Encoder(File.ReadAllBytes(piece)));
            }
            // The trailing "--" closes the multipart body. Without it the last part is left open.
            donnees.AppendLine("--" + limite + "--");
        }

        return donnees.ToString();
    }

    /// <summary>
    /// Date d'un en-tête de mail, au format de la RFC 5322 : jours et mois en
    /// anglais quelle que soit la langue du poste, d'où la culture invariante,
    /// et décalage horaire sans deux-points (+0200).
    /// </summary>
    public static string DateEnteteMail(DateTimeOffset moment)
    {
        var jourEtHeure = moment.ToString("ddd, dd MMM yyyy HH:mm:ss",
            System.Globalization.CultureInfo.InvariantCulture);
        // "zzz" gives "+02:00". Removing the colon gives "+0200".
        var decalage = moment.ToString("zzz",
            System.Globalization.CultureInfo.InvariantCulture).Replace(":", "");
        return jourEtHeure + " " + decalage;
    }

    private static string Liste(IEnumerable<string> adresses) =>
        string.Join(", ", adresses.Select(adresse => adresse.Trim())
                                  .Where(adresse => adresse.Length > 0)
                                  .Select(adresse => $"<{adresse}>"));

    private static string Adresse(string nom, string adresse) =>
        nom.Trim().Length == 0 ? $"<{adresse}>" : $"{EnteteEncodee(nom)} <{adresse}>";

    private static string EnteteEncodee(string valeur)
    {
        // Les en-têtes MIME n'acceptent que de l'ASCII. Dès qu'un accent
        // arrive (sujet, nom de l'expéditeur), l'en-tête est encodé en
        // base64 UTF-8 — la règle MIME de RFC 2047.
        if (valeur.All(caractere => char.IsAscii(caractere)))
            return valeur;

        return "=?utf-8?B?" + SessionSmtp.EnBase64(valeur) + "?=";
    }

    /// <summary>
    /// InsertLineBreaks wraps the output every 76 characters, the MIME line length limit.
    /// </summary>
    private static string Encoder(byte[] donnees) =>
        Convert.ToBase64String(donnees, Base64FormattingOptions.InsertLineBreaks);
}

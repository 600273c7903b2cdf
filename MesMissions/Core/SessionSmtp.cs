/*
 * Connects to a mail server and returns either a session that is ready to send or a message
 * explaining the failure. Ouvrir opens the TCP socket, adds TLS at once on port 465, then calls
 * Presenter, which reads the greeting, sends EHLO, may switch to TLS with STARTTLS and finally
 * calls Authentifier. Each step returns an empty string on success or an error text, so the first
 * refusal ends the chain. The stream, reader and writer are state shared by every command, and
 * Presenter replaces all three together when encryption starts. Commande and Donnees both read the
 * server's reply through Reponse, and Dispose sends QUIT before releasing everything.
 */
using System.Net.Security;
using System.Net.Sockets;
using System.Text;

namespace MesMissions.Core;

/// <summary>
/// Une connexion SMTP ouverte : présentation, authentification et envoi des messages.
/// </summary>
public sealed class SessionSmtp : IDisposable
{
    /// <summary>Délai d'attente des opérations réseau.</summary>
    public const int DelaiMs = 10_000;

    /// <summary>
    /// With Tls set, this port gets encryption before any SMTP exchange, and every other port gets
    /// STARTTLS instead.
    /// </summary>
    private const int PortTlsImplicite = 465;

    private readonly TcpClient _client;
    /// <summary>
    /// These three are not readonly because Presenter swaps them for encrypted ones after STARTTLS.
    /// </summary>
    private Stream _flux;
    private StreamReader _lecteur;
    private StreamWriter _ecrivain;

    /// <summary>La présentation du serveur, une fois l'authentification réussie.</summary>
    public string Bienvenue { get; private set; } = "";

    private SessionSmtp(TcpClient client, Stream flux)
    {
        _client = client;
        _flux = flux;
        (_lecteur, _ecrivain) = Habiller(flux);
    }

    /// <summary>
    /// Ouvre la connexion et l'authentifie ; <see cref="Ouverture.Erreur"/> explique l'échec.
    /// </summary>
    public static Ouverture Ouvrir(ReglagesMail reglages)
    {
        if (reglages.Serveur.Trim().Length == 0)
            return new Ouverture(null, "Aucun serveur n'est indiqué.");
        TcpClient? client = null;
        try
        {
            client = new TcpClient { SendTimeout = DelaiMs, ReceiveTimeout = DelaiMs };
            // The connection attempt is bounded by Wait, because the send and receive timeouts do
            // not cover connecting. A connection failure comes out of Wait as an
            // AggregateException, which the catch below handles.
            if (!client.ConnectAsync(reglages.Serveur, reglages.Port).Wait(DelaiMs))
            {
                client.Dispose();
                return new Ouverture(null, $"Pas de réponse de {reglages.Serveur}:{reglages.Port}.");
            }
            // For example, Tls with port 465 encrypts immediately, while Tls with port 587 starts
            // in plain text and upgrades in Presenter.
            var chiffreDesLeDebut = reglages.Tls && reglages.Port == PortTlsImplicite;
            Stream flux = client.GetStream();
            if (chiffreDesLeDebut)
                flux = Chiffrer(flux, reglages.Serveur);
            var session = new SessionSmtp(client, flux);
            var erreurConnexion = session.Presenter(reglages, chiffreDesLeDebut);
            if (erreurConnexion.Length > 0)
            {
                // Dispose still sends QUIT, so even a refused session is closed with the server.
                session.Dispose();
                return new Ouverture(null, erreurConnexion);
            }
            return new Ouverture(session, "");
        }
        catch (Exception e) when (e is SocketException or IOException
                                       or System.Security.Authentication.AuthenticationException
                                       or AggregateException)
        {
            client?.Dispose();
            return new Ouverture(null, Expliquer(e));
        }
    }

    /// <summary>Envoie une commande et renvoie la réponse du serveur.</summary>
    public string Commande(string texte)
    {
        _ecrivain.Write(texte + "\r\n");
        return Reponse();
    }

    /// <summary>Envoie le corps d'un message, fin de ligne par fin de ligne.</summary>
    public string Donnees(string message)
    {
        // CRLF is first folded into LF so that every line is resent with exactly one CRLF. A line
        // starting with a dot gets an extra dot, so ".fin" goes out as "..fin", and the server
        // does not read it as the lone dot that ends the data.
        foreach (var ligne in message.Replace("\r\n", "\n").Split('\n'))
            _ecrivain.Write((ligne.StartsWith('.') ? "." + ligne : ligne) + "\r\n");
        _ecrivain.Write(".\r\n");
        return Reponse();
    }

    /// <summary>Clot poliment la session et libère la connexion.</summary>
    public void Dispose()
    {
        try
        {
            // QUIT fails if the server has already closed the connection, so only those exceptions
            // are ignored before the resources are released.
            Commande("QUIT");
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException)
        {
            // le serveur aura déjà coupé : rien de plus à faire
        }
        _ecrivain.Dispose();
        _lecteur.Dispose();
        _flux.Dispose();
        _client.Dispose();
    }

    /// <summary>La réponse est un succès lorsqu'elle commence par le code attendu.</summary>
    public static bool Accepte(string reponse, string code) =>
        reponse.StartsWith(code, StringComparison.Ordinal);

    private string Presenter(ReglagesMail reglages, bool chiffreDesLeDebut)
    {
        var reponse = Reponse();
        if (!Accepte(reponse, "220"))
            return "Le serveur a refusé la connexion : " + reponse;
        reponse = Commande("EHLO MesMissions");
        if (!Accepte(reponse, "250"))
            return "Le serveur a refusé la présentation : " + reponse;
        if (reglages.Tls && !chiffreDesLeDebut)
        {
            reponse = Commande("STARTTLS");
            if (!Accepte(reponse, "220"))
                return "Le serveur refuse la connexion chiffrée : " + reponse;
            // The old reader and writer were built with leaveOpen, so the stream survives while it
            // is wrapped in SslStream and then given new reader and writer objects.
            _flux = Chiffrer(_flux, reglages.Serveur);
            (_lecteur, _ecrivain) = Habiller(_flux);
            // EHLO is sent again because, under the STARTTLS standard, the server discards what it
            // learned before encryption.
            reponse = Commande("EHLO MesMissions");
            if (!Accepte(reponse, "250"))
                return "Le serveur a refusé la présentation chiffrée : " + reponse;
        }
        return Authentifier(reglages);
    }

    private string Authentifier(ReglagesMail reglages)
    {
        // An empty user name skips AUTH entirely, for servers that accept mail without a login.
        if (reglages.Utilisateur.Length == 0)
        {
            Bienvenue = "Connexion établie. Aucun identifiant à vérifier.";
            return "";
        }
        // AUTH LOGIN expects a 334 prompt before the user name and another before the password,
        // then 235 once the password is accepted.
        var reponse = Commande("AUTH LOGIN");
        if (!Accepte(reponse, "334"))
            return "Le serveur refuse l'authentification : " + reponse;
        reponse = Commande(EnBase64(reglages.Utilisateur));
        if (!Accepte(reponse, "334"))
            return "Identifiant refusé : " + reponse;
        reponse = Commande(EnBase64(reglages.MotDePasse));
        if (!Accepte(reponse, "235"))
            return "Mot de passe refusé : " + reponse;
        Bienvenue = "Connexion et authentification réussies.";
        return "";
    }

    private string Reponse()
    {
        var texte = new StringBuilder();
        string? ligne;
        do
        {
            ligne = _lecteur.ReadLine();
            if (ligne is null)
                break;
            texte.AppendLine(ligne);
        }
        while (ligne.Length >= 4 && ligne[3] == '-');
        return texte.ToString().TrimEnd();
    }

    /// <summary>
    /// AutoFlush makes each Write reach the server before Reponse starts waiting for the reply.
    /// </summary>
    private static (StreamReader Lecteur, StreamWriter Ecrivain) Habiller(Stream flux) => (
        new StreamReader(flux, Encoding.ASCII, false, 1024, true),
        new StreamWriter(flux, Encoding.ASCII, 1024, true) { AutoFlush = true });

    private static Stream Chiffrer(Stream flux, string serveur)
    {
        var ssl = new SslStream(flux, false);
        ssl.AuthenticateAsClient(serveur);
        return ssl;
    }

    /// <summary>Formule polie quel que soit le problème de connexion.</summary>
    public static string Expliquer(Exception erreur)
    {
        // The first inner exception is taken so that the error raised by ConnectAsync, seen here
        // through Wait, is the one that gets described.
        var cause = erreur is AggregateException agg
            ? agg.Flatten().InnerExceptions.FirstOrDefault() ?? erreur
            : erreur;
        return cause switch
        {
            SocketException => "Le serveur n'a pas répondu : " + cause.Message,
            System.Security.Authentication.AuthenticationException =>
                "La connexion chiffrée a échoué : " + cause.Message,
            IOException => "La connexion a été interrompue : " + cause.Message,
            _ => "La connexion a échoué : " + cause.Message
        };
    }

    internal static string EnBase64(string texte) =>
        Convert.ToBase64String(Encoding.UTF8.GetBytes(texte));

    /// <summary>Le résultat d'une tentative de connexion.</summary>
    public readonly record struct Ouverture(SessionSmtp? Session, string Erreur);
}

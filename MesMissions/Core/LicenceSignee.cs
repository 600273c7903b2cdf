using System.Security.Cryptography;
using System.Text;

namespace MesMissions.Core;

/// <summary>Contenu d'une licence signée : à qui elle est accordée, pour quelle installation,
/// et jusqu'à quelle date elle est valide.</summary>
public sealed record ContenuLicence(string Titulaire, string NumeroInstallation, DateTime DateValidite);

/// <summary>Résultat de la lecture d'une clé de licence.</summary>
public sealed record LectureLicence(bool Signee, ContenuLicence? Contenu);

/// <summary>
/// Composition et vérification des clés de licence de mes_missions.
///
/// Une clé est un texte du type `MML1.CONTENU.SIGNATURE` :
///   · `MML1` sert d'identifiant de format ;
///   · `CONTENU` est (base64) la ligne texte « MML1|Titulaire|Installation|AAAAMMJJ » ;
///   · `SIGNATURE` est (base64) la signature ECDSA P-256, SHA-256, du texte lui-même.
///
/// L'application ne porte que la clé publique, qui permet de vérifier la signature
/// mais pas d'en créer de nouvelles.
/// </summary>
public static class CleLicence
{
    /// <summary>
    /// Heads both the key and the signed text; changing it makes every issued key unreadable.
    /// </summary>
    public const string Prefixe = "MML1";

    /// <summary>Clé publique (SubjectPublicKeyInfo, DER).</summary>
    public const string ClePublique =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEwnBSStz618DbnixNXLlbZzwTbGXhGsvwxVeWYwL/vAgKa5AdxN4bYubpiyXD964DZ0tqh1+DTcPMGEFNMJtOUg==";

    private const char Separateur = '.';
    private const char SeparateurChamp = '|';

    /// <summary>Texte réellement signé : toujours le même, pour que la signature soit
    /// déterministe d'un outil à l'autre.</summary>
    public static string TexteASigner(ContenuLicence contenu)
    {
        // The holder is stripped of '|' and control characters so the text always splits back into
        // exactly four fields; the date drops its time of day.
        return string.Join(SeparateurChamp,
            Prefixe,
            Titre(contenu.Titulaire),
            IdentiteBase.Normaliser(contenu.NumeroInstallation),
            contenu.DateValidite.ToString("yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture));
    }

    public static string Composer(ContenuLicence contenu, byte[] signature)
    {
        // Standard base64 never contains '.', so a composed key always splits into three parts.
        return string.Join(Separateur, Prefixe, Convert.ToBase64String(Encoding.UTF8.GetBytes(TexteASigner(contenu))), Convert.ToBase64String(signature));
    }

    public static LectureLicence Lire(string cle)
    {
        // Whitespace goes first, before splitting and base64 decoding. A null key throws here;
        // every other malformed input yields an unsigned result.
        var morceaux = Nettoyer(cle).Split(Separateur);
        if (morceaux.Length != 3 || morceaux[0] != Prefixe)
        {
            return new LectureLicence(false, null);
        }

        // The signature covers the decoded bytes as received, and the content is parsed only once
        // it matches. Expiry is not checked here.
        if (!Decoder(morceaux[1], out var contenuUtf8) || !Decoder(morceaux[2], out var signature)
            || !VerifierSignature(contenuUtf8, signature))
        {
            return new LectureLicence(false, null);
        }

        var contenu = Analyser(Encoding.UTF8.GetString(contenuUtf8));
        return contenu is null ? new LectureLicence(false, null) : new LectureLicence(true, contenu);
    }

    /// <summary>Retire espaces et sauts de ligne : une licence se copie souvent sur plusieurs lignes.</summary>
    public static string Nettoyer(string cle)
    {
        var resultat = new StringBuilder();
        foreach (var caractere in cle)
        {
            if (!char.IsWhiteSpace(caractere))
            {
                resultat.Append(caractere);
            }
        }
        return resultat.ToString();
    }

    private static bool VerifierSignature(byte[] contenu, byte[] signature)
    {
        try
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(ClePublique), out _);
            // This overload expects the signature as fixed-size r‖s (64 bytes for P-256), not DER,
            // so the signing tool must emit that form.
            return ecdsa.VerifyData(contenu, signature, HashAlgorithmName.SHA256);
        }
        catch (Exception exception) when (exception is CryptographicException or FormatException or ArgumentException or NotSupportedException)
        {
            return false;
        }
    }

    private static bool Decoder(string base64, out byte[] octets)
    {
        try
        {
            octets = Convert.FromBase64String(base64);
            // An empty segment counts as invalid.
            return octets.Length > 0;
        }
        catch (FormatException)
        {
            octets = Array.Empty<byte>();
            return false;
        }
    }

    private static ContenuLicence? Analyser(string texte)
    {
        var champs = texte.Split(SeparateurChamp);
        if (champs.Length != 4 || champs[0] != Prefixe)
        {
            return null;
        }

        if (!DateTime.TryParseExact(champs[3], "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var dateValidite))
        {
            return null;
        }

        // The installation number comes back in its normalized, signed form.
        return new ContenuLicence(champs[1], champs[2], dateValidite);
    }

    private static string Titre(string titulaire)
    {
        var resultat = new StringBuilder();
        foreach (var caractere in titulaire.Trim())
        {
            if (caractere != SeparateurChamp && !char.IsControl(caractere))
            {
                resultat.Append(caractere);
            }
        }
        // Cut to 80 characters after filtering, so a holder read back from a key can differ from
        // the one passed in.
        return resultat.Length <= 80 ? resultat.ToString() : resultat.ToString(0, 80);
    }
}

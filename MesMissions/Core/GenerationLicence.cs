using System.Security.Cryptography;

namespace MesMissions.Core;

/// <summary>
/// Signature des licences.
///
/// Le contenu d'une licence est signé avec une clé privée ECDSA (P-256)
/// conservée dans un fichier .pem. Le logiciel n'a besoin que de la clé
/// publique pour vérifier : elle n'est pas secrète. Seul le .pem privé
/// permet de signer.
/// </summary>
public static class GenerationLicence
{
    public const string CheminParDefaut = @"D:\Outils\Keystore\mes_missions_licence.pem";

    /// <summary>
    /// Où trouver la clé privée. Sans cette variable d'environnement, on
    /// retombe sur le chemin par défaut.
    ///
    ///   set MESMISSIONS_CLE_LICENCE=chemin\vers\mes_missions_licence.pem
    /// </summary>
    public const string VariableEnvironnement = "MESMISSIONS_CLE_LICENCE";

    /// <summary>La clé publique que le logiciel connaît.</summary>
    private const string Embarquee =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEwnBSStz618DbnixNXLlbZzwTbGXhGsvwxVeWYwL/vAgKa5AdxN4bYubpiyXD964DZ0tqh1+DTcPMGEFNMJtOUg==";

    public static string CheminClePrivee
    {
        get
        {
            var chemin = Environment.GetEnvironmentVariable(VariableEnvironnement);
            // An empty variable counts as unset.
            return string.IsNullOrEmpty(chemin) ? CheminParDefaut : chemin;
        }
    }

    /// <summary>La clé privée est-elle là ?</summary>
    public static bool ClePriveeDisponible => File.Exists(CheminClePrivee);

    /// <summary>Génère la clé privée si elle est absente — premier démarrage.</summary>
    public static string CreerClePriveeSiAbsente()
    {
        // An existing file is never overwritten. Its own public key is returned instead.
        if (ClePriveeDisponible)
            return ClePubliqueDuFichier();

        using var ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        Directory.CreateDirectory(Path.GetDirectoryName(CheminClePrivee)!);
        File.WriteAllText(CheminClePrivee, ecdsa.ExportPkcs8PrivateKeyPem());
        // Base64 of the SubjectPublicKeyInfo, the same form as Embarquee, so the two can be
        // compared directly.
        return Convert.ToBase64String(ecdsa.ExportSubjectPublicKeyInfo());
    }

    /// <summary>La clé publique depuis le fichier .pem.</summary>
    public static string ClePubliqueDuFichier()
    {
        using var ecdsa = Charger();
        return Convert.ToBase64String(ecdsa.ExportSubjectPublicKeyInfo());
    }

    /// <summary>
    /// La clé publique du fichier .pem est-elle celle que le logiciel connaît ?
    /// Sinon, le .pem a été remplacé.
    /// </summary>
    public static bool AccordeeAuLogiciel() =>
        ClePriveeDisponible && ClePubliqueDuFichier() == Embarquee;

    /// <summary>Signe un contenu déjà construit. Rien n'est recalculé.</summary>
    public static string Signer(ContenuLicence contenu)
    {
        using var ecdsa = Charger();
        // Signs the UTF-8 bytes of TexteASigner with SHA-256. Verification must use the same text,
        // encoding and hash.
        var signature = ecdsa.SignData(
            System.Text.Encoding.UTF8.GetBytes(CleLicence.TexteASigner(contenu)),
            HashAlgorithmName.SHA256);
        return CleLicence.Composer(contenu, signature);
    }

    private static ECDsa Charger()
    {
        if (!ClePriveeDisponible)
            throw new FileNotFoundException(
                "La clé privée de signature des licences est introuvable : " + CheminClePrivee, CheminClePrivee);

        // No curve is given here; the curve comes from the imported PEM. The caller disposes the
        // key.
        var ecdsa = ECDsa.Create();
        ecdsa.ImportFromPem(File.ReadAllText(CheminClePrivee).AsSpan());
        return ecdsa;
    }
}

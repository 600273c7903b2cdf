using System.Security.Cryptography;
using System.Text;

namespace MesMissions.Core;

/// <summary>
/// Le format <c>.mmdoc</c> : une sauvegarde de documents chiffrée par un code.
/// <para>
/// <b>AES-256-GCM</b>, une clé par sauvegarde dérivée du code par <b>PBKDF2-SHA256</b> (210 000
/// itérations, sel de 16 octets). GCM fournit en même temps la confidentialité et l'<b>intégrité</b>
/// : un fichier modifié ou déchiffré avec le mauvais code est rejeté net par
/// <see cref="CryptographicException"/>, jamais relu à moitié.
/// </para>
/// </summary>
public static class DocumentProtege
{
    /// <summary>Extension du format.</summary>
    public const string Extension = ".mmdoc";

    /// <summary>La marque identifiant ce format et sa version ; change si l'en-tête évolue.</summary>
    private static readonly byte[] Marque = "MESMISSIONS-DOC1"u8.ToArray();

    /// <summary>
    /// These sizes fix the file layout after the marker: salt 16, nonce 12, tag 16. The 32-byte key
    /// selects AES-256. Changing any of them makes existing backups unreadable.
    /// </summary>
    private const int TailleSel = 16, TailleNonce = 12, TailleEmpreinte = 16, TailleCle = 32;
    /// <summary>
    /// The count is not written in the file, so changing it makes existing backups fail to open
    /// even with the right code.
    /// </summary>
    private const int Iterations = 210_000;

    /// <summary>Le fichier est une sauvegarde chiffrée (testé à l'ouverture, avant toute invite).</summary>
    public static bool EstProtege(byte[] donnees) =>
        donnees.Length > Marque.Length && donnees.AsSpan(0, Marque.Length).SequenceEqual(Marque);

    /// <summary>Chiffre <paramref name="contenu"/> en octets prêts à écrire.</summary>
    public static byte[] Proteger(string contenu, string codeAcces)
    {
        // An empty code is refused before any key is derived.
        if (codeAcces.Length == 0)
        {
            throw new InvalidOperationException("Aucun code d'accès : la sauvegarde ne peut pas être protégée.");
        }

        // A fresh salt and nonce on every call, so the same content and code never reuse a key and
        // nonce pair.
        byte[] sel = RandomNumberGenerator.GetBytes(TailleSel);
        byte[] nonce = RandomNumberGenerator.GetBytes(TailleNonce);
        byte[] clair = Encoding.UTF8.GetBytes(contenu);
        byte[] chiffre = new byte[clair.Length];
        byte[] empreinte = new byte[TailleEmpreinte];

        using (AesGcm gcm = new(Deriver(codeAcces, sel), TailleEmpreinte))
        {
            gcm.Encrypt(nonce, clair, chiffre, empreinte);
        }

        // This order must match the slices taken in Lire.
        var sortie = new List<byte>();
        sortie.AddRange(Marque);
        sortie.AddRange(sel);
        sortie.AddRange(nonce);
        sortie.AddRange(empreinte);
        sortie.AddRange(chiffre);

        return [.. sortie];
    }

    /// <summary>
    /// Déchiffre une sauvegarde et rend son contenu. Jette <see cref="CryptographicException"/> si
    /// le fichier n'est pas une sauvegarde, si l'en-tête est tronqué, ou si le code est faux (GCM
    /// refuse : le contenu partiellement déchiffré est jeté).
    /// </summary>
    public static string Lire(byte[] donnees, string codeAcces)
    {
        // 16 bytes of marker + 16 + 12 + 16 = 60. A file of exactly 60 bytes carries empty
        // ciphertext.
        int enTete = Marque.Length + TailleSel + TailleNonce + TailleEmpreinte;

        if (!EstProtege(donnees) || donnees.Length < enTete)
        {
            throw new CryptographicException("Ce fichier n'est pas une sauvegarde protégée.");
        }

        byte[] sel = donnees[Marque.Length..(Marque.Length + TailleSel)];
        byte[] nonce = donnees[(Marque.Length + TailleSel)..(Marque.Length + TailleSel + TailleNonce)];
        byte[] empreinte = donnees[(Marque.Length + TailleSel + TailleNonce)..enTete];
        byte[] chiffre = donnees[enTete..];
        byte[] clair = new byte[chiffre.Length];

        // Decrypt checks the tag first; a wrong code or any altered byte throws and nothing is
        // returned.
        using (AesGcm gcm = new(Deriver(codeAcces, sel), TailleEmpreinte))
        {
            gcm.Decrypt(nonce, chiffre, empreinte, clair);
        }

        return Encoding.UTF8.GetString(clair);
    }

    /// <summary>
    /// The same code and salt always give the same key, which is what lets Lire rebuild it from the
    /// stored salt.
    /// </summary>
    private static byte[] Deriver(string codeAcces, byte[] sel) =>
        Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(codeAcces), sel, Iterations, HashAlgorithmName.SHA256, TailleCle);
}

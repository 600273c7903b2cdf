using System.Text;

namespace MesMissions.Core;

/// <summary>
/// Répare un texte dont l'UTF-8 a été décodé une fois de trop (*mojibake*).
/// <para>
/// Le défaut : <c>é</c> (deux octets <c>C3 A9</c>) lu en CP-1252 devient deux caractères, d'où
/// <c>Ã©</c>. Ramené en octets CP-1252, un tel texte s'avère de l'UTF-8 valide : on le redécode.
/// </para>
/// </summary>
public static class EncodageTexte
{
    /// <summary>
    /// La table CP-1252 aux points de code de 0x80 à 0x9F — la seule partie de cette page qui ne se
    /// confond pas avec ISO-8859-1, qui sert au reste du chemin retour.
    /// </summary>
    private static readonly char[] Cp1252Hauts =
    [
        '€', '\u0081', '‚', 'ƒ', '„', '…', '†', '‡', 'ˆ', '‰', 'Š', '‹', 'Œ', '\u008D', 'Ž', '\u008F',
        '\u0090', '‘', '’', '“', '”', '•', '–', '—', '˜', '™', 'š', '›', 'œ', '\u009D', 'ž', 'Ÿ',
    ];

    /// <summary>
    /// Le texte réparé s'il l'a été, sinon le texte intact ; une chaîne nulle donne une chaîne vide.
    /// Un texte sain, ou déjà réparé, est rendu tel quel.
    /// </summary>
    public static string Reparer(string? texte)
    {
        if (string.IsNullOrEmpty(texte))
        {
            return texte ?? "";
        }

        // Le texte pur ASCII n'a rien à réparer.
        if (texte.All(caractere => caractere < 128))
        {
            return texte;
        }

        // Null means a character that could not come from this mis-decoding, so the text is kept.
        byte[]? octets = VersCp1252(texte);

        if (octets == null)
        {
            return texte;
        }

        try
        {
            // Invalid sequences raise instead of becoming replacement characters. "Ã©" gives bytes
            // C3 A9, which decode to "é", two characters down to one.
            string decode = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true).GetString(octets);

            // Chaque séquence multi-octets redécodée devient un seul caractère : le texte réparé est
            // strictement plus court ; sinon il n'y avait rien à réparer.
            return decode.Length < texte.Length ? decode : texte;
        }
        catch (ArgumentException)
        {
            // The decoding exception derives from ArgumentException.
            return texte;   // octets qui ne forment pas de l'UTF-8 valide : texte sain
        }
    }

    /// <summary>
    /// Le texte ramené en octets CP-1252 : ceux de l'ISO-8859-1 tels quels, les 32 caractères de la
    /// table par leur rang. Tout caractère échappant aux deux livre <c>null</c> — il ne venait pas de
    /// cette page de l'encodage.
    /// </summary>
    private static byte[]? VersCp1252(string texte)
    {
        // Every accepted character maps to exactly one byte.
        var octets = new byte[texte.Length];

        for (int i = 0; i < texte.Length; i++)
        {
            char c = texte[i];

            // ASCII and 0xA0 to 0xFF are the same byte in both pages.
            if (c < 0x80 || (c is >= '\u00A0' and <= '\u00FF'))
            {
                octets[i] = (byte)c;
                continue;
            }

            int rang = Array.IndexOf(Cp1252Hauts, c);

            if (rang < 0)
            {
                return null;
            }

            // The rank in the table plus 0x80 is the CP-1252 byte.
            octets[i] = (byte)(0x80 + rang);
        }

        return octets;
    }
}

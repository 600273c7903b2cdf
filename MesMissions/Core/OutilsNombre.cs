using System.Globalization;

namespace MesMissions.Core;

/// <summary>
/// Analyse un texte saisi en nombre, les espaces (séparateurs de milliers) étant ignorés.
/// </summary>
public static class OutilsNombre
{
    /// <summary>
    /// Analyse <paramref name="texte"/> en nombre décimal culture invariante, les espaces étant ignorés
    /// et la virgule acceptée comme séparateur décimal.
    /// Renvoie <c>null</c> si le texte est vide ou n'est pas un nombre.
    /// </summary>
    public static decimal? Analyser(string texte)
    {
        // Whitespace is dropped, then commas become points: "1 234,5" gives 1234.5. "1.234,5" ends
        // up with two points and fails.
        string normalise = new string(texte.Where(caractere => !char.IsWhiteSpace(caractere)).ToArray()).Replace(',', '.');
        if (normalise.Length == 0) return null;
        // Without AllowThousands, any separator left over makes parsing fail.
        return decimal.TryParse(normalise, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
            CultureInfo.InvariantCulture, out var valeur) ? valeur : null;
    }

    /// <summary>Valeur numérique saisie, ou zéro si le texte n'est pas un nombre.</summary>
    public static decimal Valeur(string texte) => Analyser(texte) ?? 0m;
}

using System.Globalization;

namespace MesMissions.Ui;

/// <summary>Les clés de tri des colonnes, pour les tables de clés de <see cref="Tri"/>.</summary>
public static class CleTri
{
    /// <summary>
    /// The culture is fixed to fr-FR, so the order does not depend on the machine's settings.
    /// </summary>
    private static readonly CompareInfo Comparaison = CultureInfo.GetCultureInfo("fr-FR").CompareInfo;

    /// <summary>
    /// La clé d'un texte : ordre alphabétique français, sans tenir compte de la casse ni des
    /// espaces de bord (« élise » vient entre « Eliott » et « Emma ») ; null vaut "".
    /// </summary>
    public static IComparable Texte(string texte) => new TexteTriable((texte ?? "").Trim());

    private sealed class TexteTriable(string valeur) : IComparable
    {
        private readonly string _valeur = valeur;

        /// <summary>
        /// Null returns 1, so null sorts before any text. Strings are trimmed like keys, and other
        /// objects are compared by ToString.
        /// </summary>
        public int CompareTo(object? autre) => autre switch
        {
            TexteTriable texte => Comparaison.Compare(_valeur, texte._valeur, CompareOptions.IgnoreCase),
            string chaine => Comparaison.Compare(_valeur, chaine.Trim(), CompareOptions.IgnoreCase),
            null => 1,
            _ => Comparaison.Compare(_valeur, autre.ToString() ?? "", CompareOptions.IgnoreCase),
        };

        public override string ToString() => _valeur;
    }
}

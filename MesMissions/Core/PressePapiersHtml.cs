using System.Text;
using System.Text.RegularExpressions;

namespace MesMissions.Core;

/// <summary>
/// Composition et examen du format de presse-papiers <c>CF_HTML</c>, sans recours
/// à l'interface.
/// </summary>
public static class PressePapiersHtml
{
    private const string DebutFragment = "<!--StartFragment-->";
    private const string FinFragment = "<!--EndFragment-->";

    /// <summary>
    /// Compose un contenu <c>CF_HTML</c> : un en-tête à quatre décalages (en octets UTF-8)
    /// suivi du fragment encadré par les repères.
    /// </summary>
    public static string Composer(string fragment)
    {
        int Octets(string texte) => Encoding.UTF8.GetByteCount(texte);

        string debut = "<html><body>" + DebutFragment;
        string fin = FinFragment + "</body></html>";
        const string gabaritEntete = "Version:0.9\r\n"
            + "StartHTML:{0:D10}\r\n"
            + "EndHTML:{1:D10}\r\n"
            + "StartFragment:{2:D10}\r\n"
            + "EndFragment:{3:D10}\r\n";

        // Each offset is padded to 10 digits, so the zero-filled header has the same byte length
        // as the final one. The offsets stay valid while each fits in 10 digits.
        int debutEntete = Octets(string.Format(System.Globalization.CultureInfo.InvariantCulture,
            gabaritEntete, 0, 0, 0, 0));
        // Offsets count UTF-8 bytes, not chars: "é" counts 2. debutHtml is where the fragment
        // starts, just after the StartFragment marker.
        int debutHtml = debutEntete + Octets(debut);
        int finFragment = debutHtml + Octets(fragment);
        int finHtml = finFragment + Octets(fin);
        // The template order is StartHTML, EndHTML, StartFragment, EndFragment. The HTML starts
        // right after the header, at debutEntete.
        string entete = string.Format(System.Globalization.CultureInfo.InvariantCulture,
            gabaritEntete, debutEntete, finHtml, debutHtml, finFragment);
        return entete + debut + fragment + fin;
    }

    /// <summary>
    /// Extrait d'un contenu <c>CF_HTML</c> le fragment compris entre les repères
    /// <c>StartFragment</c> et <c>EndFragment</c>, après retrait de l'en-tête, puis le
    /// nettoie des balises <c>script</c> et <c>style</c> ainsi que des commentaires.
    /// Un contenu sans repère est pris en entier ; un contenu vide donne une chaîne vide.
    /// </summary>
    public static string Fragment(string cfHtml)
    {
        string contenu = cfHtml ?? "";
        // Whitespace-only content returns empty before any header handling.
        if (contenu.Trim().Length == 0) return "";

        contenu = SansEnTete(contenu);
        contenu = EntreLesRepères(contenu);
        return Nettoyer(contenu).Trim();
    }

    /// <summary>Retire ce qui précède la première balise de <paramref name="contenu"/> (l'en-tête).</summary>
    private static string SansEnTete(string contenu)
    {
        // If the content starts with '<' or has no '<', it is returned unchanged.
        int debutBalise = contenu.IndexOf('<');
        return debutBalise > 0 ? contenu[debutBalise..] : contenu;
    }

    /// <summary>
    /// Tronque le corps <paramref name="contenu"/> dans les limites des repères
    /// <c>StartFragment</c> et <c>EndFragment</c> ; sans repère exploitable, rend
    /// <paramref name="contenu"/> tel quel.
    /// </summary>
    private static string EntreLesRepères(string contenu)
    {
        int debut = contenu.IndexOf(DebutFragment, StringComparison.OrdinalIgnoreCase);
        int fin = contenu.IndexOf(FinFragment, StringComparison.OrdinalIgnoreCase);
        // If the end marker is missing or appears before the start marker, the whole body is kept.
        if (debut < 0 || fin <= debut) return contenu;

        debut += DebutFragment.Length;
        return contenu[debut..fin];
    }

    /// <summary>
    /// Retire les passages exécutables ou de style ainsi que les commentaires HTML.
    /// </summary>
    /// <remarks>
    /// Le contenu du presse-papiers est présumé tiers.
    /// </remarks>
    private static string Nettoyer(string contenu)
    {
        // Singleline lets "." cross line breaks. The lazy ".*?" stops at the first closing tag.
        contenu = Regex.Replace(contenu, @"<script[^>]*>.*?</script>", "",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);
        contenu = Regex.Replace(contenu, @"<style[^>]*>.*?</style>", "",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);
        contenu = Regex.Replace(contenu, @"<!--.*?-->", "", RegexOptions.Singleline);
        return contenu;
    }
}

using System.IO;
using System.Text.RegularExpressions;

namespace MesMissions.Core;

/// <summary>
/// Import d'un document saisi ailleurs — Word, le navigateur, un brouillon —
/// afin de le reprendre dans l'éditeur.
///
/// Une page Web (.htm, .html) est lue, on en tire le corps, on en retire les
/// scripts, les styles et les commentaires, et l'éditeur reprend la suite.
/// Un fichier texte devient du HTML.
/// </summary>
public static class ImportHtml
{
    /// <summary>Le filtre du sélecteur de fichier ouvert pour l'import.</summary>
    public const string Filtre = "Documents (*.html;*.htm;*.txt)|*.html;*.htm;*.txt|Tous les fichiers (*.*)|*.*";

    /// <summary>
    /// Le texte à placer dans l'éditeur pour ce fichier. Un .txt n'a qu'un
    /// passage à la ligne par retour chariot : le laisser tel quel fond tout
    /// le message sur une ligne. Le document devient du HTML pour que l'aperçu
    /// et l'envoi montrent les retours à la ligne.
    /// </summary>
    public static string Contenu(string chemin, string texte)
    {
        // The extension check ignores case. Every other extension, including unknown ones, is
        // treated as HTML.
        if (Path.GetExtension(chemin).ToLowerInvariant() == ".txt")
            return DuTexte(texte);
        return Corps(texte);
    }

    /// <summary>
    /// Le texte brut en HTML : chaque retour à la ligne devient un paragraphe,
    /// et les caractères spéciaux sont protégés pour ne pas être lus comme du
    /// balisage. C'est ce que devient un fichier .txt une fois importé.
    /// </summary>
    public static string DuTexte(string texte) =>
        string.Concat((texte ?? "").Replace("\r\n", "\n").Replace('\r', '\n')
            .Split('\n').Select(ligne => "<p>" + Echapper(ligne) + "</p>"));

    /// <summary>
    /// "&amp;" must be replaced first. Otherwise the "&amp;" of "&amp;lt;" would itself be escaped
    /// again.
    /// </summary>
    private static string Echapper(string texte) => texte
        .Replace("&", "&amp;")
        .Replace("<", "&lt;")
        .Replace(">", "&gt;");

    /// <summary>
    /// Le contenu de la première balise &lt;body&gt;, ou tout le document s'il
    /// n'en a pas, débarrassé des scripts, des styles et des commentaires.
    /// </summary>
    public static string Corps(string html)
    {
        var contenu = html ?? "";
        var ouvrante = Regex.Match(contenu, "<body[^>]*>", RegexOptions.IgnoreCase);
        if (ouvrante.Success)
        {
            var debut = ouvrante.Index + ouvrante.Length;
            // The search for "</body>" starts after the opening tag. Without a closing tag, the
            // rest of the document is kept.
            var fin = contenu.IndexOf("</body>", debut, StringComparison.OrdinalIgnoreCase);
            contenu = fin >= debut ? contenu[debut..fin] : contenu[debut..];
        }

        // The body is cut out before cleaning, so anything inside <head> is already gone.
        return Nettoyer(contenu).Trim();
    }

    private static string Nettoyer(string contenu)
    {
        // Ce qui s'exécute ou interfère, tag + contenu. Le reste des
        // attributs traîne sans conséquence : Word en envoie plein.
        contenu = Regex.Replace(contenu, "<script[^>]*>.*?</script>", "",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);
        contenu = Regex.Replace(contenu, "<style[^>]*>.*?</style>", "",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);
        contenu = Regex.Replace(contenu, "<!--.*?-->", "",
            RegexOptions.Singleline);
        return contenu;
    }
}

using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Net;

namespace MesMissions.Core;

/// <summary>
/// Utilitaires de manipulation de chaînes : extraction de champs, jokers, nettoyage SQL.
/// </summary>
public static class Outils
{
    /// <summary>Types de liens web retenus par défaut.</summary>
    public const string LiensWeb = "http;ftp";

    /// <summary>Longueur maximale admise pour une URL <c>mailto:</c>.</summary>
    public const int LongueurMaxMailto = 1800;

    /// <summary>
    /// Extrait le champ numéroté <paramref name="rang"/> (à partir de 1) de la chaîne,
    /// séparée par <paramref name="separateur"/>.
    /// </summary>
    public static string ExtraitChaine(string chaineInitiale, int rang, string separateur = "\t")
    {
        if (rang < 1 || string.IsNullOrEmpty(separateur)) return "";
        var champs = chaineInitiale.Split(separateur);
        // The rank starts at 1. For example "a\tb\tc" with rank 2 gives "b". A rank past the last
        // field gives "".
        return rang > champs.Length ? "" : champs[rang - 1];
    }

    /// <summary>Ne conserve que les chiffres de la chaîne.</summary>
    public static string NumeriqueSeulement(string texte)
    {
        var sb = new StringBuilder(texte.Length);
        foreach (char caractere in texte)
            if (char.IsDigit(caractere)) sb.Append(caractere);
        return sb.ToString();
    }

    /// <summary>
    /// Nettoie une ville : majuscules et tirets remplacés par des espaces (format
    /// standard), espaces multiples réduits.
    /// </summary>
    public static string VilleFormatAcs(string ville, bool formatStandard = true)
    {
        string s = formatStandard ? ville.ToUpperInvariant().Replace("-", " ") : ville;
        // Spaces are collapsed after the hyphen replacement, so "Saint - Tropez" gives "SAINT
        // TROPEZ".
        return Regex.Replace(s, "\\s{2,}", " ").Trim();
    }

    /// <summary>
    /// Comparé une valeur avec un motif utilisant les jokers <c>*</c> (n'importe quels caractères)
    /// et <c>?</c> (un caractère).
    /// Exemple : <c>CompareJoker("83120", "8*")</c> → <c>true</c>.
    /// </summary>
    public static bool CompareJoker(string valeur, string motif)
    {
        // Regex.Escape turns * and ? into \* and \?, so only those escaped forms are replaced.
        // Every other character stays literal. The anchors force the whole value to match,
        // case-insensitively.
        string expression = Regex.Escape(motif).Replace("\\*", "(.{0,})").Replace("\\?", ".");
        return Regex.IsMatch(valeur, "^" + expression + "$",
            RegexOptions.IgnoreCase);
    }

    /// <summary>
    /// Restitue les caractères codés <c>\uXXXX</c> dans un texte. Sans effet sans séquence.
    /// </summary>
    public static string DecodeEchappementJs(string texte)
    {
        return Regex.Replace(texte, @"\\u([0-9a-fA-F]{4})",
            (Match correspondance) => ((char)Convert.ToInt32(
                correspondance.Groups[1].Value, fromBase: 16)).ToString());
    }

    /// <summary>
    /// Vrai si le texte est un document RTF (ouvre par <c>{\rtf</c>, ferme par
    /// <c>}</c>).
    /// </summary>
    public static bool EstRtf(string texte)
    {
        string s = texte.Trim();
        if (!s.StartsWith(@"{\rtf", StringComparison.OrdinalIgnoreCase)) return false;
        // Un RTF s'achève par une accolade fermante ; tronqué, il n'est pas admis.
        return s.TrimEnd('\r', '\n').EndsWith('}');
    }

    /// <summary>
    /// Rend en texte brut un contenu HTML : les sauts de ligne redeviennent des retours à la
    /// ligne et les entités HTML (<c>&amp;</c>, <c>&nbsp;</c>…) sont décodées.
    /// </summary>
    public static string HtmlVersTexte(string html)
    {
        if (html.Length == 0) return "";
        // Script and style blocks are removed with their content before the generic tag stripping,
        // which would otherwise keep their text.
        string s = Regex.Replace(html, "<(script|style)[^>]*>.*?</\\1>", " ",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);
        // Line-breaking tags become newlines before all other tags are removed, since that step
        // would erase them.
        s = Regex.Replace(s, @"<br\s*/?>|</(p|div|li|tr|h[1-6])\s*>", "\n", RegexOptions.IgnoreCase);
        s = Regex.Replace(s, "<[^>]+>", "");
        // Entities are decoded after tag removal, so an encoded "&lt;b&gt;" ends up as text rather
        // than being stripped as a tag.
        s = WebUtility.HtmlDecode(s);
        s = Regex.Replace(s, "[ \\t]+", " ");
        // A run of blank or whitespace-only lines becomes a single newline.
        s = Regex.Replace(s, "\\n\\s*\\n+", "\n");
        return s.Trim();
    }

    /// <summary>
    /// Convertit un texte brut en HTML : un paragraphe par ligne, avec échappement de
    /// <c>&amp;</c>, <c>&lt;</c> et <c>&gt;</c> (v. <see cref="VersHtml"/> pour la conversion
    /// d'un contenu inconnu).
    /// </summary>
    public static string TexteVersHtml(string texte)
    {
        if (texte.Length == 0) return "";
        // CRLF and a lone CR are turned into LF first so "\r\n" doesn't produce an extra empty
        // paragraph. "&" is escaped before "<" and ">", otherwise "&lt;" would become "&amp;lt;".
        return string.Concat(texte.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n')
            .Select(ligne => "<p>" + ligne.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;") + "</p>"));
    }

    /// <summary>
    /// Vrai si <paramref name="contenu"/> contient au moins une balise ressemblant à une
    /// balise HTML (<c>&lt;p&gt;</c>, <c>&lt;/table&gt;</c>, <c>&lt;br/&gt;</c>…).
    /// </summary>
    public static bool EstProbablementHtml(string contenu) =>
        Regex.IsMatch(contenu, @"<\s*/?\s*[a-z][a-z0-9]*(\s[^<>]*)?/?>", RegexOptions.IgnoreCase);

    /// <summary>
    /// Convertit <paramref name="contenu"/> en HTML : pris tel quel s'il semble déjà l'être,
    /// encadré en un paragraphe par ligne sinon. Un contenu vide reste vide.
    /// </summary>
    public static string VersHtml(string contenu)
    {
        if (contenu.Length == 0) return contenu;
        return EstProbablementHtml(contenu) ? contenu : TexteVersHtml(contenu);
    }

    /// <summary>
    /// Version monoligne de <see cref="HtmlVersTexte"/> : les sauts de ligne deviennent des
    /// espaces et les doubles espaces sont réduits, pour un affichage dans une liste ou une
    /// info-bulle.
    /// </summary>
    public static string HtmlVersTexteUneLigne(string html)
    {
        string texte = HtmlVersTexte(html);
        return AplatirLignes(texte).Replace("  ", " ").Trim();
    }

    /// <summary>
    /// Début du texte, suivi de « … » s'il dépasse <paramref name="maxCaracteres"/>, ou le
    /// texte tel quel s'il est assez bref. La coupure se fait au mot — la dernière espace
    /// avant le seuil — si elle se trouve au-delà de la moitié du seuil, sinon au seuil.
    /// </summary>
    public static string Debut(string texte, int maxCaracteres)
    {
        string normalise = texte.Trim();
        if (normalise.Length <= maxCaracteres) return normalise;
        string coupe = normalise[..maxCaracteres];
        // For example, with max 10: "abcdef ghijkl" cuts at the space (6 > 5) and gives "abcdef
        // …". "abc defghijkl" has its space at 3, so it cuts at 10 and gives "abc defghi …".
        int derniereEspace = coupe.LastIndexOf(' ');
        if (derniereEspace > maxCaracteres / 2) coupe = coupe[..derniereEspace];
        return coupe.TrimEnd() + " …";
    }

    /// <summary>
    /// Comme <see cref="HtmlVersTexte"/>, mais sur au plus <paramref name="maxLignes"/>
    /// lignes : un contenu plus long est tronqué, et la dernière ligne conservée se
    /// termine alors par « … ».
    /// </summary>
    public static string HtmlVersTexteLignes(string html, int maxLignes = 3)
    {
        string texte = HtmlVersTexte(html);
        if (texte.Length == 0) return "";
        // Blank lines are dropped before counting. With 5 lines and max 3, the first 3 are kept
        // and the third ends with " …".
        var lignes = texte.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n')
            .Select(ligne => ligne.Trim()).Where(ligne => ligne.Length > 0).ToList();
        if (lignes.Count <= maxLignes) return string.Join(Environment.NewLine, lignes);
        var apercu = lignes.Take(maxLignes).ToList();
        apercu[^1] += " " + "…";
        return string.Join(Environment.NewLine, apercu);
    }

    /// <summary>Libellé d'un booléen au format d'affichage choisi.</summary>
    public static string LibelleBooleen(bool valeur, FormatBooleen format = FormatBooleen.VraiFaux) =>
        format switch
        {
            FormatBooleen.OuiNon => valeur ? "Oui" : "Non",
            FormatBooleen.OkErreur => valeur ? "OK" : "Erreur",
            _ => valeur ? "Vrai" : "Faux",
        };

    /// <summary>
    /// Inner single quotes are doubled. For example O'Neil gives 'O''Neil'.
    /// </summary>
    public static string Quote(string chaine) => "'" + chaine.Replace("'", "''") + "'";

    public static string VersListeSql(IEnumerable<string> valeurs, string separateur = ",")
    {
        if (string.IsNullOrEmpty(separateur)) separateur = ",";
        // For example ["a","b"] gives 'a','b'. An empty separator falls back to ",".
        return string.Join(separateur, valeurs.Select(Quote));
    }

    /// <summary>
    /// Construit une condition SQL à ajouter à une requête.
    /// Cette méthode nettoie la condition fournie, ajoute la séparation nécessaire et
    /// indique si elle a déjà fourni un <c>WHERE</c>, pour que les conditions suivantes
    /// utilisent un <c>AND</c>.
    /// </summary>
    public static string AjouteConditionAnd(string condition, ref bool whereAjoute)
    {
        // A blank condition returns "" and leaves the flag unchanged.
        if (string.IsNullOrWhiteSpace(condition)) return "";

        condition = condition.Trim();
        // A leading AND or WHERE is stripped so callers can pass either form without it being
        // doubled.
        if (condition.StartsWith("AND ", StringComparison.OrdinalIgnoreCase))
            condition = condition[4..];
        else if (condition.StartsWith("WHERE ", StringComparison.OrdinalIgnoreCase))
            condition = condition[6..];

        // The flag is shared through ref across calls, so only the first non-empty condition gets
        // WHERE. For example, "AND x=1" with false gives "WHERE x=1 " and sets the flag, then
        // "y=2" gives "AND y=2 ".
        string prefixe = whereAjoute ? "AND" : "WHERE";
        whereAjoute = true;
        // The trailing space lets the next fragment be appended directly.
        return prefixe + " " + condition + " ";
    }

    /// <summary>
    /// Compresse un script SQL multi-lignes en une ligne et retire les commentaires <c>/* */</c> et <c>--</c>.
    /// </summary>
    public static string FormateScriptSql(string codeSql)
    {
        return Regex.Replace(codeSql, @"('[^']*')|/\*.*?\*/|--[^\r\n]*",
                m => m.Groups[1].Success ? m.Value : " ", RegexOptions.Singleline)
            .Replace("\r\n", " ").Replace("\n", " ").Replace("\r", " ").Trim();
    }

    /// <summary>
    /// Calcule le montant HT depuis un montant TTC et un taux de TVA en pourcentage.
    /// Un taux de -100 % donne zéro.
    /// </summary>
    public static decimal MontantHtViaTtc(decimal montantTtc, decimal tauxTva)
    {
        // At -100 the divisor 1 + rate/100 would be zero. For example 120 TTC at 20 gives 100 HT,
        // and the VAT is then 20.
        if (tauxTva == -100m) return 0m;
        return montantTtc / (1m + tauxTva / 100m);
    }

    /// <summary>
    /// Calcule la TVA depuis un montant TTC : TTC − HT (v. <see cref="MontantHtViaTtc"/>).
    /// </summary>
    public static decimal MontantTvaViaTtc(decimal montantTtc, decimal tauxTva)
    {
        decimal ht = MontantHtViaTtc(montantTtc, tauxTva);
        return montantTtc - ht;
    }

    /// <summary>
    /// Renvoi le nom de chemin indiqué avec un « (n) » final pour éviter tout écrasement.
    /// Ex : <c>C:\Mesdocs.dat</c> renvoi <c>C:\Mesdocs(1).dat</c> s'il existe déjà un
    /// fichier <c>C:\Mesdocs.dat</c>.
    /// </summary>
    public static string RenommeSiExiste(string cheminComplet)
    {
        if (string.IsNullOrWhiteSpace(cheminComplet)) return "";
        if (!File.Exists(cheminComplet)) return cheminComplet;

        string repertoire = Path.GetDirectoryName(cheminComplet) ?? "";
        string extension = Path.GetExtension(cheminComplet);
        string nomSeul = Path.GetFileNameWithoutExtension(cheminComplet);

        int num = 0;
        // An existing "(n)" suffix is taken as the starting counter. If "a(1).dat" exists, the
        // result is "a(2).dat" rather than "a(1)(1).dat".
        var m = Regex.Match(nomSeul, @"\((\d+)\)$");
        if (m.Success)
        {
            num = int.Parse(m.Groups[1].Value);
            nomSeul = nomSeul[..m.Index];
        }

        string chemin;
        // The number goes up until a name is free. The name is only checked at call time, not
        // reserved.
        do
        {
            num++;
            chemin = Path.Combine(repertoire, $"{nomSeul}({num}){extension}");
        } while (File.Exists(chemin));

        return chemin;
    }

    /// <summary>
    /// Ouvre un lien. Si <paramref name="typesAutorises"/> est renseigné (ex. <c>http;ftp</c>),
    /// le lien n'est ouvert que s'il commence par l'un de ces types. Lien vide ou non
    /// autorisé : non ouvert, sans bruit.
    /// </summary>
    public static void OuvreLien(string lien, string typesAutorises = "")
    {
        // Double quotes are removed so the link can't close the quotes that are put around it for
        // xdg-open.
        lien = lien.Replace("\"", "").Trim();
        if (lien.Length == 0) return;

        if (!string.IsNullOrWhiteSpace(typesAutorises))
        {
            // This is a prefix test, so "http" also admits "https".
            bool autorise = typesAutorises.Split(';')
                .Any(type => lien.StartsWith(type, StringComparison.OrdinalIgnoreCase));
            if (!autorise) return;
        }

        // Hors de Windows (Mono), l'exécution par le shell trouve xdg-open sans le lancer : il est lancé lui-même.
        Process.Start(Environment.OSVersion.Platform == PlatformID.Unix
            ? new ProcessStartInfo("xdg-open", "\"" + lien + "\"") { UseShellExecute = false }
            : new ProcessStartInfo(lien) { UseShellExecute = true });
    }

    /// <summary>
    /// Toutes les URL que pointe le fragment HTML, sans doublon, dans l'ordre du fragment.
    /// Avec types autorisés (<c>http;ftp</c> par défaut), seules ces URL sont retenues.
    /// Un fragment vide donne une liste vide.
    /// </summary>
    public static List<string> LiensHtml(string html, string typesAutorises = LiensWeb)
    {
        if (string.IsNullOrWhiteSpace(html)) return [];

        string[] types = typesAutorises.Split(';', StringSplitOptions.RemoveEmptyEntries);
        var liens = Regex.Matches(html,
                "<a\\b[^>]*?\\bhref\\s*=\\s*(\"([^\"]*)\"|'([^']*)'|([^\\s>]+))",
                RegexOptions.IgnoreCase)
            .Select(trouve => (trouve.Groups[2].Success ? trouve.Groups[2] :
                trouve.Groups[3].Success ? trouve.Groups[3] : trouve.Groups[4]).Value.Trim())
            .Where(lien => lien.Length > 0);
        // An empty type list keeps every link.
        if (types.Length > 0)
            liens = liens.Where(lien => types.Any(
                type => lien.StartsWith(type, StringComparison.OrdinalIgnoreCase)));
        // Duplicates are compared ignoring case, and the first occurrence is kept.
        return liens.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Construit une URL <c>mailto:</c> avec sujet, corps et pièce jointe optionnels,
    /// tous encodés en <c>UTF-8</c>.
    /// </summary>
    public static string ConstruireMailto(string destinataire = "", string sujet = "",
        string corps = "", string pieceJointe = "")
    {
        var parametres = new List<string>();
        if (sujet.Length > 0) parametres.Add("subject=" + Uri.EscapeDataString(sujet));
        if (corps.Length > 0) parametres.Add("body=" + Uri.EscapeDataString(corps));
        if (pieceJointe.Length > 0) parametres.Add("attachment=" + Uri.EscapeDataString(pieceJointe));

        // EscapeDataString encodes "@" as %40. It is restored so the address stays readable to the
        // mail client.
        string mailto = "mailto:" + Uri.EscapeDataString(destinataire).Replace("%40", "@");
        // "?" is added only when at least one parameter is non-empty.
        return parametres.Count == 0 ? mailto : mailto + "?" + string.Join('&', parametres);
    }

    /// <summary>
    /// Vrai si l'URL <c>mailto:</c> construite avec ce sujet et ce corps dépasserait
    /// <see cref="LongueurMaxMailto"/>.
    /// </summary>
    public static bool CorpsMailTropLong(string sujet, string corps) =>
        ConstruireMailto("", sujet, corps, "").Length > LongueurMaxMailto;

    /// <summary>
    /// Tronque le corps d'un mail s'il rendrait l'URL <c>mailto:</c> trop longue.
    /// Si le corps d'origine passe déjà, il est renvoyé inchangé. Sinon, il est raccourci
    /// à 3/4 de sa longueur à chaque itération (avec note de troncature) jusqu'à retrouver
    /// une URL acceptable.
    /// </summary>
    public static string TronquerCorpsMail(string sujet, string corps)
    {
        if (!CorpsMailTropLong(sujet, corps)) return corps;

        const string noteTroncature
            = "\r\n\r\n[…] Message tronqué : le document est trop long pour être transmis entièrement par le client de messagerie.";
        int longueur = corps.Length;
        while (longueur > 0)
        {
            // Each pass keeps three quarters of the previous length, for example 4000, 3000, 2250,
            // 1687 and so on, until the URL fits.
            longueur = (int)(longueur * 0.75);
            string tronque = corps[..longueur].TrimEnd() + noteTroncature;
            // The candidate is rebuilt from the original body on every pass, so the note is never
            // counted twice. With length 1, (int)(1 * 0.75) gives 0, so the loop always ends.
            if (!CorpsMailTropLong(sujet, tronque)) return tronque;
        }

        // This is reached only when even an empty body plus the note is too long, which can happen
        // with a long subject. The leading line breaks are dropped because nothing comes before
        // the note.
        return noteTroncature.TrimStart();
    }

    /// <summary>
    /// Valeur décimale d'un texte libre : seuls les chiffres, le signe <c>-</c> et les
    /// séparateurs <c>,</c> ou <c>.</c> sont conservés (unités et espaces ignorés).
    /// Si le résultat n'est pas un nombre, la valeur zéro est renvoyée.
    /// </summary>
    public static decimal Nombre(string? texte)
    {
        if (texte == null) return 0;
        string nombre = new string(texte
            .Where(caractere => char.IsDigit(caractere) || caractere is ',' or '-' or '.')
            .ToArray());
        // Commas become dots so both decimal separators are read the invariant way. For example
        // "12,5 €" gives 12.5 and "-3 h" gives -3. Text that doesn't parse gives 0.
        return decimal.TryParse(nombre.Replace(',', '.'), NumberStyles.Number,
            CultureInfo.InvariantCulture, out decimal valeur) ? valeur : 0;
    }

    /// <summary>
    /// Ouvre le site Google Maps sur le lieu indiqué dans le navigateur par défaut de la machine.
    /// </summary>
    /// <exception cref="ArgumentException">Le lieu est vide ou composé uniquement d'espaces.</exception>
    public static void OuvreGoogleMaps(string lieu)
    {
        if (string.IsNullOrWhiteSpace(lieu))
            throw new ArgumentException("Aucun lieu n'est renseigné !", nameof(lieu));
        // Lines are flattened before escaping so a multi-line address becomes one query. No link
        // type filter is applied.
        OuvreLien("https://www.google.com/maps/search/?api=1&query=" + Uri.EscapeDataString(AplatirLignes(lieu)));
    }

    /// <summary>
    /// Ouvre Google Maps affichant le trajet routier entre deux lieux, dans le navigateur par défaut.
    /// Les routes à péage sont évitées.
    /// </summary>
    /// <exception cref="ArgumentException">Le départ ou l'arrivée est vide ou composé uniquement d'espaces.</exception>
    public static void OuvreGoogleMapsTrajet(string lieuDepart, string lieuArrivee)
    {
        if (string.IsNullOrWhiteSpace(lieuDepart) || string.IsNullOrWhiteSpace(lieuArrivee))
            throw new ArgumentException("Aucun lieu n'est renseigné !");

        string parametres = "origin=" + Uri.EscapeDataString(AplatirLignes(lieuDepart))
            + "&destination=" + Uri.EscapeDataString(AplatirLignes(lieuArrivee))
            + "&travelmode=driving&avoid=tolls";
        OuvreLien("https://www.google.com/maps/dir/?api=1&" + parametres);
    }

    private static string AplatirLignes(string texte) =>
        texte.Replace("\r\n", " ").Replace("\n", " ").Replace("\r", " ");
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace MesMissions.Core;

/// <summary>
/// Convertisseur RTF vers HTML : un automate qui lit le RTF caractère par caractère.
/// </summary>
/// <example>
/// RtfVersHtml.Convertir(@"{\rtf1\ansi toto\par}")
/// </example>
public static class RtfVersHtml
{
    // Les groupes qui ne sont pas du texte du document : polices, couleurs, styles, images,
    // en-têtes, pieds de page, notes et commentaires.
    private static readonly HashSet<string> GroupesIgnores = new()
    {
        "fonttbl", "colortbl", "stylesheet", "info", "generator", "pict", "themedata",
        "colorschememapping", "latentstyles", "listtable", "listoverridetable",
        "rsidtbl", "datastore", "xmlnstbl", "filetbl",
        "header", "footer", "footnote", "comment",
        "headerl", "headerr", "headerf", "footerl", "footerr", "footerf"
    };

    // Les octets 0x80 à 0x9F en CP1252 : \'80 est un € et non un caractère de contrôle.
    private static readonly char[] Cp1252Hauts =
    {
        '€', '\u0081', '‚', 'ƒ', '„', '…', '†', '‡', 'ˆ', '‰', 'Š', '‹', 'Œ', '\u008D', 'Ž', '\u008F',
        '\u0090', '‘', '’', '“', '”', '•', '–', '—', '˜', '™', 'š', '›', 'œ', '\u009D', 'ž', 'Ÿ'
    };

    /// <summary>Converts an RTF document to HTML paragraphs; non-RTF text is returned unchanged.</summary>
    /// <example>
    /// RtfVersHtml.Convertir(@"{\rtf1\ansi toto\par}")
    /// </example>
    public static string Convertir(string? valeur)
    {
        // Null gives an empty string; blank or non-RTF text is returned unchanged.
        if (string.IsNullOrWhiteSpace(valeur) || !Outils.EstRtf(valeur)) return valeur ?? "";

        // Leading and trailing empty paragraphs are dropped, but empty ones in between become
        // "<p><br></p>" so blank lines survive: ["", "a", "", "b", ""] gives
        // "<p>a</p><p><br></p><p>b</p>".
        var paragraphes = Analyser(valeur)
            .Select(paragraphe => paragraphe.Trim())
            .SkipWhile(paragraphe => paragraphe.Length == 0).ToList();
        while (paragraphes.Count > 0 && paragraphes[^1].Length == 0) paragraphes.RemoveAt(paragraphes.Count - 1);

        return paragraphes.Count == 0 ? ""
            : string.Concat(paragraphes.Select(paragraphe =>
                paragraphe.Length == 0 ? "<p><br></p>" : $"<p>{paragraphe}</p>"));
    }

    /// <summary>Lit le RTF caractère par caractère à la manière d'un automate.</summary>
    private static List<string> Analyser(string rtf)
    {
        var paragraphes = new List<string>();
        var paragraphe = new StringBuilder();
        var pile = new Stack<Etat>();
        var etat = Etat.Initial;
        var profondeurIgnoree = 0;   // profondeur du groupe ignoré en cours, 0 s'il n'y en a pas
        var profondeur = 0;
        // Les balises écrites dans le paragraphe : elles ne s'ouvrent qu'à l'émission de texte.
        var ecrit = (Gras: false, Italique: false, Souligne: false);

        var index = 0;
        while (index < rtf.Length)
        {
            var car = rtf[index];
            // Each group saves the formatting state and its closing brace restores it, so a \b
            // inside a group stops at the group's end.
            if (car == '{') { profondeur++; pile.Push(etat); index++; continue; }
            if (car == '}')
            {
                // An ignored group ends only at the brace that closes the depth where it began, so
                // groups nested inside it keep the text suppressed.
                if (profondeurIgnoree > 0 && profondeur == profondeurIgnoree) profondeurIgnoree = 0;
                profondeur--;
                // An unbalanced closing brace leaves the current state as it is rather than
                // emptying the stack.
                if (pile.Count > 0) etat = pile.Pop();
                index++; continue;
            }
            if (car == '\\') { index = LireCommande(rtf, index, ref etat, ref profondeurIgnoree, profondeur, paragraphe, paragraphes, ref ecrit); continue; }
            if (car == '\n' || car == '\r') { index++; continue; }     // fins de ligne brutes : non significatives en RTF
            if (profondeurIgnoree == 0) AjouterTexte(paragraphe, car.ToString(), etat, ref ecrit);
            index++;
        }

        // The last paragraph has no closing \par, so it is flushed here with its tags closed.
        FermerBalises(paragraphe, ref ecrit);
        paragraphes.Add(paragraphe.ToString());
        return paragraphes;
    }

    // Une commande RTF commence par \ : mot, paramètre numérique facultatif et blanc de fin.
    private static int LireCommande(string rtf, int index, ref Etat etat,
        ref int profondeurIgnoree, int profondeur, StringBuilder paragraphe,
        List<string> paragraphes, ref (bool Gras, bool Italique, bool Souligne) ecrit)
    {
        index++;
        if (index >= rtf.Length) return index;
        var suivant = rtf[index];

        if (suivant is '\\' or '{' or '}')     // échappements littéraux
        {
            if (profondeurIgnoree == 0) AjouterTexte(paragraphe, suivant.ToString(), etat, ref ecrit);
            return index + 1;
        }
        if (suivant == '\'')   // octet CP1252
        {
            if (index + 2 < rtf.Length
                && int.TryParse(rtf.AsSpan(index + 1, 2), System.Globalization.NumberStyles.HexNumber,
                    System.Globalization.CultureInfo.InvariantCulture, out var octet))
            {
                if (profondeurIgnoree == 0) AjouterTexte(paragraphe, DepuisCp1252(octet).ToString(), etat, ref ecrit);
                return index + 3;
            }
            // A malformed \' skips only the quote; the characters after it are read as text.
            return index + 1;
        }
        if (suivant == '*')    // groupe à destination facultative : ignoré
        {
            if (profondeurIgnoree == 0) profondeurIgnoree = profondeur;
            return index + 1;
        }
        // Control symbols other than the escapes, \' and \*, such as \~ or \-, are dropped.
        if (!char.IsLetter(suivant)) return index + 1;   // autre marque : ignorée

        var debutMot = index;
        while (index < rtf.Length && char.IsLetter(rtf[index])) index++;
        var mot = rtf[debutMot..index];
        var negatif = index < rtf.Length && rtf[index] == '-';
        if (negatif) index++;
        var debutNombre = index;
        while (index < rtf.Length && char.IsDigit(rtf[index])) index++;
        int? parametre = index > debutNombre ? int.Parse(rtf[debutNombre..index]) * (negatif ? -1 : 1) : null;
        // Only one space ends the command; any further spaces are text.
        if (index < rtf.Length && rtf[index] == ' ') index++;          // le blanc marque la fin de la commande

        if (GroupesIgnores.Contains(mot))
        {
            // Le groupe est entièrement ignoré jusqu'à sa fermeture.
            if (profondeurIgnoree == 0) profondeurIgnoree = profondeur;
            return index;
        }
        // Inside an ignored group the word is read but has no effect.
        if (profondeurIgnoree > 0) return index;

        AppliquerMot(mot, parametre, ref etat, paragraphe, paragraphes, ref ecrit, rtf, ref index);
        return index;
    }

    /// <summary>Applique une commande RTF reconnue à l'état, au paragraphe ou à l'index.</summary>
    private static void AppliquerMot(string mot, int? parametre, ref Etat etat, StringBuilder paragraphe,
        List<string> paragraphes, ref (bool Gras, bool Italique, bool Souligne) ecrit, string rtf, ref int index)
    {
        switch (mot)
        {
            case "par":
                FermerBalises(paragraphe, ref ecrit);
                paragraphes.Add(paragraphe.ToString());
                paragraphe.Clear();
                break;
            case "line": paragraphe.Append("<br>"); break;
            case "tab": paragraphe.Append("&nbsp;&nbsp;&nbsp;&nbsp;"); break;
            // A bare \b has a null parameter, which is not 0, so it turns bold on; \b0 turns it
            // off.
            case "b": etat = etat with { Gras = parametre != 0 }; break;
            case "i": etat = etat with { Italique = parametre != 0 }; break;
            case "ul": etat = etat with { Souligne = parametre != 0 }; break;
            case "ulnone": etat = etat with { Souligne = false }; break;
            case "plain": etat = etat with { Gras = false, Italique = false, Souligne = false }; break;
            case "uc": etat = etat with { OctetsIgnores = parametre ?? 1 }; break;
            case "u" when parametre is not null:
                var codePoint = (char)(parametre < 0 ? parametre + 65536 : parametre);
                AjouterTexte(paragraphe, codePoint.ToString(), etat, ref ecrit);
                for (var aIgnorer = etat.OctetsIgnores; aIgnorer > 0 && index < rtf.Length; aIgnorer--)
                    // Un échappement hexadécimal \'hh vaut quatre caractères pour un seul octet.
                    index += rtf[index] == '\\' && index + 3 < rtf.Length && rtf[index + 1] == '\''
                             ? 4 : 1;
                break;
        }
    }

    /// <summary>Ajoute du texte échappé, en ouvrant et fermant les balises selon l'état.</summary>
    private static void AjouterTexte(StringBuilder paragraphe, string texte, Etat etat,
        ref (bool Gras, bool Italique, bool Souligne) ecrit)
    {
        // Tags are closed before any is opened, and opened in the order b, i, u. A tag is written
        // only when the wanted state differs from what is already open.
        if (ecrit.Souligne && !etat.Souligne) { paragraphe.Append("</u>"); ecrit.Souligne = false; }
        if (ecrit.Italique && !etat.Italique) { paragraphe.Append("</i>"); ecrit.Italique = false; }
        if (ecrit.Gras && !etat.Gras) { paragraphe.Append("</b>"); ecrit.Gras = false; }
        if (etat.Gras && !ecrit.Gras) { paragraphe.Append("<b>"); ecrit.Gras = true; }
        if (etat.Italique && !ecrit.Italique) { paragraphe.Append("<i>"); ecrit.Italique = true; }
        if (etat.Souligne && !ecrit.Souligne) { paragraphe.Append("<u>"); ecrit.Souligne = true; }
        paragraphe.Append(Echapper(texte));
    }

    private static void FermerBalises(StringBuilder paragraphe, ref (bool Gras, bool Italique, bool Souligne) ecrit)
    {
        if (ecrit.Souligne) { paragraphe.Append("</u>"); ecrit.Souligne = false; }
        if (ecrit.Italique) { paragraphe.Append("</i>"); ecrit.Italique = false; }
        if (ecrit.Gras) { paragraphe.Append("</b>"); ecrit.Gras = false; }
    }

    private static string Echapper(string texte)
        => texte.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");

    /// <summary>
    /// Only bytes 0x80 to 0x9F go through the table; any other byte is used as the same code point.
    /// </summary>
    private static char DepuisCp1252(int octet) => octet is >= 128 and <= 159 ? Cp1252Hauts[octet - 128] : (char)octet;

    /// <summary>L'état portant les attributs de mise en forme courants pendant la lecture du RTF.</summary>
    private sealed record Etat(bool Gras, bool Italique, bool Souligne, int OctetsIgnores)
    {
        public static Etat Initial => new(false, false, false, 1);
    }
}

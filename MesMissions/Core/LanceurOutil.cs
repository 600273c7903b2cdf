using System.ComponentModel;
using System.Diagnostics;
using MesMissions.Data;
using MesMissions.Models;

namespace MesMissions.Core;

/// <summary>
/// Lance un programme annexe depuis le menu Outils, avec des jetons
/// ({DATE}, {BASE}…) remplacés dans le chemin, les arguments et le dossier
/// de travail.
/// </summary>
public static class LanceurOutil
{
    /// <summary>Ce que vaut chaque jeton au moment du lancement.</summary>
    public static string Resoudre(string jeton, DateTime? maintenant = null)
    {
        // maintenant fixes the time for tests. With null, every call reads the clock on its own.
        var instant = maintenant ?? DateTime.Now;
        // Relative names resolve against the current directory at call time. Any unlisted brace
        // text gives "", so "a{X}b" becomes "ab".
        return jeton switch
        {
            "{BASE}" => Path.GetFullPath("MesMissions.db"),
            "{DOSSIER_BASE}" => Path.GetDirectoryName(Path.GetFullPath("MesMissions.db")) ?? "",
            "{DOSSIER_EXPORT}" => DossierExport(),
            "{DATE}" => instant.ToString("yyyyMMdd"),
            "{DATEHEURE}" => instant.ToString("yyyyMMdd_HHmmss"),
            "{DOSSIER_APPLI}" => ExportJson.RepertoireCourant,
            _ => ""
        };
    }

    /// <summary>
    /// Le texte avec chaque jeton remplacé par sa valeur.
    ///
    /// Écrit à la main : chaque jeton est lu d'une accolade ouvrante à la
    /// fermante suivante, et une valeur déjà remplacée n'est jamais relue.
    /// </summary>
    public static string Remplacer(string texte, DateTime? maintenant = null)
    {
        // Fast path: with no opening brace, nothing can be replaced.
        if (texte.Length == 0 || !texte.Contains('{'))
            return texte;

        var resultat = new System.Text.StringBuilder(texte.Length);
        var index = 0;
        while (index < texte.Length)
        {
            var debut = texte.IndexOf('{', index);
            if (debut < 0)
            {
                resultat.Append(texte, index, texte.Length - index);
                break;
            }
            var fin = texte.IndexOf('}', debut + 1);
            // An unclosed brace keeps the rest verbatim, e.g. "a{DATE" stays "a{DATE".
            if (fin < 0)
            {
                resultat.Append(texte, index, texte.Length - index);
                break;
            }
            resultat.Append(texte, index, debut - index);
            // The token keeps both braces and starts at the first '{'. "{a{DATE}" is therefore
            // read as one unknown token and gives "".
            resultat.Append(Resoudre(texte[debut..(fin + 1)], maintenant));
            // Scanning resumes after the closing brace, so a value containing braces is never
            // expanded again.
            index = fin + 1;
        }
        return resultat.ToString();
    }

    /// <summary>
    /// Découpe une ligne d'arguments à la manière de la ligne de commande :
    /// deux morceaux gardés ensemble s'écrivent entre guillemets. Pas de
    /// syntaxe magique — un guillemet oublié réunit les morceaux, comme
    /// partout ailleurs, et les guillemets ne sont pas transmis.
    /// </summary>
    public static List<string> Decouper(string ligne)
    {
        var morceaux = new List<string>();
        var courant = new System.Text.StringBuilder();
        var entreGuillemets = false;
        var avecGuillemets = false;
        // avecGuillemets means a piece has started. So "" still yields an empty argument, while
        // runs of spaces outside quotes yield none. Example: a "b c" "" gives ["a", "b c", ""],
        // and a"b c"d gives one piece, "ab cd".
        foreach (var caractere in ligne)
        {
            if (caractere == '"')
            {
                entreGuillemets = !entreGuillemets;
                avecGuillemets = true;
            }
            else if (!entreGuillemets && char.IsWhiteSpace(caractere))
            {
                if (avecGuillemets)
                {
                    morceaux.Add(courant.ToString());
                    courant.Clear();
                    avecGuillemets = false;
                }
            }
            else
            {
                courant.Append(caractere);
                avecGuillemets = true;
            }
        }
        if (avecGuillemets)
            morceaux.Add(courant.ToString());
        return morceaux;
    }

    /// <summary>
    /// La commande telle qu'elle serait lancée — sans l'exécuter. Sert au
    /// contrôle affiché et aux tests.
    ///
    /// Un .bat ou un .cmd passe par cmd.exe /c ; les arguments restent des
    /// arguments, rien n'est collé.
    /// </summary>
    public static ProcessStartInfo Composer(OutilExterne outil, DateTime? maintenant = null)
    {
        var chemin = Remplacer(outil.Chemin.Trim(), maintenant);
        // The line is split before substitution, so a token value holding spaces, such as a path,
        // stays a single argument.
        var arguments = Decouper(outil.Arguments)
            .Select(argument => Remplacer(argument, maintenant)).ToList();

        // Arguments go through ArgumentList, so the runtime quotes each one and no text is pasted
        // into a command line.
        var info = new ProcessStartInfo { UseShellExecute = false };
        if (EstUnScript(chemin))
        {
            info.FileName = "cmd.exe";
            info.ArgumentList.Add("/c");
            // The script path is its own argument after /c. Later arguments follow it unchanged.
            info.ArgumentList.Add(chemin);
        }
        else
        {
            info.FileName = chemin;
        }
        foreach (var argument in arguments)
            info.ArgumentList.Add(argument);

        var dossier = Remplacer(outil.DossierTravail.Trim(), maintenant);
        // An empty working folder falls back to the program's own folder, or "" when the path has
        // none.
        info.WorkingDirectory = dossier.Length > 0 ? dossier : DossierDe(chemin);
        // Mono ignore ArgumentList : la même liste passe par Arguments, chaque argument cité et échappé.
        if (Type.GetType("Mono.Runtime") != null)
            info.Arguments = string.Join(" ", info.ArgumentList.Select(argument =>
                "\"" + System.Text.RegularExpressions.Regex.Replace(argument, "[\\\\\"$`]", "\\$0") + "\""));
        return info;
    }

    private static string DossierDe(string chemin)
    {
        if (chemin.Length == 0)
            return "";
        try
        {
            // A malformed path gives "" instead of an exception.
            return Path.GetDirectoryName(Path.GetFullPath(chemin)) ?? "";
        }
        catch (Exception ex) when (ex is ArgumentException or PathTooLongException or NotSupportedException)
        {
            return "";
        }
    }

    private static bool EstUnScript(string chemin)
    {
        // The comparison ignores case, so ".BAT" also counts as a script.
        var extension = Path.GetExtension(chemin).ToLowerInvariant();
        return extension is ".bat" or ".cmd";
    }

    /// <summary>La ligne de commande reconstituée, pour la boîte de confirmation.</summary>
    public static string Apercu(OutilExterne outil, DateTime? maintenant = null)
    {
        var info = Composer(outil, maintenant);
        var morceaux = new List<string> { info.FileName };
        morceaux.AddRange(info.ArgumentList);
        return string.Join(" ", morceaux.Select(Citer));
    }

    /// <summary>
    /// Used only for display: pieces that are empty or contain whitespace get quotes, and nothing
    /// is escaped.
    /// </summary>
    private static string Citer(string morceau) => morceau.Length == 0 || morceau.Any(char.IsWhiteSpace)
        ? "\"" + morceau + "\""
        : morceau;

    /// <summary>
    /// Lance le programme. Ne confirme pas : l'appelant le fait s'il le faut.
    /// Renvoie un message d'erreur, vide en cas de succès.
    /// </summary>
    public static string Lancer(OutilExterne outil, DateTime? maintenant = null)
    {
        var probleme = outil.Valider();
        if (probleme.Length > 0)
            return probleme;

        var info = Composer(outil, maintenant);
        // FileName peut être un nom nu, cherché dans le PATH : on ne peut
        // pas le vérifier sur le disque.
        if (!EstUnScript(info.FileName)
            && !File.Exists(info.FileName)
            && Path.IsPathRooted(info.FileName))
            return "Programme introuvable : " + info.FileName;

        // A working folder that does not exist is cleared instead of making Process.Start fail.
        if (info.WorkingDirectory.Length > 0 && !Directory.Exists(info.WorkingDirectory))
            info.WorkingDirectory = "";

        try
        {
            // Only Win32, InvalidOperation and IO errors become a message; any other exception
            // propagates.
            Process.Start(info);
            return "";
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or IOException)
        {
            return "Le lancement a échoué : " + ex.Message;
        }
    }

    private static string DossierExport()
    {
        // A blank setting falls back to the application folder.
        var valeur = new ParametreRepository().Lire("CONFIG", "EXPORT_DOSSIER", "").Trim();
        return valeur.Length > 0 ? valeur : ExportJson.RepertoireCourant;
    }

    /// <summary>Les jetons, pour l'aide sous la ligne d'arguments.</summary>
    public static IReadOnlyList<(string Jeton, string Sens)> Jetons { get; } =
    [
        ("{BASE}", "Fichier de la base de données"),
        ("{DOSSIER_BASE}", "Dossier qui contient la base"),
        ("{DOSSIER_EXPORT}", "Dossier d'export configuré"),
        ("{DATE}", "Date du jour (AAAAMMJJ)"),
        ("{DATEHEURE}", "Date et heure (AAAAMMJJ_HHMMSS)"),
        ("{DOSSIER_APPLI}", "Dossier de l'application"),
    ];
}

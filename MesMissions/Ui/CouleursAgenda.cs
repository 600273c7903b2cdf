using MesMissions.Models;

namespace MesMissions.Ui;

/// <summary>
/// Les couleurs des pointages de l'agenda : la couleur propre d'une saisie (texte HTML
/// « #RRGGBB » de <see cref="Pointage.Couleur"/>), et celles des catégories de statut.
/// </summary>
public static class CouleursAgenda
{
    /// <summary>
    /// La couleur d'un texte stocké (« #RRGGBB », « #RGB », ou nom de couleur tel que
    /// <see cref="ColorTranslator.ToHtml"/> l'écrit) ; null s'il est vide ou illisible.
    /// </summary>
    public static Color? Analyser(string couleur)
    {
        // A null is treated like empty text.
        string texte = (couleur ?? "").Trim();
        if (texte.Length == 0)
        {
            return null;
        }

        // Only exactly 3 or 6 hex digits get a '#'. A name made only of hex letters, such as
        // "bad", is therefore read as a colour code, not as a name.
        if (texte[0] != '#' && EstHexadecimal(texte))
        {
            // Une saisie sans dièse (« 1E5FA8 ») reste lisible.
            texte = "#" + texte;
        }
        // A '#' followed by anything other than 3 or 6 hex digits is rejected before
        // ColorTranslator is called.
        if (texte[0] == '#' && !EstHexadecimal(texte.Substring(1)))
        {
            return null;
        }

        // Alpha is forced to 255 so every colour is opaque. An empty result counts as unreadable.
        return Lire(texte) is { IsEmpty: false } lue ? Color.FromArgb(255, lue) : null;
    }

    /// <summary>La couleur propre du pointage, null s'il n'en a pas (ou si elle est illisible).</summary>
    public static Color? DuPointage(Pointage pointage)
        => pointage.CouleurSpecifique ? Analyser(pointage.Couleur) : null;

    /// <summary>
    /// La couleur d'une catégorie de statut, tirée du thème : hors mission en gris ; non validé
    /// en ambre, validé en vert tant que le pointage n'est pas rattaché à un récapitulatif ;
    /// bleu clair puis bleu franc une fois sur un récapitulatif.
    /// </summary>
    public static Color De(CategoriePointage categorie)
    {
        Palette c = Theme.Couleurs;
        return categorie switch
        {
            CategoriePointage.HorsRecapNonValide => Palette.Melanger(c.Surface, c.Attention, 0.45),
            CategoriePointage.HorsRecapValide => Palette.Melanger(c.Surface, c.Succes, 0.45),
            CategoriePointage.SurRecapNonValide => c.ConteneurPrincipal,
            CategoriePointage.SurRecapValide => Palette.Melanger(c.Surface, c.Principale, 0.6),
            _ => c.SurfaceTresHaute,
        };
    }

    /// <summary>Le texte HTML lu par <see cref="ColorTranslator"/> ; null pour un nom inconnu.</summary>
    private static Color? Lire(string texte)
    {
        try
        {
            return ColorTranslator.FromHtml(texte);
        }
        catch (Exception)
        {
            // Selon le framework, un nom inconnu lève ArgumentException ou Exception.
            return null;
        }
    }

    private static bool EstHexadecimal(string texte)
        => texte.Length is 3 or 6 && texte.All(Uri.IsHexDigit);
}

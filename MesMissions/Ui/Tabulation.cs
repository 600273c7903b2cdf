/*
 * Sets TabIndex in reading order. Visible children are grouped into rows by Top, and each row is
 * sorted by Left. Numbering restarts at zero inside each Panel, GroupBox, TabControl or
 * SplitContainer, which is then handled recursively.
 */
namespace MesMissions.Ui;

/// <summary>
/// Range la tabulation dans l'ordre de lecture: ligne par ligne, de gauche à droite,
/// en descendant dans les conteneurs.
/// </summary>
public static class Tabulation
{
    public static void Ordonner(Control racine)
    {
        var controles = racine.Controls.Cast<Control>().Where(controle => controle.Visible).ToList();
        int index = 0;
        foreach (var controle in OrdreDeLecture(controles))
        {
            controle.TabIndex = index++;
            if (EstConteneur(controle)) Ordonner(controle);
        }
    }

    /// <summary>
    /// A control joins the current row if its Top is at most 34 px below the row's first control.
    /// For example, tops 10, 40 and 50 give the rows {10, 40} and {50}.
    /// </summary>
    private static readonly int SeuilLigne = 34;

    private static IEnumerable<Control> OrdreDeLecture(List<Control> controles)
    {
        var lignes = new List<List<Control>>();
        foreach (var controle in controles.OrderBy(c => c.Top))
        {
            var ligne = lignes.LastOrDefault();
            if (ligne is null || controle.Top > ligne[0].Top + SeuilLigne)
                lignes.Add(ligne = []);
            ligne.Add(controle);
        }
        return lignes.SelectMany(ligne => ligne.OrderBy(c => c.Left));
    }

    private static bool EstConteneur(Control controle)
        => controle is Panel or GroupBox or TabControl or SplitContainer;
}

/*
 * Builds a modal window that lets the user pick one coded entry from a labelled list and returns
 * that code. The constructor lays out the list and two buttons, applies the theme, then fills the
 * list and preselects an entry without raising its change event. Demander creates, shows and
 * disposes the window, returning the code only when the window closed with OK, and null otherwise.
 */
using MesMissions.Ui.Controls;

namespace MesMissions.Forms;

/// <summary>
/// Fenetre modale de choix d'un code dans une liste libellee.
/// </summary>
public class ChoixForm : Form
{
    private readonly ChampListe _liste = new()
    {
        Name = "COMBO_CHOIX",
    };

    /// <summary>
    /// Initialise la fenetre avec les choix proposes.
    /// </summary>
    public ChoixForm(
        string titre,
        string libelle,
        IEnumerable<Ui.ElementCombo> elements,
        string codeParDefaut = ""
    )
    {
        Text = titre;
        Width = 560;
        Height = 220;
        MinimumSize = new Size(440, 220);
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false;
        MaximizeBox = false;
        ShowInTaskbar = false;

        var content = new Panel { Dock = DockStyle.Fill, Padding = new Padding(20) };
        _liste.Libelle = libelle;
        _liste.Dock = DockStyle.Top;
        content.Controls.Add(_liste);

        var boutons = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            Height = 64,
            FlowDirection = FlowDirection.RightToLeft,
            Padding = new Padding(10),
        };
        var annuler = new BoutonMaterial
        {
            Name = "BTN_ANNULER",
            Text = "Annuler",
            Variante = VarianteBouton.Contour,
        };
        var valider = new BoutonMaterial
        {
            Name = "BTN_VALIDER",
            Text = "Continuer",
            Variante = VarianteBouton.Rempli,
        };
        valider.Click += (_, _) =>
        {
            // Setting OK before closing is what makes Demander return the code; the cancel path
            // closes without it, so the result is not OK and Demander returns null.
            DialogResult = DialogResult.OK;
            Close();
        };
        annuler.Click += (_, _) => Close();
        // With right-to-left flow the first control added, valider, sits at the far right and
        // annuler sits to its left.
        boutons.Controls.AddRange([valider, annuler]);

        AcceptButton = valider;
        CancelButton = annuler;
        Controls.Add(content);
        Controls.Add(boutons);
        Ui.Theme.Appliquer(this);

        // The list is built once so the sequence is read a single time for both filling and the
        // default lookup.
        var liste = elements.ToList();
        _liste.Definir(liste);
        // If codeParDefaut matches no element, for example the default "" when no code is empty,
        // the first element is selected instead; an empty list leaves nothing selected.
        if (liste.Any(element => element.Code == codeParDefaut))
        {
            _liste.SelectionnerSansEvenement(codeParDefaut);
        }
        else if (liste.Count > 0)
        {
            _liste.SelectionnerSansEvenement(liste[0].Code);
        }
    }

    /// <summary>
    /// Code choisi par l'utilisateur.
    /// </summary>
    public string Code => _liste.Code;

    /// <summary>
    /// Affiche la fenetre et retourne le code choisi.
    /// </summary>
    public static string? Demander(
        IWin32Window? proprietaire,
        string titre,
        string libelle,
        IEnumerable<Ui.ElementCombo> elements,
        string codeParDefaut = ""
    )
    {
        using var fenetre = new ChoixForm(titre, libelle, elements, codeParDefaut);
        // Code is read while the window still exists; the using disposes it only when the method
        // returns.
        return fenetre.ShowDialog(proprietaire) == DialogResult.OK ? fenetre.Code : null;
    }
}

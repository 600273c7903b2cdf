using MesMissions.Core.Ia;
using MesMissions.Ui;
using MesMissions.Ui.Controls;

namespace MesMissions.Forms;

/// <summary>
/// Les assistants IA : l'envoi réel des prompts, les outils d'ouverture des fiches, le panneau de
/// dialogue en bord droit, les réglages et les prompts enregistrés.
/// </summary>
public sealed partial class FenetrePrincipale
{
    private readonly PanneauChatIa _chatIa = new() { Dock = DockStyle.Right, Width = 380 };

    partial void BrancherIa()
    {
        // From here on, AgentIa sends its prompts through ClientsIa.
        AgentIa.Transport = ClientsIa.EnvoyerAsync;
        OutilsIaEcrans.Inscrire(RegistreOutilsIa.Partage, this);

        // Sous la barre de menus : le panneau passe devant elle dans l'ordre d'ancrage.
        Controls.Add(_chatIa);
        Controls.SetChildIndex(_chatIa, Controls.GetChildIndex(_barre));

        // This entry only toggles visibility. The panel stays in Controls and keeps its place in
        // the docking order.
        var panneau = Entree(_menuOutils, "Assistant IA", () => _chatIa.Visible = !_chatIa.Visible);
        panneau.Image = ImageIcone(Icone.Ia);
        Entree(_menuParametrage, "Assistant IA…", () =>
        {
            using var reglages = new ConfigIaForm();
            // The panel's theme is refreshed only when the settings are accepted.
            if (reglages.ShowDialog(this) == DialogResult.OK) _chatIa.RafraichirTheme();
        });
        Entree(_menuParametrage, "Prompts IA…", () =>
        {
            using var prompts = new PromptIaListeForm(false);
            prompts.ShowDialog(this);
        });
    }

    /// <summary>L'icône dessinée, à la taille d'une entrée de menu.</summary>
    private static Bitmap ImageIcone(Icone icone)
    {
        // The bitmap is returned to the menu item and belongs to it. Only the Graphics is disposed
        // here.
        var image = new Bitmap(16, 16);
        using var graphiques = Graphics.FromImage(image);
        Icones.Dessiner(graphiques, icone, new RectangleF(0, 0, 16, 16), Theme.Couleurs.SurSurface, Color.Transparent);
        return image;
    }
}

/*
 * Wires keyboard shortcuts into a form only once: Installer records the form, then calls Brancher
 * either at once or on Load. Brancher scans every nested button and sets the accept and cancel
 * buttons by caption, unless they are already set. It then binds Ctrl+S and each HtmlEditor's save
 * request to a save button. Buttons inside a Carte are skipped for the "Valider" and "Appliquer"
 * captions.
 */
using System.Runtime.CompilerServices;
using MesMissions.Controls;

namespace MesMissions.Ui;

/// <summary>
/// Installe les raccourcis des écrans une fois pour toutes, en un seul endroit:
/// Ctrl+S enregistre, Entrée valide, Échap ferme.
/// </summary>
public static class RaccourcisEcran
{
    /// <summary>
    /// Forms are held as weak keys, so a recorded form can still be collected; the stored object
    /// only marks it.
    /// </summary>
    private static readonly ConditionalWeakTable<Form, object?> Equipes = new();

    public static void Installer(Form fenetre)
    {
        // A second call for the same form stops here, so handlers are never attached twice.
        if (Equipes.TryGetValue(fenetre, out _)) return;
        Equipes.Add(fenetre, new object());
        // If there is no handle yet, wiring waits for Load, when the form's controls are in place.
        if (fenetre.IsHandleCreated) Brancher(fenetre);
        else fenetre.Load += (_, _) => Brancher(fenetre);
    }

    private static void Brancher(Form fenetre)
    {
        var boutons = Descendants(fenetre).OfType<Button>().ToList();
        fenetre.AcceptButton ??= BoutonEcran(boutons, "Valider") ?? Bouton(boutons, "Rafraîchir");
        fenetre.CancelButton ??= Bouton(boutons, "Fermer");

        var enregistrer = BoutonEcran(boutons, "Appliquer") ?? Bouton(boutons, "Enregistrer");
        if (enregistrer is null) return;
        // KeyPreview lets the form see Ctrl+S before the focused control does.
        fenetre.KeyPreview = true;
        fenetre.KeyDown += (_, e) =>
        {
            if (e is not { Control: true, KeyCode: Keys.S }) return;
            enregistrer.PerformClick();
            // SuppressKeyPress keeps the S from reaching the focused control.
            e.Handled = e.SuppressKeyPress = true;
        };
        foreach (var éditeur in Descendants(fenetre).OfType<HtmlEditor>())
            éditeur.EnregistrementDemande += (_, _) => enregistrer.PerformClick();
    }

    private static Button? Bouton(List<Button> boutons, string texte)
        => boutons.FirstOrDefault(bouton => bouton.Text == texte);

    /// <summary>
    /// Le bouton de l'écran lui-même, pas celui d'une carte.
    /// </summary>
    private static Button? BoutonEcran(List<Button> boutons, string texte)
        => boutons.FirstOrDefault(bouton => bouton.Text == texte && !DansUneCarte(bouton));

    private static bool DansUneCarte(Control controle)
    {
        for (var parent = controle.Parent; parent is not null; parent = parent.Parent)
            if (parent is Ui.Controls.Carte) return true;
        return false;
    }

    /// <summary>
    /// Walks depth first, each parent before its children, so FirstOrDefault returns the earliest
    /// match in that order.
    /// </summary>
    private static IEnumerable<Control> Descendants(Control racine)
    {
        foreach (Control enfant in racine.Controls)
        {
            yield return enfant;
            foreach (var petit in Descendants(enfant)) yield return petit;
        }
    }
}

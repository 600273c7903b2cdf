namespace MesMissions.Ui;

/// <summary>Les menus de l'application, aux couleurs du thème.</summary>
public static class Menus
{
    /// <summary>
    /// Un menu contextuel vide, dessiné par <see cref="RenduMenu"/> : l'appelant y ajoute ses
    /// commandes. Le rendu relit <see cref="Theme.Couleurs"/> à chaque dessin, le menu suit donc
    /// un changement de thème.
    /// </summary>
    public static ContextMenuStrip Contextuel() => new()
    {
        Renderer = new RenduMenu(),
        Font = Typographie.Corps,
        BackColor = Theme.Couleurs.SurfaceMoyenne,
        ForeColor = Theme.Couleurs.SurSurface,
    };
}

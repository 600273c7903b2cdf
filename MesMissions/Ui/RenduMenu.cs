/*
 * Paints menus and tool strips from Theme.Couleurs. The nested color table maps backgrounds,
 * selection, pressed states, borders and separators to palette colors. The renderer itself
 * overrides text and separator drawing. Disabled items get a text color that Palette.Melanger
 * blends from SurfaceMoyenne and SurSurface with the weight 0.38.
 */
namespace MesMissions.Ui;

/// <summary>
/// Dessine les menus avec notre palette.
/// </summary>
public class RenduMenu : ToolStripProfessionalRenderer
{
    public RenduMenu() : base(new CouleursMenu())
    {
        // Gives square corners instead of the default rounded tool strip edges.
        RoundedEdges = false;
    }

    protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
    {
        e.TextColor = e.Item.Enabled ? Theme.Couleurs.SurSurface : Palette.Melanger(Theme.Couleurs.SurfaceMoyenne, Theme.Couleurs.SurSurface, 0.38);
        e.TextFont = Typographie.Corps;
        base.OnRenderItemText(e);
    }

    protected override void OnRenderSeparator(ToolStripSeparatorRenderEventArgs e)
    {
        var zone = e.Item.ContentRectangle;
        // Vertical middle of the item: for example, Top 2 and Height 7 give y = 5.
        int y = zone.Top + zone.Height / 2;
        using var pinceau = new Pen(Theme.Couleurs.ContourLeger);
        // The line is inset 10 px at each end, and the base method is not called, so only this
        // line is drawn.
        e.Graphics.DrawLine(pinceau, zone.Left + 10, y, zone.Right - 10, y);
    }

    private sealed class CouleursMenu : ProfessionalColorTable
    {
        /// <summary>
        /// Without this, the table would return system colors instead of the overrides below.
        /// </summary>
        public CouleursMenu() => UseSystemColors = false;
        /// <summary>
        /// Read on every access, so each color follows the Palette that Theme.Couleurs returns at
        /// paint time.
        /// </summary>
        private static Palette P => Theme.Couleurs;

        public override Color ToolStripDropDownBackground => P.SurfaceMoyenne;
        public override Color MenuBorder => P.ContourLeger;
        public override Color ImageMarginGradientBegin => P.SurfaceMoyenne;
        public override Color ImageMarginGradientMiddle => P.SurfaceMoyenne;
        public override Color ImageMarginGradientEnd => P.SurfaceMoyenne;
        public override Color MenuItemSelected => P.ConteneurPrincipal;
        public override Color MenuItemSelectedGradientBegin => P.ConteneurPrincipal;
        public override Color MenuItemSelectedGradientEnd => P.ConteneurPrincipal;
        public override Color MenuItemBorder => P.ConteneurPrincipal;
        public override Color MenuItemPressedGradientBegin => P.SurfaceHaute;
        public override Color MenuItemPressedGradientMiddle => P.SurfaceHaute;
        public override Color MenuItemPressedGradientEnd => P.SurfaceHaute;
        public override Color ToolStripGradientBegin => P.SurfaceMoyenne;
        public override Color ToolStripGradientMiddle => P.SurfaceMoyenne;
        public override Color ToolStripGradientEnd => P.SurfaceMoyenne;
        public override Color ToolStripBorder => P.ContourLeger;
        public override Color SeparatorDark => P.ContourLeger;
        public override Color SeparatorLight => P.ContourLeger;
    }
}

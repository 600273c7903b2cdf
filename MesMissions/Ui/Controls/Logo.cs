using System.ComponentModel;
using MesMissions.Core;

namespace MesMissions.Ui.Controls;

/// <summary>
/// Le logo de l'accueil, dessiné au carré : la mallette dans la couleur principale du thème.
/// </summary>
public class Logo : Control, IControleTheme
{
    /// <summary>Taille, en pixels, du côté du logo.</summary>
    [Category("Apparence"), DefaultValue(88)]
    public int Taille { get; set; } = 88;

    public Logo()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw
            | ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor, true);
        BackColor = Color.Transparent;
        TabStop = false;
        Height = 96;
    }

    public bool ThemerLesEnfants => false;

public void RafraichirTheme() => Invalidate();

    protected override void OnPaint(PaintEventArgs e)
    {
            Dessin.PreparerRendu(e.Graphics);
            e.Graphics.Clear(Dessin.FondDuParent(this));

        // The side never exceeds the control's smaller dimension, so the logo stays square and
        // whole. With Taille 88 in a 200×96 control, the side is 88, placed at x 56 and y 4.
        int cote = Math.Min(Taille, Math.Min(Width, Height));
        var zone = new RectangleF((Width - cote) / 2f, (Height - cote) / 2f, cote, cote);
        Icones.Dessiner(e.Graphics, Icone.Mallette, zone,
            Theme.Couleurs.Principale, Dessin.FondDuParent(this));

        base.OnPaint(e);
    }
}

namespace MesMissions.Ui.Controls;

/// <summary>
/// Cadre arrondi autour d'un éditeur qui n'en a pas (l'éditeur HTML) : le même contour que les
/// champs, surligné en couleur principale tant que le curseur est dedans. L'éditeur s'y ajoute
/// en <see cref="DockStyle.Fill"/>, en retrait du contour.
/// </summary>
public class CadreEditeur : Panel, IControleTheme
{
    private const float Rayon = 8f;
    private bool _focus;

    public CadreEditeur()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint
               | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw
               | ControlStyles.SupportsTransparentBackColor, true);
        BackColor = Color.Transparent;
        // Assez de retrait pour que le contenu ne morde pas sur les coins arrondis.
        Padding = new Padding(4);
    }

    /// <summary>L'éditeur encadré prend les couleurs du thème comme tout autre contrôle.</summary>
    public bool ThemerLesEnfants => true;

    public void RafraichirTheme() => Invalidate();

    /// <summary>
    /// Enter and Leave also fire when focus moves into or out of a child control. The frame
    /// therefore stays highlighted while the hosted editor has focus.
    /// </summary>
    protected override void OnEnter(EventArgs e)
    {
        _focus = true;
        Invalidate();
        base.OnEnter(e);
    }

    protected override void OnLeave(EventArgs e)
    {
        _focus = false;
        Invalidate();
        base.OnLeave(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Dessin.PreparerRendu(e.Graphics);
        e.Graphics.Clear(Dessin.FondDuParent(this));
        // Width and height are reduced by 1 to keep the outline inside the client area.
        RectangleF cadre = new(0f, 0f, Width - 1f, Height - 1f);
        Dessin.RemplirArrondi(e.Graphics, cadre, Rayon, Theme.Couleurs.Surface);
        Dessin.TracerArrondi(e.Graphics, cadre, Rayon,
            _focus ? Theme.Couleurs.Principale : Theme.Couleurs.Contour, _focus ? 2f : 1f);
        // The base call comes last so that nothing it paints is covered by the frame.
        base.OnPaint(e);
    }
}

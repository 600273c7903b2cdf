using System.ComponentModel;

namespace MesMissions.Ui.Controls;

/// <summary>
/// Poignée verticale fine à glisser pour élargir ou réduire en largeur un panneau latéral. Elle
/// modifie la largeur de <see cref="Cible"/> et signale chaque changement par <see cref="LargeurModifiee"/>.
/// </summary>
public class PoigneeLargeur : Control, IControleTheme
{
    public const int Epaisseur = 8;

    private bool _survole;
    private bool _glisse;
    private int _departSouris;
    private int _departLargeur;

    public PoigneeLargeur()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        Width = Epaisseur;
        Cursor = Cursors.SizeWE;
        TabStop = false;
    }

    /// <summary>
    /// Le panneau dont la poignée redimensionne la largeur. Sans cible, la glissade est ignorée.
    /// </summary>
    [Browsable(false)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Control? Cible { get; set; }

    /// <summary>Levée pendant la glissade, après chaque modification de la largeur de la cible.</summary>
    public event EventHandler? LargeurModifiee;

    public void RafraichirTheme() => Invalidate();

    protected override void OnMouseEnter(EventArgs e)
    {
        _survole = true;
        Invalidate();
        base.OnMouseEnter(e);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        _survole = false;
        Invalidate();
        base.OnMouseLeave(e);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        // Only a left-button press with a target starts a drag; otherwise moves are ignored.
        if (e.Button == MouseButtons.Left && Cible != null)
        {
            _glisse = true;
            // Screen coordinates keep the measure independent of the handle's own position, which
            // may shift while the target resizes.
            _departSouris = PointToScreen(e.Location).X;
            _departLargeur = Cible.Width;
            // Capture keeps mouse events flowing to the handle when the pointer leaves it during
            // the drag.
            Capture = true;
        }
        base.OnMouseDown(e);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        if (_glisse && Cible != null)
        {
            var maintenant = PointToScreen(e.Location).X;
            // Start minus current position, so dragging left widens the target; moving 30 px left
            // adds 30 px.
            var delta = _departSouris - maintenant;
            // The width never goes below 0; no upper limit is applied here.
            Cible.Width = Math.Max(0, _departLargeur + delta);
            LargeurModifiee?.Invoke(this, EventArgs.Empty);
        }
        base.OnMouseMove(e);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        if (_glisse)
        {
            _glisse = false;
            Capture = false;
        }
        base.OnMouseUp(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Dessin.PreparerRendu(e.Graphics);
        e.Graphics.Clear(Dessin.FondDuParent(this));
        var actif = _survole || _glisse;
        var x = Width / 2f;
        using (var stylo = new Pen(actif ? Theme.Couleurs.Principale : Theme.Couleurs.ContourLeger))
            e.Graphics.DrawLine(stylo, x, 0, x, Height);

        // Cinq points au milieu pour signaler la prise verticale.
        using var pinceau = new SolidBrush(actif ? Theme.Couleurs.Principale : Theme.Couleurs.SurSurfaceAttenue);
        var centre = Height / 2f;
        for (var i = -2; i <= 2; i++)
            e.Graphics.FillEllipse(pinceau, x - 2, centre + i * 7 - 2, 4, 4);
    }
}

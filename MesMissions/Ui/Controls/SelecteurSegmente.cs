using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace MesMissions.Ui.Controls;

/// <summary>
/// Sélecteur d'options exclusives façon Material 3 : une pastille
/// continue sur fond surface, l'option retenue prend le conteneur secondaire,
/// les autres restent sur le fond. La géométrie est intégralement recalculée
/// au dessin, quel que soit le nombre d'options.
/// </summary>
[System.ComponentModel.DefaultEvent(nameof(SelectionModifiee))]
public class SelecteurSegmente : Control, IControleTheme
{
    private readonly List<string> _options = [];
    private int _indexSelectionne;
    private int _indexSurvole = -1;

    public SelecteurSegmente()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
            | ControlStyles.UserPaint | ControlStyles.ResizeRedraw
            | ControlStyles.SupportsTransparentBackColor, true);
        BackColor = Color.Transparent;
        Font = Typographie.Libelle;
        Height = 34;
        Cursor = Cursors.Hand;
    }

    /// <summary>Déclenché quand l'option retenue change, par l'utilisateur
    /// ou par programmation.</summary>
    public event EventHandler? SelectionModifiee;

    /// <summary>Options proposées, dans l'ordre d'affichage.</summary>
    [System.ComponentModel.Browsable(false)]
    [System.ComponentModel.DesignerSerializationVisibility(
        System.ComponentModel.DesignerSerializationVisibility.Hidden)]
    public IReadOnlyList<string> Options => _options;

    /// <summary>Index de l'option retenue — muable depuis le code, avec
    /// déclenchement de <see cref="SelectionModifiee"/>.</summary>
    [System.ComponentModel.Browsable(false)]
    [System.ComponentModel.DesignerSerializationVisibility(
        System.ComponentModel.DesignerSerializationVisibility.Hidden)]
    public int IndexSelectionne
    {
        get => _indexSelectionne;
        set
        {
            // With no options the clamp range collapses to 0. Setting the current value raises
            // nothing, so the event only fires on an actual change.
            int borne = Math.Clamp(value, 0, Math.Max(0, _options.Count - 1));
            if (borne == _indexSelectionne)
            {
                return;
            }
            _indexSelectionne = borne;
            Invalidate();
            // Raised after the field and repaint are updated, so handlers read the new index.
            SelectionModifiee?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>Remplace la liste des options et retient l'index souhaité.</summary>
    public void Definir(IEnumerable<string> options, int indexSelectionne = 0)
    {
        _options.Clear();
        _options.AddRange(options);
        // Unlike the setter, this never raises SelectionModifiee, even when the index changes.
        _indexSelectionne = Math.Clamp(indexSelectionne, 0, Math.Max(0, _options.Count - 1));
        Invalidate();
    }

    /// <summary>Retient un index sans déclencher <see cref="SelectionModifiee"/> —
    /// pour l'initialisation depuis un état d'IHM externe.</summary>
    public void SelectionnerSansEvenement(int index)
    {
        _indexSelectionne = Math.Clamp(index, 0, Math.Max(0, _options.Count - 1));
        Invalidate();
    }

    /// <summary>Contrôle peint à la main : aucun enfant à reteindre.</summary>
    public bool ThemerLesEnfants => false;

    public void RafraichirTheme()
    {
        Font = Typographie.Libelle;
        Invalidate();
    }

    /// <summary>Largeur d'un segment : la pastille est recalculée à chaque
    /// dessin, aucune mise en page côté WinForms n'est maintenue ici.</summary>
    private float LargeurSegment => _options.Count == 0 ? Width : (float)Width / _options.Count;

    private int SegmentSous(Point position)
    {
        if (_options.Count == 0)
        {
            return -1;
        }
        // Example: Width 300 with 3 options gives 100 px segments, so X = 250 maps to index 2.
        int index = (int)(position.X / LargeurSegment);
        return index < 0 || index >= _options.Count ? -1 : index;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        int survole = SegmentSous(e.Location);
        if (survole != _indexSurvole)
        {
            _indexSurvole = survole;
            Invalidate();
        }
        base.OnMouseMove(e);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        _indexSurvole = -1;
        Invalidate();
        base.OnMouseLeave(e);
    }

    /// <summary>
    /// Selection happens on press, not on release.
    /// </summary>
    protected override void OnMouseDown(MouseEventArgs e)
    {
        int clique = SegmentSous(e.Location);
        if (clique >= 0)
        {
            IndexSelectionne = clique;
        }
        base.OnMouseDown(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Dessin.PreparerRendu(e.Graphics);
        // Clearing to the parent's background makes the area outside the rounded corners blend in.
        e.Graphics.Clear(Dessin.FondDuParent(this));

        if (_options.Count == 0)
        {
            return;
        }

        Palette c = Theme.Couleurs;
        // Shrinking by 1 px keeps the 1 px outline inside the bounds.
        var corps = new RectangleF(0, 0, Width - 1, Height - 1);
        // A radius of half the height gives fully round ends.
        float rayon = Height / 2.0f;

        using (GraphicsPath pastille = Dessin.RectangleArrondi(corps, rayon))
        {
            // The saved state removes the pill clip before the outline is drawn, so the outline is
            // not cut off.
            System.Drawing.Drawing2D.GraphicsState etat = e.Graphics.Save();
            e.Graphics.SetClip(pastille);
            for (int i = 0; i < _options.Count; i++)
            {
                var segment = new RectangleF(i * LargeurSegment, 0, LargeurSegment, Height);
                bool retenu = i == _indexSelectionne;
                Color fond = retenu ? c.ConteneurSecondaire : c.Surface;
                Color texte = retenu ? c.SurConteneurSecondaire : c.SurSurfaceAttenue;
                if (i == _indexSurvole)
                {
                    // Hover adds an 8 % veil of the text colour over the segment background.
                    fond = Palette.VoileEtat(fond, texte, 0.08);
                }
                using (var pinceau = new SolidBrush(fond))
                {
                    e.Graphics.FillRectangle(pinceau, segment);
                }
                // A divider goes on the left edge of every segment but the first.
                if (i > 0)
                {
                    using var trait = new Pen(c.Contour);
                    e.Graphics.DrawLine(trait, segment.Left, 0, segment.Left, Height);
                }
                TextRenderer.DrawText(e.Graphics, _options[i], Font, Rectangle.Round(segment),
                    texte, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter
                    | TextFormatFlags.EndEllipsis);
            }
            e.Graphics.Restore(etat);
        }

        Dessin.TracerArrondi(e.Graphics, corps, rayon, c.Contour, 1f);
    }
}

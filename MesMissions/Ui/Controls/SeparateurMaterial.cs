using System.Drawing;
using System.Windows.Forms;

namespace MesMissions.Ui.Controls;

/// <summary>
/// <see cref="SplitContainer"/> restylé en « poignée Material 3 » : barre
/// de 10 px dont la poignée centrale — trois points — prend la couleur
/// principale au survol et la couleur de contour au repos.
/// </summary>
public class SeparateurMaterial : SplitContainer, IControleTheme
{
    private const int PointsPoignee = 3;
    private bool _survole;

    /// <summary>
    /// Les panneaux contiennent des contrôles ordinaires : le thème
    /// s'applique aussi aux enfants.
    /// </summary>
    public bool ThemerLesEnfants => true;

    public SeparateurMaterial()
    {
        Orientation = Orientation.Vertical;
        // Panel2 keeps its size when the container is resized.
        FixedPanel = FixedPanel.Panel2;
        SplitterWidth = 10;
        Size = new System.Drawing.Size(1200, 600);
        BackColor = Theme.Couleurs.Fond;
    }

    public void RafraichirTheme()
    {
        BackColor = Theme.Couleurs.Fond;
        Invalidate();
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        // Hover only counts over the splitter bar itself, not over the panels.
        bool survole = SplitterRectangle.Contains(e.Location);
        if (survole != _survole)
        {
            _survole = survole;
            Invalidate();
        }
        base.OnMouseMove(e);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        _survole = false;
        Invalidate();
        base.OnMouseLeave(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        // The base paint runs first so the dots land on top.
        base.OnPaint(e);
        Dessin.PreparerRendu(e.Graphics);

        var zone = SplitterRectangle;
        Color teinte = _survole ? Theme.Couleurs.Principale : Theme.Couleurs.Contour;
        var centre = new System.Drawing.PointF(zone.X + zone.Width / 2f, zone.Y + zone.Height / 2f);

        using var pinceau = new SolidBrush(teinte);
        for (int i = 0; i < PointsPoignee; i++)
        {
            // For i = 0, 1, 2 this gives offsets -7, 0 and +7. The dots are spaced along the bar's
            // length: stacked for vertical, side by side otherwise.
            float decalage = (i - 1) * 7f;
            float x = Orientation == Orientation.Vertical ? centre.X : centre.X + decalage;
            float y = Orientation == Orientation.Vertical ? centre.Y + decalage : centre.Y;
            // Each dot is a 3.5 px disc centred on its point.
            e.Graphics.FillEllipse(pinceau, x - 1.75f, y - 1.75f, 3.5f, 3.5f);
        }
    }
}

using System.ComponentModel;

namespace MesMissions.Ui.Controls;

/// <summary>
/// Corps de fiche qui défile verticalement. Son <see cref="Contenu"/> occupe toute la place
/// visible, mais jamais moins que <see cref="HauteurMinimale"/> : en dessous, une barre de
/// défilement paraît plutôt que de tasser les blocs, et un bloc ancré en <see cref="DockStyle.Fill"/>
/// garde de quoi s'afficher.
/// </summary>
public class CorpsDefilant : Panel
{
    /// <summary>
    /// Filling the panel lets the content follow the visible size until AutoScrollMinSize is
    /// larger.
    /// </summary>
    private readonly Panel _contenu = new() { Dock = DockStyle.Fill };
    private int _hauteurMinimale;

    public CorpsDefilant()
    {
        // With AutoScroll on, the scroll bar appears only when the height falls below
        // AutoScrollMinSize.
        AutoScroll = true;
        Controls.Add(_contenu);
    }

    /// <summary>Le panneau qui reçoit les blocs du corps (et sa marge intérieure).</summary>
    [Browsable(false)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Panel Contenu => _contenu;

    /// <summary>Hauteur en deçà de laquelle le contenu ne se réduit plus : le corps défile alors.</summary>
    [Category("Disposition")]
    [DefaultValue(0)]
    public int HauteurMinimale
    {
        get => _hauteurMinimale;
        set
        {
            // Negative values are treated as 0, which means no minimum.
            _hauteurMinimale = Math.Max(0, value);
            // Largeur 0 : le contenu suit la largeur visible, il ne défile jamais en travers.
            AutoScrollMinSize = new Size(0, _hauteurMinimale);
            // This applies the new minimum at once, without waiting for a resize.
            PerformLayout();
        }
    }
}

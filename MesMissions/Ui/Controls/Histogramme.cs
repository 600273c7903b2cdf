/*
 * Draws one vertical bar per point, scaled against an axis maximum rounded to a readable value,
 * with each value above its bar, each label below it, and an optional title and axis title.
 * ZoneBarres gives the plotting rectangle used by both painting and hover detection, so the
 * hovered slot matches the drawn bar. Definir replaces the points and clears the hover, and the
 * hover index only changes the colour of its bar and label. With no points, or only zero values,
 * just a message is drawn.
 */
using System.ComponentModel;

namespace MesMissions.Ui.Controls;

/// <summary>
/// Histogramme en barres verticales, frère de l'<see cref="Anneau"/> : une barre par
/// <see cref="PartGraphique"/>, son libellé dessous, son effectif dessus, l'axe gradué à gauche.
/// </summary>
[DefaultProperty(nameof(Titre))]
public class Histogramme : Control, IControleTheme
{
    private const int MargeAxe = 48;
    private readonly List<PartGraphique> _points = [];
    private string _titre = "";
    private string _titreAxe = "";
    /// <summary>
    /// Index of the hovered slot, −1 for none.
    /// </summary>
    private int _survole = -1;

    public Histogramme()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
    }

    [Category("Apparence"), DefaultValue("")]
    public string Titre
    {
        get => _titre;
        set { _titre = value ?? ""; Invalidate(); }
    }

    /// <summary>Titre de l'axe des valeurs (vertical).</summary>
    [Category("Apparence"), DefaultValue("")]
    public string TitreAxe
    {
        get => _titreAxe;
        set { _titreAxe = value ?? ""; Invalidate(); }
    }

    public void Definir(IEnumerable<PartGraphique> points)
    {
        _points.Clear();
        _points.AddRange(points);
        _survole = -1;
        Invalidate();
    }

    public bool ThemerLesEnfants => false;
    public void RafraichirTheme() => Invalidate();

    /// <summary>
    /// Height taken above the chart: the title's height plus 20, or 10 without a title.
    /// </summary>
    private int HauteurTitre => _titre.Length > 0 ? Typographie.Titre.Height + 20 : 10;

    /// <summary>Zone des barres, sans les graduations ni les libellés.</summary>
    private Rectangle ZoneBarres()
    {
        // Room under the bars for two wrapped label lines.
        int hautLibelles = Typographie.CorpsPetit.Height * 2 + 12;
        // Room above the bars for one small text line, shared by the axis title and the value over
        // the tallest bar.
        int haut = HauteurTitre + Typographie.CorpsPetit.Height + 6;
        // The left edge at 68 leaves space for the scale labels; width and height never drop under
        // 10 pixels.
        return new Rectangle(MargeAxe + 20, haut, Math.Max(10, Width - MargeAxe - 40), Math.Max(10, Height - haut - hautLibelles));
    }

    private RectangleF Barre(int index, Rectangle zone, int maximum)
    {
        // Each point gets an equal slot; its bar is 60 % of the slot, kept between 4 and 90
        // pixels, and centred in it.
        float largeur = zone.Width / (float)_points.Count;
        float epaisseur = Math.Max(4f, Math.Min(90f, largeur * 0.6f));
        // With a 200-pixel zone, value 15 and maximum 20, the bar is 150 pixels tall and rises
        // from the zone's bottom.
        float hauteur = maximum == 0 ? 0 : zone.Height * _points[index].Valeur / (float)maximum;
        return new RectangleF(zone.X + index * largeur + (largeur - epaisseur) / 2f, zone.Bottom - hauteur, epaisseur, hauteur);
    }

    /// <summary>Maximum de l'axe, arrondi à une graduation lisible.</summary>
    private int Maximum()
    {
        int max = _points.Count == 0 ? 0 : _points.Max(point => point.Valeur);
        // Small maxima are kept as they are, with 1 as the floor so the scale never divides by
        // zero.
        if (max <= 5) return Math.Max(1, max);
        // Larger maxima are rounded up to a multiple of their leading power of ten: 37 gives 40,
        // 230 gives 300.
        int pas = (int)Math.Pow(10, Math.Floor(Math.Log10(max)));
        return (int)Math.Ceiling(max / (double)pas) * pas;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        int sous = -1;
        if (_points.Count > 0)
        {
            var zone = ZoneBarres();
            float largeur = zone.Width / (float)_points.Count;
            // The X test is needed because truncation turns small negative offsets into slot 0;
            // any height above the zone's bottom counts, the title area included.
            int index = (int)((e.X - zone.X) / largeur);
            if (e.X >= zone.X && index < _points.Count && e.Y <= zone.Bottom) sous = index;
        }
        if (sous != _survole)
        {
            _survole = sous;
            Invalidate();
        }
        base.OnMouseMove(e);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        _survole = -1;
        Invalidate();
        base.OnMouseLeave(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Dessin.PreparerRendu(e.Graphics);
        e.Graphics.Clear(Theme.Couleurs.Surface);
        Palette palette = Theme.Couleurs;

        if (_titre.Length > 0)
        {
            TextRenderer.DrawText(e.Graphics, _titre, Typographie.Titre,
                new Rectangle(0, 10, Width, Typographie.Titre.Height),
                palette.SurSurface, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
        }

        // All-zero data is treated like no data.
        if (_points.Count == 0 || _points.All(point => point.Valeur == 0))
        {
            TextRenderer.DrawText(e.Graphics, "Aucune donnée", Typographie.Corps,
                new Rectangle(0, 0, Width, Height), palette.SurSurfaceAttenue,
                TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter);
            return;
        }

        var zone = ZoneBarres();
        int maximum = Maximum();
        DessinerAxe(e.Graphics, zone, maximum, palette);

        float largeur = zone.Width / (float)_points.Count;
        int hauteurTexte = Typographie.CorpsPetit.Height;
        for (int i = 0; i < _points.Count; i++)
        {
            var barre = Barre(i, zone, maximum);
            Color couleur = i == _survole ? palette.ConteneurPrincipal : palette.Principale;
            if (barre.Height > 0)
                Dessin.RemplirArrondi(e.Graphics, barre, 4f, couleur);
            // The value sits 2 pixels above the bar's top, so a zero bar shows its value just
            // above the axis.
            TextRenderer.DrawText(e.Graphics, _points[i].Valeur.ToString(), Typographie.CorpsPetit,
                new Rectangle((int)(zone.X + i * largeur), (int)barre.Top - hauteurTexte - 2, (int)largeur, hauteurTexte),
                palette.SurSurface, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            // Labels wrap over up to two lines, and the hovered one is brightened.
            TextRenderer.DrawText(e.Graphics, _points[i].Libelle, Typographie.CorpsPetit,
                new Rectangle((int)(zone.X + i * largeur), zone.Bottom + 6, (int)largeur, hauteurTexte * 2 + 4),
                i == _survole ? palette.SurSurface : palette.SurSurfaceAttenue,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.WordBreak | TextFormatFlags.EndEllipsis);
        }
    }

    private void DessinerAxe(Graphics graphiques, Rectangle zone, int maximum, Palette palette)
    {
        // Up to five steps, fewer for small maxima so steps stay whole numbers: maximum 3 gives 0,
        // 1, 2, 3.
        int graduations = Math.Min(5, maximum);
        int hauteurTexte = Typographie.CorpsPetit.Height;
        using var grille = new Pen(palette.ContourLeger);
        for (int g = 0; g <= graduations; g++)
        {
            // Integer division rounds step values down: maximum 40 gives 0, 8, 16, 24, 32, 40,
            // while maximum 6 gives 0, 1, 2, 3, 4, 6.
            int valeur = maximum * g / graduations;
            int y = zone.Bottom - zone.Height * g / graduations;
            graphiques.DrawLine(grille, zone.X, y, zone.Right, y);
            TextRenderer.DrawText(graphiques, valeur.ToString(), Typographie.CorpsPetit,
                new Rectangle(zone.X - MargeAxe - 6, y - hauteurTexte / 2, MargeAxe, hauteurTexte),
                palette.SurSurfaceAttenue, TextFormatFlags.Right | TextFormatFlags.VerticalCenter);
        }
        using var axe = new Pen(palette.Contour);
        graphiques.DrawLine(axe, zone.X, zone.Top, zone.X, zone.Bottom);
        graphiques.DrawLine(axe, zone.X, zone.Bottom, zone.Right, zone.Bottom);
        if (_titreAxe.Length > 0)
        {
            // The axis title sits above the zone's top-left corner, starting at the left edge of
            // the scale labels.
            TextRenderer.DrawText(graphiques, _titreAxe, Typographie.CorpsPetit,
                new Rectangle(zone.X - MargeAxe - 6, zone.Top - hauteurTexte - 8, Width, hauteurTexte),
                palette.SurSurfaceAttenue, TextFormatFlags.Left | TextFormatFlags.VerticalCenter);
        }
    }
}

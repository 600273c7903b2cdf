/*
 * Draws a donut chart with an optional title and a legend, and highlights the slice under the
 * mouse. Definir replaces the slices, and OnPaint draws the title, the ring with its percentage
 * labels and total, then the legend. Painting and hit-testing both get their geometry from
 * ZoneCouronne. They also share EpaisseurRelative and the same clockwise angles starting at the
 * top, so the slice that is hit always matches the slice that is drawn. The hovered index in
 * _survolee enlarges one slice and brightens its legend entry.
 */
using System.ComponentModel;
using System.Drawing.Drawing2D;

namespace MesMissions.Ui.Controls;

[DefaultProperty(nameof(Titre))]
public class Anneau : Control, IControleTheme
{
    /// <summary>
    /// Ring thickness as a fraction of the outer radius: a radius of 100 leaves a hole of radius
    /// 58.
    /// </summary>
    private const float EpaisseurRelative = 0.42f;
    private readonly List<PartGraphique> _parts = [];
    private string _titre = "";
    /// <summary>
    /// Index into _parts of the hovered slice, or -1 for none. It is reset whenever the slices are
    /// replaced, because the old indices no longer apply.
    /// </summary>
    private int _survolee = -1;

    public Anneau()
    {
        // The control paints its own background, is double-buffered and repaints on resize, so the
        // layout is recomputed for every size.
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
    }

    [Category("Apparence"), DefaultValue("")]
    public string Titre
    {
        get => _titre;
        set { _titre = value ?? ""; Invalidate(); }
    }

    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public IReadOnlyList<PartGraphique> Parts => _parts;

    public void Definir(IEnumerable<PartGraphique> parts)
    {
        _parts.Clear();
        // Zero and negative values are dropped so every kept slice has a visible sweep. An empty
        // list gives a Total of 0, which both painting and the hit test treat as having no data.
        _parts.AddRange(parts.Where(part => part.Valeur > 0));
        _survolee = -1;
        Invalidate();
    }

    public bool ThemerLesEnfants => false;
    public void RafraichirTheme() => Invalidate();

    private int Total => _parts.Sum(part => part.Valeur);

    /// <summary>
    /// The title band collapses to 0 when there is no title, so the ring moves up into that space.
    /// </summary>
    private int HauteurTitre => _titre.Length > 0 ? Typographie.Titre.Height + 10 : 0;

    private int HauteurLegende(int largeurDisponible)
    {
        if (_parts.Count == 0)
        {
            return 0;
        }
        int colonnes = ColonnesLegende(largeurDisponible);
        // Rows times line height plus a 10 px margin. For example, 5 entries at width 500 give 2
        // columns and so 3 rows.
        return (int)Math.Ceiling(_parts.Count / (double)colonnes) * (Typographie.CorpsPetit.Height + 6) + 10;
    }

    /// <summary>
    /// One legend column per 190 px, clamped to between 1 and 4. A width of 800 gives 4 columns and
    /// a width of 150 gives 1.
    /// </summary>
    private int ColonnesLegende(int largeurDisponible) => Math.Max(1, Math.Min(4, largeurDisponible / 190));

    protected override void OnMouseMove(MouseEventArgs e)
    {
        int sous = PartSous(e.Location);
        // Repaints only when the hovered slice changes, not on every mouse move.
        if (sous != _survolee)
        {
            _survolee = sous;
            Invalidate();
        }
        base.OnMouseMove(e);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        _survolee = -1;
        Invalidate();
        base.OnMouseLeave(e);
    }

    private int PartSous(Point position)
    {
        int total = Total;
        if (total == 0)
        {
            return -1;
        }
        var couronne = ZoneCouronne();
        PointF centre = new(couronne.X + couronne.Width / 2f, couronne.Y + couronne.Height / 2f);
        float dx = position.X - centre.X;
        float dy = position.Y - centre.Y;
        double distance = Math.Sqrt(dx * dx + dy * dy);
        float rayon = couronne.Width / 2f;
        float rayonInterieur = rayon * (1f - EpaisseurRelative);
        // Points inside the hole or outside the ring hit nothing. The test uses the ring before
        // the hover enlargement.
        if (distance > rayon || distance < rayonInterieur)
        {
            return -1;
        }
        // Screen y grows downward, so Atan2 measures angles clockwise from the right. Adding 90
        // puts 0 at the top, where drawing starts at -90, and the added 360 before the modulo maps
        // the result into [0, 360). For example, a point straight above the centre gives -90 + 90
        // = 0, and a point to its left gives 180 + 90 = 270.
        double angle = ((Math.Atan2(dy, dx) * 180d / Math.PI) + 90d + 360d) % 360d;
        double debut = 0;
        for (int i = 0; i < _parts.Count; i++)
        {
            // This is the running end angle of slice i, and the first slice whose end reaches the
            // angle contains the point. With values 1 and 3, the ends are 90 and 360, so an angle
            // of 120 returns 1.
            debut += _parts[i].Valeur * 360d / total;
            if (angle <= debut)
            {
                return i;
            }
        }
        return -1;
    }

    private RectangleF ZoneCouronne()
    {
        int hauteurTitre = HauteurTitre;
        int hauteurLegende = HauteurLegende(Width);
        // Space left for the ring after the title and legend, at least 10. For a 300×400 control
        // with a 30 px title and a 46 px legend, disponible is 324, the diameter is min(280, 324)
        // = 280, x is 10 and y is 52.
        int disponible = Math.Max(10, Height - hauteurTitre - hauteurLegende);
        int diametre = Math.Max(10, Math.Min(Width - 20, disponible));
        float x = (Width - diametre) / 2f;
        float y = hauteurTitre + (disponible - diametre) / 2f;
        return new RectangleF(x, y, diametre, diametre);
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

        int total = Total;
        if (total == 0)
        {
            TextRenderer.DrawText(e.Graphics, "Aucune donnée", Typographie.Corps,
                new Rectangle(0, 0, Width, Height), palette.SurSurfaceAttenue,
                TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter);
            return;
        }

        DessinerCouronne(e.Graphics, total);
        DessinerLegende(e.Graphics);
    }

    private void DessinerCouronne(Graphics graphiques, int total)
    {
        var couronne = ZoneCouronne();
        float rayon = couronne.Width / 2f;
        PointF centre = new(couronne.X + rayon, couronne.Y + rayon);
        float angle = -90f;
        for (int i = 0; i < _parts.Count; i++)
        {
            // Each sweep is proportional to the slice's value. The running angle starts at -90,
            // the top, and advances clockwise.
            float balayage = (float)(_parts[i].Valeur * 360d / total);
            Color couleur = CouleursSeries.Couleur(i);
            var rectangle = couronne;
            if (i == _survolee)
            {
                // The hovered slice is drawn 5 px larger on each side, so it sticks out of the
                // ring.
                rectangle = RectangleF.Inflate(couronne, 5, 5);
            }
            using (var pinceau = new SolidBrush(couleur))
            {
                graphiques.FillPie(pinceau, rectangle.X, rectangle.Y, rectangle.Width, rectangle.Height, angle, balayage);
            }
            using (var separateur = new Pen(Theme.Couleurs.Surface, 2))
            {
                // A 2 px outline in the background colour draws a gap between neighbouring slices.
                graphiques.DrawPie(separateur, rectangle.X, rectangle.Y, rectangle.Width, rectangle.Height, angle, balayage);
            }
            DessinerPourcentage(graphiques, centre, rayon, angle, balayage, _parts[i].Valeur, total, couleur);
            angle += balayage;
        }

        // Creux central : la couronne devient un anneau, on y place le total.
        float rayonInterieur = rayon * (1f - EpaisseurRelative);
        using (var fond = new SolidBrush(Theme.Couleurs.Surface))
        {
            // The hole is filled after the slices so it covers their centres. The labels sit at
            // 0.79 of the radius, inside the remaining band between 0.58 and 1.
            graphiques.FillEllipse(fond, centre.X - rayonInterieur, centre.Y - rayonInterieur, rayonInterieur * 2f, rayonInterieur * 2f);
            string valeur = $"{total}";
            TextRenderer.DrawText(graphiques, valeur, Typographie.TitreGrand,
                new Rectangle((int)(centre.X - rayonInterieur), (int)(centre.Y - rayonInterieur), (int)(rayonInterieur * 2), (int)(rayonInterieur * 2)),
                Theme.Couleurs.SurSurface, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }
    }

    private static void DessinerPourcentage(Graphics graphiques, PointF centre, float rayon, float angle, float balayage,
        int valeur, int total, Color couleurPart)
    {
        // Slices narrower than 7 degrees, under about 1.9% of the total, get no label.
        if (balayage < 7)
        {
            return;
        }
        double milieu = (angle + balayage / 2) * Math.PI / 180;
        float rayonEtiquette = rayon * 0.79f;
        float x = centre.X + (float)(Math.Cos(milieu) * rayonEtiquette);
        float y = centre.Y + (float)(Math.Sin(milieu) * rayonEtiquette);
        // Percentages are rounded to whole numbers, so the labels may not add up to 100.
        double pourcent = Math.Round(valeur * 100d / total);
        string etiquette = $"{pourcent:0}%";
        var taille = TextRenderer.MeasureText(etiquette, Typographie.CorpsPetit);
        var zone = new Rectangle((int)(x - taille.Width / 2f), (int)(y - taille.Height / 2f), taille.Width, taille.Height);
        TextRenderer.DrawText(graphiques, etiquette, Typographie.CorpsPetit, zone,
            Palette.TexteLisible(couleurPart), TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
    }

    private void DessinerLegende(Graphics graphiques)
    {
        int colonnes = ColonnesLegende(Width);
        int hauteurLigne = Typographie.CorpsPetit.Height + 6;
        int largeurColonne = (Width - 10) / colonnes;
        // The legend band sits at the bottom of the control, and its first row starts 10 px below
        // the top of the band.
        int y0 = Height - HauteurLegende(Width) + 10;
        for (int i = 0; i < _parts.Count; i++)
        {
            // Entries fill row by row: colonne holds the row and rang the column. With 3 columns,
            // entry 4 lands in row 1, column 1.
            int colonne = i / colonnes;
            int rang = i % colonnes;
            int x = 10 + rang * largeurColonne;
            int y = y0 + colonne * hauteurLigne;
            using (var pastille = new SolidBrush(CouleursSeries.Couleur(i)))
            {
                graphiques.FillRectangle(pastille, x, y + 3, 10, 10);
            }
            string libelle = $"{_parts[i].Libelle} ({_parts[i].Valeur})";
            // The hovered slice's entry uses the stronger text colour.
            var couleur = i == _survolee
                ? Theme.Couleurs.SurSurface
                : Theme.Couleurs.SurSurfaceAttenue;
            TextRenderer.DrawText(graphiques, libelle, Typographie.CorpsPetit,
                new Rectangle(x + 16, y, largeurColonne - 22, hauteurLigne), couleur,
                TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
        }
    }
}

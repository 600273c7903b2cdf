using System.Drawing.Drawing2D;

namespace MesMissions.Ui;

/// <summary>
/// Les emblèmes dessinés en code (aucune ressource image) : ils suivent la palette du thème.
/// </summary>
public static class Emblemes
{
    /// <summary>Côté, en pixels, des emblèmes dessinés.</summary>
    public const int Cote = 48;

    private static Palette? _paletteTalbelor;
    private static Image? _talbelor;

    /// <summary>
    /// Le logo de l'éditeur, Talbelor, pour la tuile « Version » du tableau de bord : un carré
    /// arrondi dans la couleur principale, marqué d'un T. L'image est redessinée quand la palette
    /// change ; la précédente n'est pas libérée, une tuile pouvant encore la montrer.
    /// </summary>
    public static Image Talbelor
    {
        get
        {
            Palette palette = Theme.Couleurs;
            // The cache is checked against the palette instance, not its values. A new palette
            // object always causes a redraw, and the old image is not disposed.
            if (_talbelor is null || !ReferenceEquals(palette, _paletteTalbelor))
            {
                _talbelor = DessinerTalbelor(palette);
                _paletteTalbelor = palette;
            }
            return _talbelor;
        }
    }

    private static Image DessinerTalbelor(Palette palette)
    {
        // Not disposed here: the image belongs to the cache and to the tiles that show it.
        var image = new Bitmap(Cote, Cote);
        using Graphics g = Graphics.FromImage(image);
        Dessin.PreparerRendu(g);
        g.Clear(Color.Transparent);

        // Le fond : un carré arrondi, avec un liseré plus sombre en bas à droite pour le relief.
        var zone = new RectangleF(1, 1, Cote - 2, Cote - 2);
        float rayon = Cote * 0.22f;
        Dessin.RemplirArrondi(g, zone, rayon, Palette.Melanger(palette.Principale, Color.Black, 0.25));
        // The principal colour layer is 2 px smaller than the darker one, which leaves a dark edge
        // on the bottom and right sides.
        Dessin.RemplirArrondi(g, new RectangleF(zone.X, zone.Y, zone.Width - 2, zone.Height - 2), rayon, palette.Principale);

        // Le T : une barre et un fût aux bouts arrondis, dans la couleur lisible sur la principale.
        Color encre = palette.SurPrincipale;
        // At a side of 48, the stroke is 7.2 px thick and the bar sits about 13 px from the top.
        float epaisseur = Cote * 0.15f;
        float haut = Cote * 0.27f;
        using (var stylo = new Pen(encre, epaisseur) { StartCap = LineCap.Round, EndCap = LineCap.Round })
        {
            g.DrawLine(stylo, Cote * 0.27f, haut, Cote * 0.73f - 2, haut);
            g.DrawLine(stylo, Cote * 0.5f - 1, haut, Cote * 0.5f - 1, Cote * 0.74f);
        }

        // Le point d'accent, en bas à droite du fût.
        float diametre = epaisseur * 0.9f;
        using (var accent = new SolidBrush(palette.ConteneurPrincipal))
        {
            // The bottom of the dot is set at 0.74 × Cote, the same height as the end of the stem.
            g.FillEllipse(accent, Cote * 0.62f, Cote * 0.74f - diametre, diametre, diametre);
        }

        return image;
    }
}

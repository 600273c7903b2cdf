namespace MesMissions.Ui.Controls;

/// <summary>Une ligne d'une tuile du tableau de bord : un texte et, à droite, une valeur facultative.</summary>
public sealed record LigneValeur(string Texte, StyleValeur Style = StyleValeur.Normale, Color? Couleur = null,
    string Valeur = "", Color? CouleurValeur = null);

/// <summary>
/// Tuile du tableau de bord : pictogramme et titre en tête, quelques lignes de valeurs, un pictogramme
/// d'action facultatif en haut à droite et un emblème facultatif en bas à droite. Un clic sur la tuile
/// lève <see cref="Active"/>, sur le pictogramme d'action <see cref="ActionActivee"/>, sur l'emblème
/// <see cref="EmblemeActive"/>.
/// </summary>
public sealed class WidgetTdb : Control, IControleTheme
{
    private const int Marge = 12;
    private const int TaillePicto = 20;
    private const int TailleAction = 22;
    private const int HauteurEmbleme = 32;

    public Icone Picto { get; set; }
    public string Titre { get; set; } = "";
    public IReadOnlyList<LigneValeur> Lignes { get; set; } = [];

    /// <summary>La tuile signale quelque chose à traiter : contour et pictogramme en couleur d'erreur.</summary>
    public bool Alerte { get; set; }

    /// <summary>Pictogramme du bouton d'action ; <see cref="Icone.Aucune"/> : pas de bouton.</summary>
    public Icone ActionPicto { get; set; }

    /// <summary>Le pictogramme d'action est tracé en couleur d'erreur.</summary>
    public bool ActionEnAlerte { get; set; }

    public Image? Embleme { get; set; }

    public event EventHandler? Active;
    public event EventHandler? ActionActivee;
    public event EventHandler? EmblemeActive;

    public WidgetTdb()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw
            | ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.SupportsTransparentBackColor, true);
        BackColor = Color.Transparent;
    }

    public void RafraichirTheme() => Invalidate();

    /// <summary>Redessine la tuile après un changement de ses valeurs.</summary>
    public void Actualiser() => Invalidate();

    /// <summary>Le point (coordonnées de la tuile) est-il sur l'emblème ?</summary>
    public bool SurLEmbleme(Point position) => Embleme is not null && ZoneEmbleme().Contains(position);

    private bool SurLAction(Point position) => ActionPicto != Icone.Aucune && ZoneAction().Contains(position);

    /// <summary>
    /// A square in the top-right corner, raised 2 px so it lines up with the title band.
    /// </summary>
    private Rectangle ZoneAction() => new(Width - Marge - TailleAction, Marge - 2, TailleAction, TailleAction);

    private Rectangle ZoneEmbleme()
    {
        if (Embleme is null) return Rectangle.Empty;
        // Height is capped at 32 and the width keeps the image's ratio: a 48×48 emblem is drawn at
        // 32×32. A zero-height image gives a zero-width zone rather than a division by zero.
        int hauteur = Math.Min(HauteurEmbleme, Embleme.Height);
        int largeur = Embleme.Height == 0 ? 0 : Embleme.Width * hauteur / Embleme.Height;
        return new Rectangle(Width - Marge - largeur, Height - Marge - hauteur, largeur, hauteur);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        // Whenever the tile has an Active subscriber, the whole tile shows the hand cursor, not
        // only the action and emblem zones.
        Cursor = SurLAction(e.Location) || SurLEmbleme(e.Location) || Active is not null ? Cursors.Hand : Cursors.Default;
    }

    protected override void OnMouseClick(MouseEventArgs e)
    {
        base.OnMouseClick(e);
        // Only the left button counts. The action button takes priority over the emblem, and the
        // emblem over the body of the tile.
        if (e.Button != MouseButtons.Left) return;
        if (SurLAction(e.Location))
            ActionActivee?.Invoke(this, EventArgs.Empty);
        else if (SurLEmbleme(e.Location))
            EmblemeActive?.Invoke(this, EventArgs.Empty);
        else
            Active?.Invoke(this, EventArgs.Empty);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        var couleurs = Theme.Couleurs;
        Dessin.PreparerRendu(g);
        // The control is painted by hand with a transparent back colour, so the parent's
        // background is painted first to avoid leftover pixels at the rounded corners.
        g.Clear(Dessin.FondDuParent(this));

        RectangleF cadre = new(0, 0, Width, Height);
        Dessin.RemplirArrondi(g, cadre, 12, couleurs.SurfaceBasse);
        Dessin.TracerArrondi(g, cadre, 12, Alerte ? couleurs.Erreur : couleurs.ContourLeger, Alerte ? 2f : 1f);

        // En-tête : pictogramme, titre, action.
        Color couleurPicto = Alerte ? couleurs.Erreur : couleurs.Principale;
        Icones.Dessiner(g, Picto, new RectangleF(Marge, Marge, TaillePicto, TaillePicto), couleurPicto, couleurs.SurfaceBasse);
        // When there is an action button, the title stops 4 px before it. The width is clamped at
        // 0 for very narrow tiles.
        int droiteTitre = ActionPicto == Icone.Aucune ? Width - Marge : ZoneAction().Left - 4;
        var zoneTitre = new Rectangle(Marge + TaillePicto + 6, Marge - 2, Math.Max(0, droiteTitre - Marge - TaillePicto - 6), TailleAction);
        TextRenderer.DrawText(g, Titre, Typographie.TitrePetit, zoneTitre, couleurs.SurSurface,
            TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        if (ActionPicto != Icone.Aucune)
            Icones.Dessiner(g, ActionPicto, ZoneAction(), ActionEnAlerte ? couleurs.Erreur : couleurs.Principale, couleurs.SurfaceBasse);

        // Les lignes, tant qu'elles tiennent.
        int y = Marge + TailleAction + 8;
        int largeur = Width - 2 * Marge;
        foreach (LigneValeur ligne in Lignes)
        {
            Font police = ligne.Style switch
            {
                StyleValeur.Grande => Typographie.TitreGrand,
                StyleValeur.Attenuee => Typographie.CorpsPetit,
                _ => Typographie.Corps,
            };
            // Lines are drawn only while they fit above a 6 px bottom margin. The rest are dropped
            // with no marker.
            if (y + police.Height > Height - Marge / 2) break;
            Color couleur = ligne.Couleur ?? (ligne.Style == StyleValeur.Attenuee ? couleurs.SurSurfaceAttenue : couleurs.SurSurface);
            int largeurValeur = 0;
            if (ligne.Valeur.Length > 0)
            {
                // The value is measured first, so the text on the left is shortened by its width
                // plus a 4 px gap.
                largeurValeur = TextRenderer.MeasureText(g, ligne.Valeur, police).Width;
                TextRenderer.DrawText(g, ligne.Valeur, police, new Rectangle(Marge, y, largeur, police.Height),
                    ligne.CouleurValeur ?? couleurs.SurSurface, TextFormatFlags.Right | TextFormatFlags.NoPrefix);
            }
            TextRenderer.DrawText(g, ligne.Texte, police, new Rectangle(Marge, y, Math.Max(0, largeur - largeurValeur - 4), police.Height),
                couleur, TextFormatFlags.Left | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
            y += police.Height + 2;
        }

        if (Embleme is not null)
            g.DrawImage(Embleme, ZoneEmbleme());
    }
}

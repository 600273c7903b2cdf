namespace MesMissions.Ui;

/// <summary>Les rôles de couleur du thème (Material 3), et les mélanges qui en dérivent.</summary>
public sealed class Palette
{
    public Color Fond { get; init; }
    public Color Surface { get; init; }
    public Color SurfaceBasse { get; init; }
    public Color SurfaceMoyenne { get; init; }
    public Color SurfaceHaute { get; init; }
    public Color SurfaceTresHaute { get; init; }
    public Color SurSurface { get; init; }
    public Color SurSurfaceAttenue { get; init; }
    public Color Principale { get; init; }
    public Color SurPrincipale { get; init; }
    public Color ConteneurPrincipal { get; init; }
    public Color SurConteneurPrincipal { get; init; }
    public Color Secondaire { get; init; }
    public Color ConteneurSecondaire { get; init; }
    public Color SurConteneurSecondaire { get; init; }
    public Color Contour { get; init; }
    public Color ContourLeger { get; init; }
    public Color Erreur { get; init; }
    public Color ConteneurErreur { get; init; }
    public Color Succes { get; init; }
    public Color Attention { get; init; }

    /// <summary>La palette claire de l'application.</summary>
    public static Palette Claire() => new()
    {
        Fond = Color.FromArgb(0xF7, 0xF9, 0xFC),
        Surface = Color.White,
        SurfaceBasse = Color.FromArgb(0xF1, 0xF4, 0xF8),
        SurfaceMoyenne = Color.FromArgb(0xEC, 0xEF, 0xF4),
        SurfaceHaute = Color.FromArgb(0xE6, 0xE9, 0xEF),
        SurfaceTresHaute = Color.FromArgb(0xE0, 0xE3, 0xE9),
        SurSurface = Color.FromArgb(0x1A, 0x1C, 0x1E),
        SurSurfaceAttenue = Color.FromArgb(0x5B, 0x62, 0x6B),
        Principale = Color.FromArgb(0x1E, 0x5F, 0xA8),
        SurPrincipale = Color.White,
        ConteneurPrincipal = Color.FromArgb(0xD5, 0xE3, 0xFF),
        SurConteneurPrincipal = Color.FromArgb(0x00, 0x1C, 0x3A),
        Secondaire = Color.FromArgb(0x55, 0x5F, 0x71),
        ConteneurSecondaire = Color.FromArgb(0xD9, 0xE3, 0xF8),
        SurConteneurSecondaire = Color.FromArgb(0x12, 0x1C, 0x2B),
        Contour = Color.FromArgb(0x73, 0x77, 0x7F),
        ContourLeger = Color.FromArgb(0xC3, 0xC7, 0xCF),
        Erreur = Color.FromArgb(0xBA, 0x1A, 0x1A),
        ConteneurErreur = Color.FromArgb(0xFF, 0xDA, 0xD6),
        Succes = Color.FromArgb(0x1B, 0x7F, 0x3B),
        Attention = Color.FromArgb(0xB2, 0x6A, 0x00),
    };

    /// <summary>Mélange <paramref name="a"/> et <paramref name="b"/> : <paramref name="part"/> = part de b (0 à 1).</summary>
    public static Color Melanger(Color a, Color b, double part)
    {
        part = Math.Max(0, Math.Min(1, part));
        int Canal(int x, int y) => (int)Math.Round(x + (y - x) * part);
        return Color.FromArgb(Canal(a.A, b.A), Canal(a.R, b.R), Canal(a.G, b.G), Canal(a.B, b.B));
    }

    /// <summary>Noir ou blanc, selon ce qui se lit le mieux sur <paramref name="fond"/>.</summary>
    public static Color TexteLisible(Color fond) =>
        0.299 * fond.R + 0.587 * fond.G + 0.114 * fond.B > 150 ? Color.FromArgb(0x1A, 0x1C, 0x1E) : Color.White;

    /// <summary>Le fond couvert d'un voile d'état (survol, appui) d'opacité donnée.</summary>
    public static Color VoileEtat(Color fond, Color voile, double opacite) =>
        Melanger(Color.FromArgb(255, fond), Color.FromArgb(255, voile), opacite);
}

namespace MesMissions.Ui;

/// <summary>Les polices de l'application ; la famille manquante retombe sur la police du système.</summary>
public static class Typographie
{
    private const string Famille = "Segoe UI";

    /// <summary>
    /// These are shared instances created once for the whole process, so a control that is given
    /// one must not dispose it.
    /// </summary>
    public static Font Corps { get; } = new(Famille, 9.75f);
    public static Font CorpsPetit { get; } = new(Famille, 8.25f);
    public static Font Libelle { get; } = new(Famille, 9f, FontStyle.Bold);
    public static Font Titre { get; } = new(Famille, 12f, FontStyle.Bold);
    public static Font TitrePetit { get; } = new(Famille, 10.5f, FontStyle.Bold);
    public static Font TitreGrand { get; } = new(Famille, 16f, FontStyle.Bold);
}

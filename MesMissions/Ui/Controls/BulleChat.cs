using MesMissions.Core.Ia;

namespace MesMissions.Ui.Controls;

/// <summary>
/// Une bulle du fil de l'assistant : le texte d'un message sur un fond arrondi dont la couleur
/// dépend de son auteur.
/// </summary>
public class BulleChat : Control, IControleTheme
{
    private const int MargeInterne = 8;
    private const TextFormatFlags FormatTexte = TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix | TextFormatFlags.TextBoxControl;

    public BulleChat(AuteurIa auteur, string texte)
    {
        Auteur = auteur;
        Texte = texte;
    }

    public AuteurIa Auteur { get; }

    public string Texte { get; }

    public void RafraichirTheme() => Invalidate();

    /// <summary>La hauteur nécessaire pour afficher tout le texte à la largeur donnée.</summary>
    public int HauteurVoulue(int largeur)
    {
        // The text width never drops below 40 pixels, so a very narrow or zero width still yields
        // a usable measurement instead of wrapping one character per line.
        int largeurTexte = Math.Max(40, largeur - 2 * MargeInterne);
        // Unbounded height lets the text wrap and grow. The font and flags match OnPaint, so the
        // measured height fits what is drawn. For example, a width of 300 measures the text at
        // 284, then adds 16.
        return TextRenderer.MeasureText(Texte, Police, new Size(largeurTexte, int.MaxValue), FormatTexte).Height + 2 * MargeInterne;
    }

    // Les messages des outils s'écrivent en plus petit.
    private Font Police => Auteur == AuteurIa.Outil ? Typographie.CorpsPetit : Typographie.Corps;

    protected override void OnPaint(PaintEventArgs e)
    {
        Dessin.PreparerRendu(e.Graphics);
        // Clearing to the parent's background first makes the corners outside the rounded shape
        // blend in.
        e.Graphics.Clear(Dessin.FondDuParent(this));

        var zone = new RectangleF(0, 0, Width, Height);
        var (fond, texte) = Couleurs();
        Dessin.RemplirArrondi(e.Graphics, zone, 12f, fond);
        if (Auteur == AuteurIa.Outil)
        {
            Dessin.TracerArrondi(e.Graphics, zone, 12f, Theme.Couleurs.ContourLeger, 1f);
        }

        TextRenderer.DrawText(e.Graphics, Texte, Police,
            new Rectangle(MargeInterne, MargeInterne, Width - 2 * MargeInterne, Height - 2 * MargeInterne),
            texte, FormatTexte);
    }

    private (Color Fond, Color Texte) Couleurs() => Auteur switch
    {
        AuteurIa.Utilisateur => (Theme.Couleurs.ConteneurPrincipal, Theme.Couleurs.SurConteneurPrincipal),
        AuteurIa.Outil => (Theme.Couleurs.Surface, Theme.Couleurs.SurSurfaceAttenue),
        _ => (Theme.Couleurs.SurfaceHaute, Theme.Couleurs.SurSurface)
    };
}

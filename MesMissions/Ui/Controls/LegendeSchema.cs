using MesMissions.Data;

namespace MesMissions.Ui.Controls;

/// <summary>
/// Légende de <see cref="SchemaBdd"/> : les marques d'une ligne de colonne (clé primaire, clé
/// étrangère, type de donnée, non nul), dessinées comme dans le schéma, sur une ligne.
/// </summary>
public class LegendeSchema : Control, IControleTheme
{
    private const int Ecart = 18;

    public LegendeSchema()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
            | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
    }

    /// <summary>Contrôle peint à la main : aucun enfant à reteindre.</summary>
    public bool ThemerLesEnfants => false;

    public void RafraichirTheme() => Invalidate();

    protected override void OnPaint(PaintEventArgs e)
    {
        Dessin.PreparerRendu(e.Graphics);
        Palette c = Theme.Couleurs;
        e.Graphics.Clear(c.Fond);

        float cy = Height / 2f;
        int x = Ecart;

        // Chaque entrée : sa marque dans une case de 13 px, puis son libellé.
        void Entree(Action<RectangleF> marque, string libelle)
        {
            // The mark's box is 13 × 12, centred on the vertical middle (cy − 6). The label then
            // starts 17 px after the box's left edge, so there is a 4 px gap.
            marque(new RectangleF(x, cy - 6, 13, 12));
            x += 17;
            var taille = TextRenderer.MeasureText(libelle, Typographie.CorpsPetit);
            TextRenderer.DrawText(e.Graphics, libelle, Typographie.CorpsPetit,
                new Rectangle(x, 0, taille.Width, Height), c.SurSurfaceAttenue, TextFormatFlags.VerticalCenter);
            // x carries over from one entry to the next, so the order of the calls below is the
            // left-to-right order. Nothing wraps, and entries past the width are clipped.
            x += taille.Width + Ecart;
        }

        Entree(zone => SchemaBdd.DessinerCle(e.Graphics, zone, c.Principale), "Clé primaire");
        // The foreign-key mark gets its own box, 13 × 10, which is 2 px shorter than the shared
        // one and still centred on cy.
        Entree(zone => SchemaBdd.DessinerLien(e.Graphics, new RectangleF(zone.X, cy - 5, 13, 10), c.Secondaire),
            "Clé étrangère");
        Entree(zone => SchemaBdd.DessinerType(e.Graphics, TypeDonnee.Texte, zone, c.SurSurfaceAttenue), "Texte");
        Entree(zone => SchemaBdd.DessinerType(e.Graphics, TypeDonnee.Entier, zone, c.SurSurfaceAttenue), "Entier");
        Entree(zone => SchemaBdd.DessinerType(e.Graphics, TypeDonnee.Numerique, zone, c.SurSurfaceAttenue), "Numérique");
        Entree(zone => SchemaBdd.DessinerType(e.Graphics, TypeDonnee.Autre, zone, c.SurSurfaceAttenue), "Autre");
        Entree(zone => TextRenderer.DrawText(e.Graphics, "*", Typographie.CorpsPetit, Rectangle.Round(zone),
            c.SurSurfaceAttenue, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter), "Non nul");
    }
}

/*
 * Shows and edits a rating from zero to five stars, drawn as filled polygons instead of images. It
 * keeps two pieces of state: the stored note and the index of the hovered star. Mouse moves update
 * the hover index. A click sets Note through its setter, so NoteModifiee fires. While the pointer
 * is over a star, painting previews the hovered count instead of the stored note. The static
 * Dessiner reuses the same star shape to paint a read-only rating in any rectangle, such as a grid
 * cell.
 */
using System.ComponentModel;
using System.Drawing.Drawing2D;
using MesMissions.Core;

namespace MesMissions.Ui.Controls;

/// <summary>
/// L'appréciation d'un travail à facturer : cinq étoiles peintes à la main (aucune image livrée).
/// </summary>
[System.ComponentModel.DefaultEvent(nameof(NoteModifiee))]
public class NoteEtoiles : Control, IControleTheme
{
    private const int NombreEtoiles = 5;

    private int _note;
    /// <summary>
    /// -1 means no star is under the pointer; otherwise this is the zero-based index of the hovered
    /// star.
    /// </summary>
    private int _survolee = -1;

    public NoteEtoiles()
    {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw
                | ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor, true);
            BackColor = Color.Transparent;
            Cursor = Cursors.Hand;
            Size = new Size(140, 28);
        }

    /// <summary>Émise quand la note change.</summary>
    public event EventHandler? NoteModifiee;

    /// <summary>La note, de 0 (pas noté) à cinq étoiles.</summary>
    [Category("Apparence"), DefaultValue(0)]
    public int Note
    {
        get => _note;
        set
        {
            // Out-of-range values are clamped, not rejected: 7 becomes 5 and -2 becomes 0. The
            // event fires only when the clamped value differs from the current one.
            int propre = Math.Clamp(value, 0, NombreEtoiles);
            if (propre == _note) return;
            _note = propre;
            Invalidate();
            NoteModifiee?.Invoke(this, EventArgs.Empty);
        }
        }

    /// <summary>Fixe la note sans émettre <see cref="NoteModifiee"/>.</summary>
    public void DefinirSansEvenement(int note)
    {
            // Same clamping as the Note setter, but with no equality check and no event, so
            // loading a saved rating does not look like a user change.
            _note = Math.Clamp(note, 0, NombreEtoiles);
            Invalidate();
        }

public bool ThemerLesEnfants => false;

public void RafraichirTheme() => Invalidate();

    private float LargeurEtoile => Width / (float)NombreEtoiles;

private int EtoileSous(Point position)
    {
            // Divides the pointer's X by the width of one star. In a 140-pixel control each star
            // is 28 pixels wide, so X = 70 gives index 2 (the third star) and X = 140 gives 5,
            // which is reported as -1.
            int index = (int)(position.X / LargeurEtoile);
            return index is < 0 or >= NombreEtoiles ? -1 : index;
        }

    protected override void OnMouseMove(MouseEventArgs e)
    {
            int survolee = EtoileSous(e.Location);
            // Repaints only when the hovered star actually changes, not on every pixel of
            // movement.
            if (survolee != _survolee) { _survolee = survolee; Invalidate(); }
            base.OnMouseMove(e);
        }

    protected override void OnMouseLeave(EventArgs e)
    {
            _survolee = -1;
            Invalidate();
            base.OnMouseLeave(e);
        }

    protected override void OnMouseDown(MouseEventArgs e)
    {
            int cliquee = EtoileSous(e.Location);
            // Clicks outside every star return before the base handler. With a note of 3, clicking
            // the third star (index 2) resets it to 0, and clicking the fourth sets it to 4.
            if (cliquee < 0) return;
            // Cliquer l'étoile déjà retenue l'efface : on revient à « pas noté ».
            Note = cliquee + 1 == _note ? 0 : cliquee + 1;
            base.OnMouseDown(e);
        }

    // ----- Interface ------------------------------------------------------

    protected override void OnPaint(PaintEventArgs e)
    {
            Dessin.PreparerRendu(e.Graphics);
            e.Graphics.Clear(Dessin.FondDuParent(this));

            // While hovering, the preview replaces the stored note: hovering index 1 lights two
            // stars even if the note is 4.
            int aMontrer = _survolee >= 0 ? _survolee + 1 : _note;
            for (int i = 0; i < NombreEtoiles; i++)
            {
                var espace = new RectangleF(i * LargeurEtoile, 0, LargeurEtoile, Height);
                Color couleur = i < aMontrer ? Theme.Couleurs.Principale : Theme.Couleurs.ContourLeger;

                // Each slot is shrunk by 3 pixels on every side so neighbouring stars do not
                // touch.
                DessinerEtoile(e.Graphics, RectangleF.Inflate(espace, -3, -3), couleur);
            }
        }

    /// <summary>Dessine une note en étoiles dans une zone quelconque, par exemple une cellule de grille.</summary>
public static void Dessiner(Graphics graphiques, RectangleF zone, int note)
    {
            Dessin.PreparerRendu(graphiques);
            // The star side is limited by both the height and a fifth of the width, and the row is
            // centred. In a 100 by 16 cell the side is 16, the row is 80 wide, and it starts 10
            // pixels in.
            float cote = Math.Min(zone.Height, zone.Width / NombreEtoiles);
            float x = zone.X + (zone.Width - cote * NombreEtoiles) / 2f;
            float y = zone.Y + (zone.Height - cote) / 2f;

            for (int i = 0; i < NombreEtoiles; i++)
            {
                var espace = new RectangleF(x + i * cote, y, cote, cote);

                DessinerEtoile(graphiques, RectangleF.Inflate(espace, -2, -2),
                    i < note ? Theme.Couleurs.Principale : Theme.Couleurs.ContourLeger);
            }
        }

private static void DessinerEtoile(Graphics graphiques, RectangleF zone, Color couleur)
    {
            float rayon = Math.Min(zone.Width, zone.Height) / 2f;

            float centreX = zone.X + zone.Width / 2f;
            float centreY = zone.Y + zone.Height / 2f;

            // The ten vertices alternate between the outer radius at even indices (the five tips)
            // and this inner radius at odd indices (the notches).
            float rayonInterne = rayon * 0.42f;

            var sommets = new PointF[10];

            for (int i = 0; i < 10; i++)
            {
                // La première branche pointe vers le haut.
                float rayonCourant = i % 2 == 0 ? rayon : rayonInterne;
                // Each vertex advances by π/5 (36 degrees) from -π/2. Because screen Y grows
                // downward, that starting angle puts the first tip straight above the centre.
                double angle = -Math.PI / 2 + i * Math.PI / (NombreEtoiles);

                sommets[i] = new PointF(
                    centreX + (float)(rayonCourant * Math.Cos(angle)),
                    centreY + (float)(rayonCourant * Math.Sin(angle))
                );
            }

            using var chemin = new GraphicsPath();
            chemin.AddPolygon(sommets);

            using var pinceau = new SolidBrush(couleur);
            graphiques.FillPath(pinceau, chemin);
        }
}

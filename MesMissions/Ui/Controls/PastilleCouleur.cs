using System.ComponentModel;
using System.Drawing.Drawing2D;
using MesMissions.Core;

namespace MesMissions.Ui.Controls;

/// <summary>
/// Une teinte cliquable du sélecteur, affichée à l'échelle réelle (Phase 5.5) : pas d'image en dur,
/// la pastille se peint elle-même. Sélectionnée, elle porte une coche dont la couleur suit son
/// propre contraste ; la pastille « autre teinte » affiche un trois-points.
/// </summary>
[System.ComponentModel.DefaultEvent(nameof(Click))]
public class PastilleCouleur : Control, IControleTheme
{
    private bool _selectionnee;
    private bool _survolee;

    /// <summary>Diamètre réel d'une pastille, en pixels.</summary>
    public const int Diametre = 44;

    /// <summary>La teinte représentée ; sans effet pour la pastille « autre teinte ».</summary>
    [Category("Apparence"), DefaultValue(typeof(Color), "Gray")]
    public Color Couleur { get; set; } = Color.Gray;

    /// <summary>Initialise la pastille : diamètre réel, focusable, curseur en main.</summary>
    public PastilleCouleur()
    {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw
                | ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor, true);
            BackColor = Color.Transparent;
            Size = new Size(Diametre, Diametre);
            Cursor = Cursors.Hand;
            TabStop = true;
        }

    /// <summary>La teinte active est affichée cochée ; sans effet pour la pastille « autre teinte ».</summary>
    [Category("Apparence"), DefaultValue(false)]

    public bool Selectionnee
    {
        get => _selectionnee;
        set
        {
            // Assigning the same value still repaints, and no event is raised.
            _selectionnee = value;
            Invalidate();
        }
    }

    /// <summary>La pastille « autre teinte » : trois-points à la place de la couleur.</summary>
    [Category("Apparence"), DefaultValue(false)]

    public bool EstPersonnalisee { get; set; }

    // Les pastilles se peignent elles-mêmes : le thème ne doit pas toucher ces contrôles.
    public bool ThemerLesEnfants => false;

    /// <summary>Repeindre la pastille avec les couleurs du thème courant.</summary>
    public void RafraichirTheme() => Invalidate();

    protected override void OnMouseEnter(EventArgs e)
    {
            _survolee = true;
            Invalidate();
            base.OnMouseEnter(e);
        }

    protected override void OnMouseLeave(EventArgs e)
    {
            _survolee = false;
            Invalidate();
            base.OnMouseLeave(e);
        }

    /// <summary>Redessine pour marquer le focus clavier.</summary>
    protected override void OnEnter(EventArgs e)
    {
            Invalidate();
            base.OnEnter(e);
        }

    protected override void OnLeave(EventArgs e)
    {
            // Repainting on leave removes the focus ring.
            Invalidate();
            base.OnLeave(e);
        }

    /// <summary>
    /// Enter and Space are claimed as input keys so the control receives them in OnKeyDown rather
    /// than having them preprocessed as dialog keys.
    /// </summary>
    protected override bool IsInputKey(Keys touche) =>
            touche is Keys.Enter or Keys.Space || base.IsInputKey(touche);

    protected override void OnKeyDown(KeyEventArgs e)
    {
            if (e.KeyCode is Keys.Enter or Keys.Space)
            {
                // A key press raises Click just like a mouse click, so Click handlers serve both.
                OnClick(EventArgs.Empty);
                e.Handled = true;
            }
            base.OnKeyDown(e);
        }

    protected override void OnPaint(PaintEventArgs e)
    {
            Dessin.PreparerRendu(e.Graphics);
            e.Graphics.Clear(Dessin.FondDuParent(this));

            // The 3-pixel inset leaves room for the 2-pixel ring drawn around the disc. At 44
            // pixels, the disc is 38 wide and the ring rectangle is 41.
            var disque = new Rectangle(3, 3, Width - 6, Height - 6);
            // Surface très haute pour la pastille « autre teinte » ; survol éclairci.
            Color remplissage = EstPersonnalisee ? Theme.Couleurs.SurfaceTresHaute : Couleur;
            if (_survolee)
            {
                // The hover tint is derived from the fill's own readable colour, so the change
                // shows on light and dark hues alike.
                remplissage = Palette.VoileEtat(remplissage, Palette.TexteLisible(remplissage), 0.08);
            }

            using (var pinceau = new SolidBrush(remplissage))
            {
                e.Graphics.FillEllipse(pinceau, disque);
            }

            using (var contour = new Pen(Theme.Couleurs.ContourLeger))
            {
                e.Graphics.DrawEllipse(contour, disque);
            }

            // The check colour is taken from the fill after the hover tint, so it stays readable
            // while hovered.
            Color sur = Palette.TexteLisible(remplissage);
            if (EstPersonnalisee)
            {
                // The custom swatch ignores Couleur and never draws a check. When Selectionnee is
                // set, only the ring shows it.
                TextRenderer.DrawText(e.Graphics, "…", Typographie.Titre, ClientRectangle,
                    Theme.Couleurs.SurSurface, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            }
            else if (Selectionnee)
            {
                DessinerCoche(e.Graphics, disque, sur);
            }

            // L'anneau principal entoure la teinte retenue et marque le focus clavier.
            if (Selectionnee || Focused)
            {
                using var anneau = new Pen(Theme.Couleurs.Principale, 2f);
                e.Graphics.DrawEllipse(anneau, new Rectangle(1, 1, Width - 3, Height - 3));
            }
        }

    private static void DessinerCoche(Graphics graphiques, Rectangle disque, Color couleur)
    {
            float x = disque.Left + disque.Width / 2f;
            float y = disque.Top + disque.Height / 2f;
            // Each arm of the check reaches about 28% of the disc width from the centre, about
            // 10.6 px for a 38 px disc.
            float taille = disque.Width * 0.28f;

            using var pinceau = new Pen(couleur, 2.5f)
            {
                StartCap = LineCap.Round,
                EndCap = LineCap.Round
            };
            graphiques.DrawLines(pinceau,
            [
                new PointF(x - taille, y),
                new PointF(x - taille * 0.25f, y + taille * 0.7f),
                new PointF(x + taille, y - taille * 0.6f)
            ]);
        }
}

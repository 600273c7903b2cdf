using System.ComponentModel;
using static MesMissions.Ui.Theme;

namespace MesMissions.Ui.Controls;

/// <summary>
/// Surface d'affichage thémée, arrondie, avec titre optionnel.
/// </summary>
public class Carte : Panel, IControleTheme
{
    [Category("Apparence")]
    [DefaultValue(12)]
    public int Rayon { get; set; } = 12;

    private Control? _accessoire;

    private string _titre = "";

    /// <summary>
    /// Contrôle libre placé dans l'en-tête (bouton de copie, badge…).
    /// Le contrôle est ajouté à la carte : il est placé à droite et repositionné au redimensionnement.
    /// </summary>
    [Browsable(false)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Control? Accessoire {
        get => _accessoire;
        set {
            // Only the current accessory is placed. A removed accessory's SizeChanged handler
            // therefore moves nothing.
            if (_accessoire is not null) { Controls.Remove(_accessoire); }
            _accessoire = value;

            if (value is null) { return; }

            Controls.Add(value);
            // BringToFront keeps the accessory above the card's other content.
            value.BringToFront();
            value.SizeChanged += (_, _) => PlacerAccessoire();
            PlacerAccessoire();
        }
    }

    private void PlacerAccessoire() {
        if (_accessoire is null) { return; }

        // For a card 300 px wide and an accessory 80 px wide, x = 210. The accessory is centred on
        // the title line and never placed above y = 10.
        _accessoire.Location = new(
            Math.Max(0, Width - 10 - _accessoire.Width),
            10 + Math.Max(0, (Typographie.Titre.Height - _accessoire.Height) / 2));
    }

    protected override void OnSizeChanged(EventArgs e) {
        base.OnSizeChanged(e);
        PlacerAccessoire();
    }

    [Category("Apparence")]
    [DefaultValue("")]
    public string Titre {
        get => _titre;
        set { _titre = value ?? ""; AjusterMargeInterne(); Invalidate(); }
    }

    /// <summary>
    /// Espace laissé sous les éléments visibles, pour les cartouches alignés sur la même ligne de base.
    /// </summary>
    [Category("Apparence")]
    [DefaultValue(6)]
    public int EcartBas {
        get => _ecartBas;
        set { _ecartBas = Math.Max(0, value); AjusterMargeInterne(); Invalidate(); }
    }

    private int _ecartBas = 6;

    [Category("Apparence")]
    [DefaultValue(true)]
    public bool AvecContour { get; set; } = true;

    public Carte() {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw
            | ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint, true);

        BackColor = Color.Transparent;
        Padding = new Padding(10);
    }

    public void RafraichirTheme() => Invalidate();

    private void AjusterMargeInterne() {
        int hauteurEnTete = HauteurEnTete(_titre);
        // The top padding reserves room for the title line plus a 10 px gap. The bottom padding
        // adds EcartBas.
        Padding = new(
            10,
            10 + hauteurEnTete,
            10,
            10 + _ecartBas);
    }

    /// <summary>
    /// Hauteur adds a fixed 6, the default EcartBas. A card with another EcartBas ends up with a
    /// different total height.
    /// </summary>
    private static int HauteurEnTete(string titre) =>
        titre.Length > 0 ? Typographie.Titre.Height + 10 : 0;

    /// <summary>
    /// Hauteur totale de la carte pour un contenu d'une hauteur donnée,
    /// en tenant compte de la marge haute supplémentaire du titre.
    /// </summary>
    public static int Hauteur(string titre, int hauteurContenu) =>
        10 + HauteurEnTete(titre) + hauteurContenu
        + 10 + 6;

    protected override void OnPaint(PaintEventArgs e) {
        Dessin.PreparerRendu(e.Graphics);
        e.Graphics.Clear(Dessin.FondDuParent(this));

        // The bottom EcartBas strip is left in the parent's colour. The height is never less than
        // 1.
        RectangleF rect = new(0f, 0f, Width, Math.Max(1, Height - _ecartBas));
        Dessin.RemplirArrondi(e.Graphics, rect, Rayon, Theme.Couleurs.SurfaceBasse);

        if (AvecContour) {
            Dessin.TracerArrondi(e.Graphics, rect, Rayon, Theme.Couleurs.ContourLeger);
        }

        if (_titre.Length > 0) {
            Rectangle zoneTitre = new(10, 10, Width - 20, Typographie.Titre.Height);
            TextRenderer.DrawText(e.Graphics, _titre, Typographie.Titre, zoneTitre,
                Theme.Couleurs.SurSurface,
                TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
        }

        base.OnPaint(e);
    }
}

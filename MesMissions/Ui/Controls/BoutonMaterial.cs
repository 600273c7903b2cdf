using System.ComponentModel;

namespace MesMissions.Ui.Controls;

/// <summary>
/// Bouton arrondi dessiné à la main aux couleurs du thème, selon sa <see cref="Variante"/>
/// (rempli, teinté, contour, texte seul ou danger), avec une <see cref="Icone"/> facultative.
/// Il reste un <see cref="Button"/> : il sert de bouton par défaut ou d'annulation d'une fenêtre,
/// porte un <see cref="Button.DialogResult"/> et se déclenche au clavier.
/// Par défaut, sa taille suit son texte (<see cref="Control.AutoSize"/>).
/// </summary>
[DefaultProperty(nameof(Variante))]
public class BoutonMaterial : Button, IControleTheme
{
    /// <summary>Hauteur d'un bouton, alignée sur le cadre des champs (50 moins le libellé de 16).</summary>
    private const int HauteurStandard = 34;

    /// <summary>Largeur minimale d'un bouton à texte.</summary>
    private const int LargeurMinimale = 64;

    private const float Rayon = 8f;
    private const int TailleIcone = 18;
    private const int EcartIconeTexte = 8;

    private VarianteBouton _variante = VarianteBouton.Rempli;
    private Icone _icone = Icone.Aucune;
    private bool _survole;
    private bool _appuye;

    public BoutonMaterial()
    {
        // Transparent background support is needed for the BackColor set just below. All drawing
        // happens in OnPaint.
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint
               | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw
               | ControlStyles.SupportsTransparentBackColor, true);
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderSize = 0;
        BackColor = Color.Transparent;
        Font = Typographie.Libelle;
        Padding = new Padding(16, 0, 16, 0);
        Cursor = Cursors.Hand;
        AutoSize = true;
        Size = new Size(LargeurMinimale, HauteurStandard);
    }

    /// <summary>Rôle visuel du bouton : de l'action principale (rempli) à la plus discrète (texte).</summary>
    [Category("Apparence")]
    [DefaultValue(VarianteBouton.Rempli)]
    public VarianteBouton Variante
    {
        get => _variante;
        set { _variante = value; Invalidate(); }
    }

    /// <summary>Pictogramme à gauche du texte, ou seul au centre d'un bouton sans texte.</summary>
    [Category("Apparence")]
    [DefaultValue(Icone.Aucune)]
    public Icone Icone
    {
        get => _icone;
        set
        {
            _icone = value;
            // The icon changes the preferred width, so an auto-sized button asks its parent to lay
            // it out again.
            if (AutoSize) { Parent?.PerformLayout(this, nameof(Icone)); }
            Invalidate();
        }
    }

    /// <summary>Le bouton n'a pas d'enfants : il se redessine seulement.</summary>
    public bool ThemerLesEnfants => false;

    public void RafraichirTheme() => Invalidate();

    /// <summary>
    /// Taille ajustée au contenu : marges de <see cref="Control.Padding"/>, icône et texte.
    /// Un bouton sans texte est carré. La hauteur est la hauteur standard, sauf si l'appelant
    /// en fixe une autre par <see cref="Control.MinimumSize"/>.
    /// </summary>
    public override Size GetPreferredSize(Size proposedSize)
    {
        Size texte = Text.Length > 0
            ? TextRenderer.MeasureText(Text, Font, Size.Empty, TextFormatFlags.SingleLine)
            : Size.Empty;
        // With no MinimumSize and text 17 px high, the height is max(34, 17 + 8) = 34.
        int hauteur = Math.Max(MinimumSize.Height > 0 ? MinimumSize.Height : HauteurStandard, texte.Height + 8);
        if (Text.Length == 0)
        {
            // A button without text is a square whose side is the height, for example 34 × 34.
            return new Size(hauteur, hauteur);
        }

        // For example, padding 32 + text 50 + icon 18 + gap 8 gives 108. Text 20 px wide with no
        // icon gives 52, which is raised to the minimum of 64.
        int largeur = Padding.Horizontal + texte.Width
            + (_icone != Icone.Aucune ? TailleIcone + EcartIconeTexte : 0);
        return new Size(Math.Max(LargeurMinimale, largeur), hauteur);
    }

    protected override void OnTextChanged(EventArgs e)
    {
        base.OnTextChanged(e);
        Invalidate();
    }

    protected override void OnMouseEnter(EventArgs e)
    {
        _survole = true;
        Invalidate();
        base.OnMouseEnter(e);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        _survole = false;
        // Leaving the button also drops the pressed state, so the overlay does not stay stuck when
        // the button is released outside it.
        _appuye = false;
        Invalidate();
        base.OnMouseLeave(e);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        if (e.Button == MouseButtons.Left) { _appuye = true; Invalidate(); }
        base.OnMouseDown(e);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        // Releasing any mouse button clears the pressed state, even though only the left button
        // sets it.
        _appuye = false;
        Invalidate();
        base.OnMouseUp(e);
    }

    protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }

    protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }

    protected override void OnEnabledChanged(EventArgs e) { Invalidate(); base.OnEnabledChanged(e); }

    /// <summary>Le fond et la couleur du texte selon la variante ; fond transparent : <see langword="null"/>.</summary>
    private (Color? Fond, Color Texte, Color? Contour) Couleurs()
    {
        Palette c = Theme.Couleurs;
        if (!Enabled)
        {
            // Disabled buttons lose their variant colours. The Rempli, Teinte and Danger variants
            // keep only a faint fill.
            Color attenue = Palette.Melanger(c.Fond, c.SurSurface, 0.38);
            return _variante switch
            {
                VarianteBouton.Contour => (null, attenue, Palette.Melanger(c.Fond, c.SurSurface, 0.12)),
                VarianteBouton.Texte => (null, attenue, null),
                _ => (Palette.Melanger(c.Fond, c.SurSurface, 0.12), attenue, null),
            };
        }

        return _variante switch
        {
            VarianteBouton.Teinte => (c.ConteneurSecondaire, c.SurConteneurSecondaire, null),
            VarianteBouton.Contour => (null, c.Principale, c.Contour),
            VarianteBouton.Texte => (null, c.Principale, null),
            VarianteBouton.Danger => (c.Erreur, Palette.TexteLisible(c.Erreur), null),
            _ => (c.Principale, c.SurPrincipale, null),
        };
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics dessin = e.Graphics;
        Dessin.PreparerRendu(dessin);
        Color fondParent = Dessin.FondDuParent(this);
        // Clearing with the parent's colour makes the corners outside the rounded shape blend into
        // the parent.
        dessin.Clear(fondParent);

        var (fond, texte, contour) = Couleurs();
        // Width and height are reduced by 1 so that the 1 px outline stays inside the client area.
        RectangleF cadre = new(0f, 0f, Width - 1f, Height - 1f);

        // Voile d'état : survol, appui ou focus clavier, teinté de la couleur du texte.
        double voile = !Enabled ? 0 : _appuye ? 0.12 : _survole || Focused ? 0.08 : 0;
        Color fondDessine = fond ?? fondParent;
        if (voile > 0) { fondDessine = Palette.VoileEtat(fondDessine, texte, voile); }
        // Transparent variants draw a fill only while the hover, press or focus overlay applies.
        if (fond is not null || voile > 0)
        {
            Dessin.RemplirArrondi(dessin, cadre, Rayon, fondDessine);
        }
        if (contour is { } trait)
        {
            // The keyboard focus replaces the variant's outline with a 2 px line in the principal
            // colour.
            Dessin.TracerArrondi(dessin, cadre, Rayon, Focused && Enabled ? Theme.Couleurs.Principale : trait,
                Focused && Enabled ? 2f : 1f);
        }

        DessinerContenu(dessin, texte, fondDessine);
    }

    /// <summary>L'icône et le texte, centrés ensemble dans le bouton.</summary>
    private void DessinerContenu(Graphics dessin, Color couleur, Color fond)
    {
        bool avecIcone = _icone != Icone.Aucune;
        if (Text.Length == 0)
        {
            if (!avecIcone) { return; }
            Icones.Dessiner(dessin, _icone,
                new RectangleF((Width - TailleIcone) / 2f, (Height - TailleIcone) / 2f, TailleIcone, TailleIcone),
                couleur, fond);
            return;
        }

        const TextFormatFlags format = TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter
            | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding;
        // The text is measured with the same flags used to draw it, so the centring matches what
        // is drawn.
        int largeurTexte = TextRenderer.MeasureText(dessin, Text, Font, Size.Empty, format).Width;
        int largeurContenu = largeurTexte + (avecIcone ? TailleIcone + EcartIconeTexte : 0);
        int disponible = Math.Max(0, Width - Padding.Horizontal);
        // Un contenu plus large que l'intérieur (bouton flèche étroit) se centre sur toute la largeur.
        int x = largeurContenu > disponible
            ? Math.Max(0, (Width - largeurContenu) / 2)
            : Padding.Left + (disponible - largeurContenu) / 2;

        if (avecIcone)
        {
            Icones.Dessiner(dessin, _icone,
                new RectangleF(x, (Height - TailleIcone) / 2f, TailleIcone, TailleIcone), couleur, fond);
            x += TailleIcone + EcartIconeTexte;
        }

        // The text area runs to the right edge, and EndEllipsis cuts text that does not fit.
        Rectangle zoneTexte = new(x, 0, Math.Max(0, Width - x), Height);
        TextRenderer.DrawText(dessin, Text, Font, zoneTexte, couleur, format);
    }
}

using System.ComponentModel;

namespace MesMissions.Ui.Controls;

/// <summary>
/// Saisie de texte libre, sur une ou plusieurs lignes, dans un cadre arrondi surmonté de son
/// libellé, dessinés à la main comme ceux de <see cref="ChampListe"/> et <see cref="ChampDate"/>.
/// Tant qu'il est vide, le champ montre en grisé son <see cref="Indication"/>.
/// </summary>
[DefaultProperty(nameof(Texte))]
[DefaultEvent(nameof(TexteModifie))]
public class ChampTexte : Control, IControleTheme
{
    /// <summary>
    /// Height of the label band above the frame. The frame and the text box are both placed below
    /// it.
    /// </summary>
    private const int HauteurLibelle = 16;

    /// <summary>Retrait du texte par rapport au bord gauche du cadre.</summary>
    private const int MargeGauche = 12;

    /// <summary>Retrait du texte, en haut et en bas du cadre, sur plusieurs lignes.</summary>
    private const int MargeVerticale = 8;

    /// <summary>Longueur maximale par défaut d'une zone de texte.</summary>
    private const int LongueurParDefaut = 32767;

    private readonly ZoneSaisie _saisie = new()
    {
        BorderStyle = BorderStyle.None,
        Font = Typographie.Corps,
    };

    private string _libelle = "";
    private string _erreur = "";
    private string _indication = "";
    private bool _focus;
    private int _longueurMax;

    /// <summary>Couleur de fond souhaitée ; <see langword="null"/> prend celle du thème au dessin.</summary>
    private Color? _couleurFond;

    /// <summary>Montre le message d'erreur au survol du champ.</summary>
    private ToolTip? _bulleErreur;

    public ChampTexte()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint
               | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw
               | ControlStyles.SupportsTransparentBackColor, true);
        BackColor = Color.Transparent;
        // Default height is 50 px: a 16 px label band plus a 34 px frame.
        Height = HauteurLibelle + 34;
        // Le champ passe le clavier à sa zone de saisie : lui-même n'est pas un arrêt de tabulation,
        // sans quoi Maj+Tab, depuis la zone, y reviendrait aussitôt.
        TabStop = false;
        Cursor = Cursors.IBeam;

        _saisie.Champ = this;
        // Focus is tracked on the inner box, not on this control, because only the box ever takes
        // the keyboard.
        _saisie.GotFocus += (_, _) => { _focus = true; Invalidate(); };
        _saisie.LostFocus += (_, _) => { _focus = false; Invalidate(); };
        _saisie.TextChanged += SurTexteChange;
        _saisie.KeyDown += SurToucheSaisie;
        Controls.Add(_saisie);

        AppliquerCouleurs();
        PositionnerSaisie();
    }

    /// <summary>Se produit à chaque changement du texte, qu'il soit tapé ou écrit par programme.</summary>
    public event EventHandler? TexteModifie;

    /// <summary>
    /// Se produit quand Entrée est tapée dans un champ d'une seule ligne. Tant que quelqu'un
    /// l'écoute, Entrée reste au champ et ne déclenche plus le bouton par défaut de la fenêtre.
    /// </summary>
    public event EventHandler? ValidationDemandee;

    /// <summary>Légende, au-dessus du cadre.</summary>
    [Category("Apparence")]
    [DefaultValue("")]
    public string Libelle
    {
        get => _libelle;
        set { _libelle = value ?? ""; Invalidate(); }
    }

    /// <summary>Le texte saisi.</summary>
    [Category("Apparence")]
    [DefaultValue("")]
    public string Texte
    {
        get => _saisie.Text;
        set => _saisie.Text = value ?? "";
    }

    /// <summary>Texte grisé montré dans le champ tant qu'il est vide (ce que vaut un champ laissé vide).</summary>
    [Category("Apparence")]
    [DefaultValue("")]
    public string Indication
    {
        get => _indication;
        // Only the inner box is invalidated, because it draws the hint itself.
        set { _indication = value ?? ""; _saisie.Invalidate(); }
    }

    /// <summary>
    /// Message de validation, vide lorsque la saisie est acceptée. Non vide, il colore le cadre et la
    /// légende de la couleur d'erreur, et s'affiche au survol du champ.
    /// </summary>
    [Category("Apparence")]
    [DefaultValue("")]
    public string Erreur
    {
        get => _erreur;
        set
        {
            _erreur = value ?? "";
            // The tooltip is created only for the first non-empty message. Once it exists,
            // clearing the error sets its text to empty so the old message no longer shows.
            if (_erreur.Length > 0 || _bulleErreur is not null)
            {
                _bulleErreur ??= new ToolTip();
                _bulleErreur.SetToolTip(this, _erreur);
                // The inner box covers most of the control, so the message is set on both, or
                // hovering over the text would show nothing.
                _bulleErreur.SetToolTip(_saisie, _erreur);
            }
            Invalidate();
        }
    }

    /// <summary>Aligne le texte à droite, pour les montants et les nombres.</summary>
    [Category("Apparence")]
    [DefaultValue(false)]
    public bool AligneADroite
    {
        get => _saisie.TextAlign == HorizontalAlignment.Right;
        set { _saisie.TextAlign = value ? HorizontalAlignment.Right : HorizontalAlignment.Left; _saisie.Invalidate(); }
    }

    /// <summary>Le texte se lit, se sélectionne et se copie, mais ne se modifie pas.</summary>
    [Category("Comportement")]
    [DefaultValue(false)]
    public bool LectureSeule
    {
        get => _saisie.ReadOnly;
        set
        {
            _saisie.ReadOnly = value;
            AppliquerCouleurs();
            Invalidate();
        }
    }

    /// <summary>Saisie sur plusieurs lignes : Entrée va à la ligne, une barre de défilement verticale paraît.</summary>
    [Category("Comportement")]
    [DefaultValue(false)]
    public bool MultiLignes
    {
        get => _saisie.Multiline;
        set
        {
            _saisie.Multiline = value;
            _saisie.AcceptsReturn = value;
            // Setting this when single-line has no effect, because a single-line box never wraps.
            _saisie.WordWrap = true;
            _saisie.ScrollBars = value ? ScrollBars.Vertical : ScrollBars.None;
            PositionnerSaisie();
            Invalidate();
        }
    }

    /// <summary>Masque les caractères tapés.</summary>
    [Category("Comportement")]
    [DefaultValue(false)]
    public bool MotDePasse
    {
        get => _saisie.PasswordChar != '\0';
        // '\0' turns masking off.
        set => _saisie.PasswordChar = value ? '●' : '\0';
    }

    /// <summary>Nombre maximal de caractères que l'on peut taper ; 0 laisse la limite par défaut.</summary>
    [Category("Comportement")]
    [DefaultValue(0)]
    public int LongueurMax
    {
        get => _longueurMax;
        set
        {
            // Negative values are treated as 0.
            _longueurMax = Math.Max(0, value);
            // 0 maps back to 32767, the text box's own default limit, so an earlier limit is
            // lifted.
            _saisie.MaxLength = _longueurMax > 0 ? _longueurMax : LongueurParDefaut;
        }
    }

    /// <summary>Couleur de fond explicite du champ, <c>null</c> par défaut : le champ prend
    /// alors celle du thème.</summary>
    [Browsable(false)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Color? CouleurFond
    {
        get => _couleurFond;
        set
        {
            // An unchanged value returns early, so no repaint is triggered.
            if (_couleurFond == value) { return; }
            _couleurFond = value;
            AppliquerCouleurs();
            Invalidate();
        }
    }

    /// <summary>Le texte sur lequel agir : la sélection s'il y en a une, sinon tout le texte.</summary>
    [Browsable(false)]
    public string TexteRetenu => _saisie.SelectionLength > 0 ? _saisie.SelectedText : _saisie.Text;

    /// <summary>Rattache un menu contextuel à la zone de saisie (clic droit dans le champ).</summary>
    public void AttacherMenuContextuel(ContextMenuStrip menu)
    {
        _saisie.ContextMenuStrip = menu;
        _saisie.ContextMenu = null; // Mono : le menu natif de la zone de texte l'emporterait sur le nôtre.
        ContextMenuStrip = menu;
    }

    /// <summary>
    /// Insère le texte là où se trouve le curseur, à la place de la sélection éventuelle, puis rend
    /// la main au champ, le curseur derrière le texte inséré.
    /// </summary>
    public void InsererAuCurseur(string texte)
    {
        if (string.IsNullOrEmpty(texte)) { return; }
        // This replaces the current selection, or inserts at the caret when nothing is selected.
        _saisie.SelectedText = texte;
        _saisie.Focus();
    }

    /// <summary>Donne le clavier à la zone de saisie.</summary>
    public new bool Focus() => _saisie.Focus();

    /// <summary>Le champ dessine lui-même sa zone de saisie : le thème n'y descend pas.</summary>
    public bool ThemerLesEnfants => false;

    public void RafraichirTheme()
    {
        AppliquerCouleurs();
        Invalidate();
    }

    /// <summary>Fond du cadre : la couleur explicite, sinon une surface plus basse en lecture seule.</summary>
    private Color Fond => _couleurFond ?? (_saisie.ReadOnly ? Theme.Couleurs.SurfaceBasse : Theme.Couleurs.Surface);

    private void AppliquerCouleurs()
    {
        _saisie.BackColor = Fond;
        _saisie.ForeColor = Theme.Couleurs.SurSurface;
        // The font is reapplied here so a theme refresh also picks up typography changes.
        _saisie.Font = Typographie.Corps;
    }

    /// <summary>Vrai quand Entrée doit rester au champ pour lever <see cref="ValidationDemandee"/>.</summary>
    private bool RetientEntree => !_saisie.Multiline && ValidationDemandee is not null;

    private void SurTexteChange(object? sender, EventArgs e)
    {
        // L'indication paraît ou s'efface avec le premier caractère.
        if (_indication.Length > 0) { _saisie.Invalidate(); }
        TexteModifie?.Invoke(this, EventArgs.Empty);
    }

    private void SurToucheSaisie(object? sender, KeyEventArgs e)
    {
        // Ctrl+Enter and Alt+Enter pass through. In multiline mode Enter is left to the box to
        // insert a line break.
        if (e.KeyCode != Keys.Enter || e.Control || e.Alt || _saisie.Multiline) { return; }
        if (ValidationDemandee is null) { return; }
        // Pas de bip : la touche a servi.
        e.Handled = e.SuppressKeyPress = true;
        ValidationDemandee.Invoke(this, EventArgs.Empty);
    }

    protected override void OnSizeChanged(EventArgs e)
    {
        base.OnSizeChanged(e);
        PositionnerSaisie();
    }

    /// <summary>
    /// Sur une ligne, la saisie est centrée verticalement dans le cadre ; sur plusieurs, elle en
    /// occupe toute la hauteur, marges déduites.
    /// </summary>
    private void PositionnerSaisie()
    {
        // This is the frame height below the label band. With the default height of 50, it is 34.
        int hauteurZone = Height - HauteurLibelle;
        if (_saisie.Multiline)
        {
            // The right margin is only 4 px here, against 12 on a single line.
            _saisie.SetBounds(MargeGauche, HauteurLibelle + MargeVerticale,
                Math.Max(0, Width - MargeGauche - 4),
                Math.Max(0, hauteurZone - 2 * MargeVerticale));
            return;
        }

        int hauteurTexte = _saisie.PreferredHeight;
        // Vertical centring example: a 34 px frame and a 20 px preferred height give top = 16 + 7
        // = 23.
        _saisie.SetBounds(MargeGauche, HauteurLibelle + (hauteurZone - hauteurTexte) / 2,
            Math.Max(0, Width - 2 * MargeGauche), Math.Max(0, hauteurTexte));
    }

    /// <summary>Un clic sur le cadre ou le libellé place le curseur dans la saisie.</summary>
    protected override void OnMouseDown(MouseEventArgs e)
    {
        // Focus moves before base handling, so MouseDown subscribers already see the caret in the
        // box.
        _saisie.Focus();
        base.OnMouseDown(e);
    }

    /// <summary>Le focus reçu par le champ lui-même (clic, <see cref="Control.Select()"/>) passe à la saisie.</summary>
    protected override void OnGotFocus(EventArgs e)
    {
        base.OnGotFocus(e);
        _saisie.Focus();
    }

    protected override void OnEnabledChanged(EventArgs e)
    {
        base.OnEnabledChanged(e);
        Invalidate();
    }

    protected override void Dispose(bool disposing)
    {
        // The tooltip belongs to no components container, so it is disposed here.
        if (disposing) { _bulleErreur?.Dispose(); }
        base.Dispose(disposing);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics dessin = e.Graphics;
        Dessin.PreparerRendu(dessin);
        // The control is transparent, so it clears to the parent's background before drawing the
        // frame.
        dessin.Clear(Dessin.FondDuParent(this));

        bool enErreur = _erreur.Length > 0;
        // L'erreur prend le pas sur la saisie en cours : l'état le plus utile à l'œil domine.
        Color contour = !Enabled ? Theme.Couleurs.ContourLeger
            : enErreur ? Theme.Couleurs.Erreur
            : _focus ? Theme.Couleurs.Principale : Theme.Couleurs.Contour;
        // The width and height take 1 px off so the 1 px outline stays inside the client area.
        RectangleF cadre = new(0f, HauteurLibelle, Width - 1f, Height - HauteurLibelle - 1f);
        Dessin.RemplirArrondi(dessin, cadre, 8f, Fond);
        // A focused field gets a 2 px outline.
        Dessin.TracerArrondi(dessin, cadre, 8f, contour, _focus ? 2f : 1f);

        if (_libelle.Length > 0)
        {
            Color couleurLibelle = enErreur ? Theme.Couleurs.Erreur
                : _focus ? Theme.Couleurs.Principale : Theme.Couleurs.SurSurfaceAttenue;
            TextRenderer.DrawText(dessin, _libelle, Typographie.CorpsPetit,
                new Rectangle(4, 0, Width - 8, HauteurLibelle), couleurLibelle,
                TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
        }

        // The Paint event reaches subscribers after the frame and label are drawn.
        base.OnPaint(e);
    }

    /// <summary>
    /// La zone de saisie : une <see cref="TextBox"/> qui dessine l'indication du champ tant qu'elle
    /// est vide (Mono n'a pas de texte d'attente), et qui garde Entrée quand le champ l'écoute.
    /// </summary>
    private sealed class ZoneSaisie : TextBox
    {
        private const int WmPaint = 0x000F;

        /// <summary>Le champ qui porte la zone : son indication et ses abonnés à Entrée.</summary>
        public ChampTexte? Champ { get; set; }

        protected override bool IsInputKey(Keys touche)
        {
            // Reporting Enter as an input key keeps it from reaching the form's default button.
            // This happens only while RetientEntree is true.
            if (touche == Keys.Enter && Champ is { RetientEntree: true }) { return true; }
            return base.IsInputKey(touche);
        }

        /// <summary>La zone se peint elle-même, puis l'indication vient par-dessus si elle est vide.</summary>
        protected override void WndProc(ref Message message)
        {
            base.WndProc(ref message);
            // The hint is drawn after the box paints itself. Drawing it earlier would be covered
            // by the box's own paint.
            if (message.Msg == WmPaint && TextLength == 0 && Champ is { _indication.Length: > 0 } champ)
            {
                DessinerIndication(champ._indication);
            }
        }

        private void DessinerIndication(string indication)
        {
            TextFormatFlags alignement = TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis
                | (TextAlign == HorizontalAlignment.Right ? TextFormatFlags.Right : TextFormatFlags.Left)
                | (Multiline ? TextFormatFlags.Top | TextFormatFlags.WordBreak
                             : TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
            Rectangle zone = ClientRectangle;
            // Inset by 2 px on each side horizontally.
            zone.Inflate(-2, 0);
            Color couleur = Palette.Melanger(BackColor, Theme.Couleurs.SurSurfaceAttenue, 0.8);
            using Graphics dessin = CreateGraphics();
            // The box's background colour is passed as the text background so the hint blends with
            // the box fill.
            TextRenderer.DrawText(dessin, indication, Font, zone, couleur, BackColor, alignement);
        }
    }
}

using System.ComponentModel;
using System.Drawing.Drawing2D;

namespace MesMissions.Ui.Controls;

/// <summary>
/// Champ rectangulaire arrondi pour choisir parmi une liste fixe d'éléments ayant chacun
/// un code (stable, mémorisé) et un libellé (affiché).
///
/// Contrairement à un <see cref="System.Windows.Forms.ComboBox"/> natif, le champ et les
/// éléments du menu déroulant sont dessinés à la main à partir de la <see cref="Theme"/>.
///
/// <see cref="OuvertureRemplacee"/> permet de substituer au menu déroulant standard une
/// ouverture propre à l'appelant.
/// </summary>
[DefaultProperty(nameof(Code)), DefaultEvent(nameof(SelectionModifiee))]
public class ChampListe : System.Windows.Forms.Control, IControleTheme
{
    private const int HauteurLibelle = 16;
    private const int ElementsVisiblesMax = 10;

    /// <summary>
    /// This width is also the row height of the drop-down list, so changing it changes both.
    /// </summary>
    private const int LargeurChevron = 28;
    private const int LargeurReglages = 30;

    private bool _survole;
    private bool _survoleReglages;
    private bool _survoleAction;
    private ToolTip? _infoBulle;
    private Color? _couleurFond;
    /// <summary>
    /// Rule: _liste.Items[i] is the label of _elements[i]. List indices are used directly as
    /// element indices.
    /// </summary>
    private readonly List<ElementCombo> _elements = new();
    private readonly ListBox _liste = new();
    private readonly ToolStripDropDown _deroulante = new();
    private string _libelle = "";
    private int _index = -1;

    [Category("Comportement"), DefaultValue("")]
    public string InfoBulleAction { get; set; } = "";

    /// <summary>Si non vide, le champ passe en état d'erreur : contour et libellé en couleur
    /// d'erreur. Effacer la valeur pour revenir à l'état normal.</summary>
    [Category("Apparence"), DefaultValue("")]
    public string Erreur { get; set; } = "";

    public ChampListe()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint
               | ControlStyles.OptimizedDoubleBuffer | ControlStyles.SupportsTransparentBackColor
               | ControlStyles.ResizeRedraw, true);
        BackColor = Color.Transparent;
        Height = 50;
        // The hand cursor covers the whole field, because a click outside the buttons opens the
        // list.
        Cursor = Cursors.Hand; TabStop = true; ConstruireDeroulante();
    }

    /// <summary>Levé à chaque changement de sélection (clic dans la liste ou saisie).</summary>
    public event EventHandler? SelectionModifiee;

    /// <summary>Levé quand l'utilisateur clique sur le bouton de configuration, uniquement si
    /// <see cref="Parametrable"/> est vrai.</summary>
    public event EventHandler? ConfigurationDemandee;

    /// <summary>Ajoute un bouton engrenage en fin de barre, distinct du chevron de sélection,
    /// pour ouvrir une configuration propre à ce champ.</summary>
    [Category("Comportement"), DefaultValue(false)]
    public bool Parametrable { get; set; }

    /// <summary>Levé quand l'utilisateur clique sur l'icône d'action secondaire, si
    /// <see cref="IconeAction"/> n'est pas <see cref="Icone.Aucune"/>.</summary>
    public event EventHandler? ActionDemandee;

    [Category("Comportement"), DefaultValue(Icone.Aucune)]
    public Icone IconeAction { get; set; }

    /// <summary>Si défini, remplace entièrement l'ouverture de la liste déroulante
    /// standard (cliquer sur le contrôle ailleurs que sur l'engrenage ou l'action).</summary>
    [System.ComponentModel.Browsable(false),
     System.ComponentModel.DesignerSerializationVisibility(
         System.ComponentModel.DesignerSerializationVisibility.Hidden)]
    public Action? OuvertureRemplacee { get; set; }

    [Category("Apparence"), DefaultValue("")]
    public string Libelle
    {
        get => _libelle;
        set { _libelle = value ?? ""; Invalidate(); }
    }

    /// <summary>Couleur de fond explicite du champ, <c>null</c> par défaut : le champ prend
    /// alors <c>Theme.Couleurs.Surface</c>.</summary>
    [System.ComponentModel.Browsable(false),
     System.ComponentModel.DesignerSerializationVisibility(
         System.ComponentModel.DesignerSerializationVisibility.Hidden)]
    public Color? CouleurFond
    {
        get => _couleurFond;
        set
        {
            if (_couleurFond == value) { return; }
            _couleurFond = value;
            Invalidate();
        }
    }

    [System.ComponentModel.Browsable(false),
     System.ComponentModel.DesignerSerializationVisibility(
         System.ComponentModel.DesignerSerializationVisibility.Hidden)]
    public IReadOnlyList<ElementCombo> Elements => _elements;

    public void Definir(IEnumerable<ElementCombo> elements)
    {
        _elements.Clear();
        // The sequence is read once here, so later changes to the caller's source do not show.
        _elements.AddRange(elements);
        _liste.BeginUpdate();
        _liste.Items.Clear();
        foreach (var element in _elements)
        {
            _liste.Items.Add(element.Libelle);
        }
        _liste.EndUpdate();
        // The selection resets to the first element, or to -1 when empty, without raising
        // SelectionModifiee.
        _index = _elements.Count > 0 ? 0 : -1;
        Invalidate();
    }

    /// <summary>Code de l'élément sélectionné, <c>""</c> s'il n'y en a pas. Repli sur le premier
    /// élément si le code fourni est vide ; un code inconnu est ajouté tel quel.</summary>
    [System.ComponentModel.Browsable(false),
     System.ComponentModel.DesignerSerializationVisibility(
         System.ComponentModel.DesignerSerializationVisibility.Hidden)]
    public string Code
    {
        get => _index >= 0 && _index < _elements.Count ? _elements[_index].Code : "";
        set => Selectionner(value, avecEvenement: true);
    }

    [System.ComponentModel.Browsable(false)]
    public string LibelleSelectionne =>
        _index >= 0 && _index < _elements.Count ? _elements[_index].Libelle : "";

    [System.ComponentModel.Browsable(false),
     System.ComponentModel.DesignerSerializationVisibility(
         System.ComponentModel.DesignerSerializationVisibility.Hidden)]
    public int Index
    {
        get => _index;
        set => DefinirIndex(value, avecEvenement: true);
    }

    /// <summary>Sélectionne sans lever <see cref="SelectionModifiee"/> — pour initialiser
    /// l'interface à partir du modèle sans le réécrire.</summary>
    public void SelectionnerSansEvenement(string code) => Selectionner(code, avecEvenement: false);

    private void Selectionner(string code, bool avecEvenement)
    {
        if (string.IsNullOrEmpty(code)) { DefinirIndex(_elements.Count > 0 ? 0 : -1, avecEvenement); return; }
        int index = _elements.FindIndex(e => e.Code == code);
        if (index < 0)
        {
            // Valeur inconnue conservée telle quelle, pas effacée en silence.
            _elements.Add(new ElementCombo(code, $"{code} (valeur inconnue)"));
            _liste.Items.Add(_elements[^1].Libelle);
            index = _elements.Count - 1;
        }
        DefinirIndex(index, avecEvenement);
    }

    private void DefinirIndex(int index, bool avecEvenement)
    {
        // Out-of-range indices are clamped, not refused, and -1 only happens with an empty list.
        // The event fires only when the index actually changes, so Up on the first element raises
        // nothing.
        int valide = _elements.Count == 0 ? -1 : Math.Clamp(index, 0, _elements.Count - 1);
        if (valide == _index) { return; }
        _index = valide;
        Invalidate();
        if (avecEvenement) { SelectionModifiee?.Invoke(this, EventArgs.Empty); }
    }

    #region Thème
    public bool ThemerLesEnfants => false;

    public void RafraichirTheme()
    {
        _liste.BackColor = Theme.Couleurs.SurfaceMoyenne;
        _liste.ForeColor = Theme.Couleurs.SurSurface;
        _liste.Font = Typographie.Corps;
        Invalidate();
    }
    #endregion

    #region Menu déroulant

    private void ConstruireDeroulante()
    {
        _liste.BorderStyle = BorderStyle.None;
        _liste.IntegralHeight = false;
        _liste.Font = Typographie.Corps;
        _liste.DrawMode = DrawMode.OwnerDrawFixed;
        _liste.ItemHeight = LargeurChevron;
        _liste.DrawItem += DessinerElement;
        _liste.Click += (_, _) => ValiderSelectionDeLaListe();
        _liste.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter) { ValiderSelectionDeLaListe(); e.Handled = true; }
            else if (e.KeyCode == Keys.Escape) { _deroulante.Close(); e.Handled = true; }
        };

        _deroulante.AutoClose = true;
        _deroulante.DropShadowEnabled = true;
        _deroulante.Padding = Padding.Empty;
        _deroulante.Items.Add(new System.Windows.Forms.ToolStripControlHost(_liste)
        {
            Margin = Padding.Empty,
            Padding = Padding.Empty,
            AutoSize = false,
            // Mono centre la liste dans son hôte avant de le dimensionner : son haut serait coupé.
            ControlAlign = ContentAlignment.TopLeft
        });
        // The active outline depends on _deroulante.Visible, so closing must repaint.
        _deroulante.Closed += (_, _) => Invalidate();
    }

    private void DessinerElement(object? sender, System.Windows.Forms.DrawItemEventArgs e)
    {
        if (e.Index < 0) { return; }
        bool selectionne = (e.State & System.Windows.Forms.DrawItemState.Selected) == System.Windows.Forms.DrawItemState.Selected;
        Color fond = selectionne ? Theme.Couleurs.ConteneurPrincipal : Theme.Couleurs.SurfaceMoyenne;
        Color texte = selectionne ? Theme.Couleurs.SurConteneurPrincipal : Theme.Couleurs.SurSurface;
        using (var brosse = new SolidBrush(fond))
        {
            e.Graphics.FillRectangle(brosse, e.Bounds);
        }
        // Décalé de 10 pour rapprocher le texte de celui du champ, dont la marge gauche est de 12.
        var rect = e.Bounds; rect.X += 10;
        TextRenderer.DrawText(e.Graphics, _liste.Items[e.Index].ToString()!, _liste.Font, rect,
            texte, TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
    }

    private void Ouvrir()
    {
        // A replacement runs even with no elements or with the list open, and also for keyboard
        // opening (Enter, Space, F4, Alt+Down).
        if (OuvertureRemplacee is { } remplacement) { remplacement(); return; }
        if (_elements.Count == 0 || _deroulante.Visible) { return; }
        RafraichirTheme(); // couleurs de police/fond fraîches, le thème ayant pu changer
        // Up to ten rows, then scrolling. 3 elements give 3 × 28 + 2 = 86 px, and 25 give 282.
        int hauteur = Math.Min(_elements.Count, ElementsVisiblesMax) * _liste.ItemHeight + 2;
        _liste.Size = new Size(Width, hauteur);
        _deroulante.Items[0].Size = _liste.Size;
        _liste.SelectedIndex = _index;
        _deroulante.Show(this, new Point(0, Height));
        // The list takes the keyboard. The field still draws as active through
        // _deroulante.Visible.
        _liste.Focus();
    }

    private void ValiderSelectionDeLaListe()
    {
        if (_liste.SelectedIndex >= 0) { DefinirIndex(_liste.SelectedIndex, avecEvenement: true); }
        _deroulante.Close();
        // Focus comes back to the field from the list.
        Focus();
    }
    #endregion

    #region Interactions

    protected override void OnMouseEnter(EventArgs e)
    {
        _survole = true; Invalidate();
        base.OnMouseEnter(e);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        _survole = false; _survoleReglages = false; _survoleAction = false; Invalidate();
        base.OnMouseLeave(e);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        // Hover flags repaint only when they flip, not on every move inside a zone.
        bool survoleReglages = Parametrable && ZoneReglages().Contains(e.Location);
        if (survoleReglages != _survoleReglages) { _survoleReglages = survoleReglages; Invalidate(); }
        bool survoleAction = IconeAction != Icone.Aucune && ZoneAction().Contains(e.Location);
        if (survoleAction != _survoleAction) {
            _survoleAction = survoleAction; Invalidate();
            if (survoleAction && InfoBulleAction.Length > 0) {
                // The tooltip is created on the first hover of an action that has text, and it is
                // attached to the whole control.
                _infoBulle ??= new ToolTip();
                _infoBulle.SetToolTip(this, InfoBulleAction);
            }
        }
        base.OnMouseMove(e);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        // The action and settings zones sit side by side, and a click in either never opens the
        // list.
        if (IconeAction != Icone.Aucune && ZoneAction().Contains(e.Location))
        {
            ActionDemandee?.Invoke(this, EventArgs.Empty); base.OnMouseDown(e); return;
        }
        if (Parametrable && ZoneReglages().Contains(e.Location))
        {
            ConfigurationDemandee?.Invoke(this, EventArgs.Empty); base.OnMouseDown(e); return;
        }
        Focus();
        Ouvrir();
        base.OnMouseDown(e);
    }

    /// <summary>Zone cliquable du bouton de configuration, à gauche du chevron de
    /// sélection.</summary>
    private Rectangle ZoneReglages() => Parametrable
            ? new Rectangle(Width - LargeurChevron - LargeurReglages, HauteurLibelle,
                LargeurReglages, Height - HauteurLibelle)
            : Rectangle.Empty;

    /// <summary>
    /// The action sits left of the settings button when there is one. At Width 200 with both, the
    /// chevron takes 172–200, settings 142–172 and the action 112–142. Without settings, the action
    /// moves to 142–172.
    /// </summary>
    private Rectangle ZoneAction() => IconeAction == Icone.Aucune
            ? Rectangle.Empty
            : new Rectangle(Width - LargeurChevron - (Parametrable ? LargeurReglages : 0) - LargeurReglages,
                HauteurLibelle, LargeurReglages, Height - HauteurLibelle);

    /// <summary>Le champ prenant le focus (par exemple au parcours clavier) repeint
    /// immédiatement sa bordure, plus épaisse, sans attendre un survol.</summary>
    protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }

    /// <inheritdoc />
    protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }

    /// <inheritdoc />
    protected override bool IsInputKey(Keys touche) =>
        touche is Keys.Up or Keys.Down or Keys.Enter or Keys.Space ||
        base.IsInputKey(touche);

    /// <inheritdoc />
    protected override void OnKeyDown(KeyEventArgs e)
    {
        switch (e.KeyCode)
        {
            // Up and Down stop at the ends and do not wrap, unlike the letter search.
            case Keys.Up: DefinirIndex(_index - 1, avecEvenement: true); e.Handled = true; break;
            case Keys.Down:
                if (e.Alt) { Ouvrir(); }
                else { DefinirIndex(_index + 1, avecEvenement: true); }
                e.Handled = true;
                break;
            case Keys.Enter or Keys.Space or Keys.F4:
                Ouvrir(); e.Handled = true;
                break;
            case Keys.Home: DefinirIndex(0, avecEvenement: true); e.Handled = true; break;
            // With no elements this asks for -1, which DefinirIndex keeps at -1.
            case Keys.End: DefinirIndex(_elements.Count - 1, avecEvenement: true); e.Handled = true; break;
        }
        base.OnKeyDown(e);
    }

    /// <inheritdoc />
    protected override void OnKeyPress(KeyPressEventArgs e)
    {
        // Recherche par première lettre : chaque frappe passe à l'élément suivant dont le
        // libellé commence par cette lettre.
        if (!char.IsControl(e.KeyChar))
        {
            int depart = _index + 1;
            // The search starts after the current element and wraps with %. With "Août", "Avril",
            // "Mai" and "Août" selected, "a" gives "Avril", then "Août" again. If only the current
            // element matches, it is reached last and nothing is raised. With no elements the body
            // never runs, so % never divides by zero.
            for (int i = 0; i < _elements.Count; i++)
            {
                int candidat = (depart + i) % _elements.Count;
                if (!_elements[candidat].Libelle.StartsWith(e.KeyChar.ToString(),
                        StringComparison.CurrentCultureIgnoreCase)) { continue; }
                DefinirIndex(candidat, avecEvenement: true); break;
            }
            e.Handled = true;
        }
        base.OnKeyPress(e);
    }
    #endregion

    protected override void Dispose(bool disposing)
    {
        // The list and drop-down are not in Controls, so base disposal does not reach them.
        if (disposing) { _deroulante.Dispose(); _liste.Dispose(); }
        base.Dispose(disposing);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Dessin.PreparerRendu(e.Graphics);
        e.Graphics.Clear(Dessin.FondDuParent(this));
        bool enErreur = Erreur.Length > 0;
        // The field counts as active while the list is open, even though focus then sits in the
        // list.
        bool actif = Focused || _deroulante.Visible;
        // Souligne le champ ayant le focus ou ouvert (contour plus épais).
        Color contour = enErreur ? Theme.Couleurs.Erreur : actif ? Theme.Couleurs.Principale : Theme.Couleurs.Contour;
        // Angles arrondis (rayon 8).
        var rect = new RectangleF(0, HauteurLibelle, Width - 1, Height - HauteurLibelle - 1);

        Color fond = CouleurFond ?? Theme.Couleurs.Surface;
        // An 8 % hover veil, applied only when the control is enabled.
        Color fondDessine = _survole && Enabled
            ? Palette.VoileEtat(fond, Theme.Couleurs.SurSurface, 0.08)
            : fond;
        Dessin.RemplirArrondi(e.Graphics, rect, 8f, fondDessine);
        Dessin.TracerArrondi(e.Graphics, rect, 8f, contour,
            actif ? 2f : 1f);

        // Libellé au-dessus du champ, teinté selon l'état (erreur, actif).
        if (_libelle.Length > 0)
        {
            Color couleurLibelle = enErreur ? Theme.Couleurs.Erreur
                : actif ? Theme.Couleurs.Principale : Theme.Couleurs.SurSurfaceAttenue;
            TextRenderer.DrawText(e.Graphics, _libelle, Typographie.CorpsPetit, new Rectangle(4, 0, Width - 8, HauteurLibelle),
                couleurLibelle, TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
        }
        // Bouton de configuration et bouton d'action secondaire, chacun à sa propre icône.
        int largeurReglages = Parametrable ? LargeurReglages : 0;
        int largeurAction = IconeAction != Icone.Aucune ? LargeurReglages : 0;
        var couleurTexte = Enabled
            ? Theme.Couleurs.SurSurface
            : Palette.Melanger(Theme.Couleurs.Fond, Theme.Couleurs.SurSurface, 0.38);

        // The text width leaves room for every button. At Width 200 with settings and action, 200
        // − 12 − 28 − 30 − 30 = 100 px.
        var zoneTexte = new Rectangle(12, HauteurLibelle, Math.Max(0, Width - 12 - LargeurChevron - largeurReglages - largeurAction), Height - HauteurLibelle);
        // EndEllipsis : un libellé trop large pour le champ est tronqué avec « … » plutôt
        // que de déborder sur le chevron.
        TextRenderer.DrawText(e.Graphics, LibelleSelectionne, Typographie.Corps, zoneTexte,
            couleurTexte, TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);

        if (IconeAction != Icone.Aucune)
        {
            var couleurAction = _survoleAction ? Theme.Couleurs.Principale : Theme.Couleurs.SurSurfaceAttenue;
            var zoneAction = ZoneAction();
            // A 30 × 34 zone shrinks by 6 on each side horizontally and by (34 − 20) / 2 = 7
            // vertically, giving an 18 × 20 icon.
            Icones.Dessiner(e.Graphics, IconeAction,
                RectangleF.Inflate(zoneAction, -6f, -(zoneAction.Height - 20) / 2f), couleurAction,
                Theme.Couleurs.Surface);
        }

        // Bouton de configuration (engrenage), distinct du chevron de sélection à sa droite.
        if (Parametrable)
        {
            var couleurReglages = _survoleReglages ? Theme.Couleurs.Principale : Theme.Couleurs.SurSurfaceAttenue;
            var zoneReglages = ZoneReglages();
            Icones.Dessiner(e.Graphics, Icone.Reglages,
                RectangleF.Inflate(zoneReglages, -6f, -(zoneReglages.Height - 20) / 2f), couleurReglages,
                Theme.Couleurs.Surface);
        }

        // The chevron gets 22 px, 6 px short of its 28 px zone.
        DessinerChevron(e.Graphics, new RectangleF(Width - LargeurChevron, HauteurLibelle, LargeurChevron - 6, Height - HauteurLibelle),
            couleurTexte);
    }

    private static void DessinerChevron(Graphics graphiques, RectangleF zone, Color couleur)
    {
        var centre = new PointF(zone.X + zone.Width / 2f, zone.Y + zone.Height / 2f);
        using var stylo = new Pen(couleur, 1.8f)
        {
            StartCap = LineCap.Round,
            EndCap = LineCap.Round,
            LineJoin = LineJoin.Round
        };
        // A V 10 px wide and 5.25 px tall, centred in the zone.
        graphiques.DrawLines(stylo,
        [
            new PointF(centre.X - 5, centre.Y - 1.75f),
            new PointF(centre.X, centre.Y + 3.5f),
            new PointF(centre.X + 5, centre.Y - 1.75f)
        ]);
    }
}

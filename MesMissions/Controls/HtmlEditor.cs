using System.ComponentModel;
using System.Data.Common;
using System.Net;
using System.Text.RegularExpressions;
using MesMissions.Core;
using MesMissions.Data;
using MesMissions.Forms;
using MesMissions.Models;
using MesMissions.Ui;
using MesMissions.Ui.Controls;

namespace MesMissions.Controls;

/// <summary>
/// Éditeur de document HTML sous sa forme la plus simple, sans moteur de navigateur : le code
/// HTML du document se modifie dans une zone de texte de plusieurs lignes, sous un ruban
/// (<see cref="RubanHtml"/>) dont les boutons entourent la sélection des balises voulues
/// (gras, italique, listes, lien… et, sur le ruban complet, titres et styles personnels).
/// Les membres asynchrones répondent aussitôt : il n'y a pas de page à attendre.
/// </summary>
[DefaultProperty(nameof(Html))]
[DefaultEvent(nameof(ContenuModifie))]
public class HtmlEditor : Control, IControleTheme
{
    /// <summary>Marge entre le bord de l'éditeur et le texte.</summary>
    private static readonly Padding MargeTexte = new(8, 6, 8, 6);

    /// <summary>Balises de bloc après lesquelles le document passe à la ligne, pour se lire dans la zone de texte.</summary>
    private static readonly Regex FinDeBloc = new(
        @"(</(?:p|div|h[1-6]|li|ul|ol|blockquote|pre|table|tr)\s*>|<br\s*/?>|<hr\s*/?>)(?!\r?\n)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>Styles de paragraphe du navigateur, proposés en tête de la liste des styles du ruban complet.</summary>
    private static readonly (string Libelle, string Balise)[] StylesNavigateur =
    [
        ("Paragraphe", "p"),
        ("Titre 1", "h1"),
        ("Titre 2", "h2"),
        ("Titre 3", "h3"),
        ("Citation", "blockquote"),
        ("Code", "pre"),
    ];

    private readonly ToolStrip _ruban = new();
    private readonly Panel _zone = new();
    private readonly TextBox _saisie = new();
    private readonly ContextMenuStrip _menu = new();
    private readonly List<(string Libelle, Action<string> Action)> _actions = [];

    /// <summary>Styles personnels lus à la dernière ouverture de la liste, par valeur de ruban (« perso:id »).</summary>
    private readonly Dictionary<string, StyleHtml> _stylesPerso = [];

    private RubanHtml _typeRuban = RubanHtml.Simple;
    private int _hauteurRuban;

    public HtmlEditor()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
        // Le clavier va à la zone de texte : l'éditeur lui-même n'est pas un arrêt de tabulation.
        TabStop = false;
        Size = new Size(300, 150);

        _saisie.Multiline = true;
        _saisie.AcceptsReturn = true;
        _saisie.WordWrap = true;
        _saisie.ScrollBars = ScrollBars.Vertical;
        _saisie.BorderStyle = BorderStyle.None;
        _saisie.HideSelection = false;
        _saisie.Dock = DockStyle.Fill;
        _saisie.ContextMenuStrip = _menu;
        _saisie.ContextMenu = null; // Mono : le menu natif de la zone de texte l'emporterait sur le nôtre.
        // Every change raises ContenuModifie, including those made through Html, Ajouter and the
        // ribbon buttons.
        _saisie.TextChanged += (_, _) => ContenuModifie?.Invoke(this, EventArgs.Empty);
        _saisie.KeyDown += SurTouche;

        _zone.Dock = DockStyle.Fill;
        _zone.Padding = MargeTexte;
        _zone.Controls.Add(_saisie);

        _ruban.Dock = DockStyle.Top;
        _ruban.GripStyle = ToolStripGripStyle.Hidden;
        // Trop étroit, le ruban passe sur plusieurs rangées plutôt que de cacher ses boutons.
        _ruban.LayoutStyle = ToolStripLayoutStyle.Flow;
        // With no overflow menu, buttons that do not fit wrap to a new row. That changes the
        // height and raises SizeChanged.
        _ruban.CanOverflow = false;
        _ruban.TabStop = false;
        _ruban.SizeChanged += (_, _) => SuivreHauteurRuban();

        // The menu is rebuilt on every opening so that its enabled states follow the current
        // selection and undo state. The menu is empty before that, so the opening can arrive
        // already cancelled; clearing Cancel lets the items just built show.
        _menu.Opening += (_, e) => { ConstruireMenu(); e.Cancel = false; };

        // Docking follows this order. The ribbon, added last, is laid out first and takes the top,
        // and the zone then fills what remains.
        Controls.Add(_zone);
        Controls.Add(_ruban);

        ConstruireRuban();
        AppliquerCouleurs();
        // The baseline is taken once the buttons and fonts are set, so only later height changes
        // are reported.
        _hauteurRuban = _ruban.Height;
    }

    /// <summary>Se produit à chaque changement du document : frappe, bouton du ruban, ajout ou écriture de <see cref="Html"/>.</summary>
    public event EventHandler? ContenuModifie;

    /// <summary>Se produit sur Ctrl+S dans l'éditeur, quand la fenêtre ne l'a pas déjà traité.</summary>
    public event EventHandler? EnregistrementDemande;

    /// <summary>
    /// Se produit quand la place prise par le ruban change (il passe sur plusieurs rangées, paraît
    /// ou disparaît) : <see cref="HauteurPourLignes"/> ne rend plus la même valeur.
    /// </summary>
    public event EventHandler? HauteurMinimaleModifiee;

    /// <summary>Le document : son code HTML, tel que saisi. Écrit, il passe à la ligne après chaque bloc.</summary>
    [Category("Apparence")]
    [DefaultValue("")]
    public string Html
    {
        get => _saisie.Text;
        set
        {
            // The text is reformatted before it is shown, so the getter returns the added line
            // breaks too. The caret goes back to the start with nothing selected.
            _saisie.Text = MettreEnLignes(value ?? "");
            _saisie.Select(0, 0);
        }
    }

    /// <summary>Le document se lit et se copie, mais ne se modifie pas : le ruban disparaît.</summary>
    [Category("Comportement")]
    [DefaultValue(false)]
    public bool LectureSeule
    {
        get => _saisie.ReadOnly;
        set
        {
            if (_saisie.ReadOnly == value) { return; }
            _saisie.ReadOnly = value;
            // The ribbon is hidden only in read-only mode, and HauteurRuban then counts it as
            // zero.
            _ruban.Visible = !value;
            AppliquerCouleurs();
            // Raised even when _ruban.Height is unchanged, because a hidden ribbon keeps its
            // Height although it no longer takes any room.
            SignalerHauteurMinimale();
        }
    }

    /// <summary>Les boutons proposés : le ruban simple, ou le complet (styles de paragraphe et styles personnels en plus).</summary>
    [Category("Apparence")]
    [DefaultValue(RubanHtml.Simple)]
    public RubanHtml Ruban
    {
        get => _typeRuban;
        set
        {
            // The ribbon is rebuilt only when the kind actually changes.
            if (_typeRuban == value) { return; }
            _typeRuban = value;
            ConstruireRuban();
        }
    }

    /// <summary>
    /// Commandes ajoutées au menu contextuel de l'éditeur, sous les commandes d'édition. Chacune
    /// reçoit le texte de la sélection, ou de tout le document sans sélection, débarrassé de ses balises.
    /// </summary>
    [Browsable(false)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public ICollection<(string Libelle, Action<string> Action)> ActionsContextuelles => _actions;

    /// <summary>Hauteur, en pixels, de l'éditeur montrant <paramref name="lignes"/> lignes de texte sous son ruban.</summary>
    public int HauteurPourLignes(int lignes) =>
        HauteurRuban + MargeTexte.Vertical + Math.Max(1, lignes) * _saisie.Font.Height + 4;

    /// <summary>Ajoute un fragment HTML à la fin du document, sur une nouvelle ligne, et l'amène à l'écran.</summary>
    public void Ajouter(string html)
    {
        string ajout = MettreEnLignes(html ?? "");
        // Null or empty input adds nothing and raises no event.
        if (ajout.Length == 0) { return; }
        // A line break is added only if the document does not already end with one. For example,
        // "abc" plus "<p>x</p>" gives "abc", a new line, then "<p>x</p>" and a new line.
        bool aLaLigne = _saisie.TextLength == 0 || _saisie.Text.EndsWith("\n", StringComparison.Ordinal);
        _saisie.AppendText((aLaLigne ? "" : Environment.NewLine) + ajout);
    }

    /// <summary>Le code HTML sélectionné, vide sans sélection.</summary>
    public Task<string> HtmlSelectionneAsync() => Task.FromResult(_saisie.SelectedText);

    /// <summary>Rend le clavier à l'éditeur, le curseur là où il était, à l'écran.</summary>
    public Task PlacerCurseurAsync()
    {
        _saisie.Focus();
        _saisie.ScrollToCaret();
        return Task.CompletedTask;
    }

    /// <summary>L'éditeur habille lui-même son ruban et sa zone de texte.</summary>
    public bool ThemerLesEnfants => false;

    public void RafraichirTheme() => AppliquerCouleurs();

    /// <summary>Le focus reçu par l'éditeur lui-même passe à la zone de texte.</summary>
    protected override void OnGotFocus(EventArgs e)
    {
        base.OnGotFocus(e);
        _saisie.Focus();
    }

    protected override void Dispose(bool disposing)
    {
        // The context menu is not a child control, so base disposal does not reach it.
        if (disposing) { _menu.Dispose(); }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Tested through ReadOnly rather than _ruban.Visible, because Visible also reads false while
    /// the editor itself is not shown.
    /// </summary>
    private int HauteurRuban => _saisie.ReadOnly ? 0 : _ruban.Height;

    private void SuivreHauteurRuban()
    {
        if (_ruban.Height == _hauteurRuban) { return; }
        SignalerHauteurMinimale();
    }

    private void SignalerHauteurMinimale()
    {
        // The baseline is updated before the event, so a resize caused by a handler is compared
        // with the new height.
        _hauteurRuban = _ruban.Height;
        HauteurMinimaleModifiee?.Invoke(this, EventArgs.Empty);
    }

    private void AppliquerCouleurs()
    {
        // A lower surface colour marks a read-only document.
        Color fond = _saisie.ReadOnly ? Theme.Couleurs.SurfaceBasse : Theme.Couleurs.Surface;
        BackColor = fond;
        _zone.BackColor = fond;
        _saisie.BackColor = fond;
        _saisie.ForeColor = Theme.Couleurs.SurSurface;
        _saisie.Font = Typographie.Corps;
        _ruban.BackColor = Theme.Couleurs.SurfaceMoyenne;
        _ruban.Font = Typographie.Corps;
        _ruban.Renderer = new RenduRuban();
        _menu.Renderer = new RenduMenu();
    }

    /// <summary>Passe à la ligne après chaque fin de bloc qui n'y est pas déjà, pour un document lisible.</summary>
    private static string MettreEnLignes(string html) => FinDeBloc.Replace(html, "$1" + Environment.NewLine);

    private void SurTouche(object? sender, KeyEventArgs e)
    {
        // Ctrl+Alt is left alone, because AltGr arrives as Ctrl+Alt and must still type its
        // characters.
        if (!e.Control || e.Alt) { return; }
        switch (e.KeyCode)
        {
            case Keys.S:
                EnregistrementDemande?.Invoke(this, EventArgs.Empty);
                // SuppressKeyPress keeps the control character from reaching the text box.
                e.Handled = e.SuppressKeyPress = true;
                break;
            case Keys.A:
                _saisie.SelectAll();
                e.Handled = e.SuppressKeyPress = true;
                break;
        }
    }

    #region Ruban

    private void ConstruireRuban()
    {
        // Layout is suspended so the ribbon reflows once, after all the buttons are added.
        _ruban.SuspendLayout();
        _ruban.Items.Clear();
        if (_typeRuban == RubanHtml.Complet)
        {
            _ruban.Items.Add(ConstruireListeStyles());
            _ruban.Items.Add(new ToolStripSeparator());
        }

        // Each button's label is drawn in the style it applies, and RenduRuban keeps that font
        // when painting.
        _ruban.Items.Add(Bouton("G", "Gras", FontStyle.Bold, () => Entourer("<b>", "</b>")));
        _ruban.Items.Add(Bouton("I", "Italique", FontStyle.Italic, () => Entourer("<i>", "</i>")));
        _ruban.Items.Add(Bouton("S", "Souligné", FontStyle.Underline, () => Entourer("<u>", "</u>")));
        if (_typeRuban == RubanHtml.Complet)
        {
            _ruban.Items.Add(Bouton("abc", "Barré", FontStyle.Strikeout, () => Entourer("<s>", "</s>")));
        }

        _ruban.Items.Add(new ToolStripSeparator());
        _ruban.Items.Add(Bouton("• Liste", "Liste à puces : une puce par ligne sélectionnée", FontStyle.Regular, () => Liste("ul")));
        _ruban.Items.Add(Bouton("1. Liste", "Liste numérotée : un numéro par ligne sélectionnée", FontStyle.Regular, () => Liste("ol")));
        _ruban.Items.Add(new ToolStripSeparator());
        _ruban.Items.Add(Bouton("Lien", "Lien sur la sélection", FontStyle.Regular, InsererLien));
        if (_typeRuban == RubanHtml.Complet)
        {
            _ruban.Items.Add(Bouton("Trait", "Trait horizontal", FontStyle.Regular, () => Inserer("<hr>")));
        }
        _ruban.ResumeLayout();
    }

    private static ToolStripButton Bouton(string texte, string bulle, FontStyle style, Action action)
    {
        ToolStripButton bouton = new(texte)
        {
            DisplayStyle = ToolStripItemDisplayStyle.Text,
            AutoToolTip = false,
            ToolTipText = bulle,
            Font = new Font(Typographie.Corps, style),
        };
        bouton.Click += (_, _) => action();
        return bouton;
    }

    /// <summary>
    /// La liste des styles du ruban complet : ceux du navigateur (paragraphe, titres…), puis les
    /// styles personnels de l'utilisateur, relus à chaque ouverture, puis leur gestion.
    /// </summary>
    private ToolStripDropDownButton ConstruireListeStyles()
    {
        ToolStripDropDownButton liste = new("Style")
        {
            DisplayStyle = ToolStripItemDisplayStyle.Text,
            AutoToolTip = false,
            ToolTipText = "Style du paragraphe ou de la sélection",
        };
        liste.DropDown.Renderer = new RenduMenu();
        // Personal styles are read again from the database each time the list opens.
        liste.DropDownOpening += (_, _) => RemplirListeStyles(liste);
        // The first fill skips the database, so building the editor never queries it.
        RemplirListeStyles(liste, avecStylesPerso: false);
        return liste;
    }

    private void RemplirListeStyles(ToolStripDropDownButton liste, bool avecStylesPerso = true)
    {
        liste.DropDownItems.Clear();
        foreach (var (libelle, balise) in StylesNavigateur)
        {
            liste.DropDownItems.Add(libelle, null, (_, _) => AppliquerStyle(balise));
        }

        // Only styles read at the latest opening can be applied. A value that is no longer here
        // does nothing in AppliquerStyle.
        _stylesPerso.Clear();
        if (avecStylesPerso)
        {
            foreach (StyleHtml style in LireStylesPerso())
            {
                _stylesPerso[style.ValeurRuban] = style;
            }
        }
        if (_stylesPerso.Count > 0)
        {
            liste.DropDownItems.Add(new ToolStripSeparator());
            foreach (StyleHtml style in _stylesPerso.Values)
            {
                // The lambda captures the ribbon value, and the style is looked up again in
                // _stylesPerso at click time.
                string valeur = style.ValeurRuban;
                liste.DropDownItems.Add(style.Libelle, null, (_, _) => AppliquerStyle(valeur));
            }
        }

        liste.DropDownItems.Add(new ToolStripSeparator());
        liste.DropDownItems.Add("Gérer les styles…", null, (_, _) => GererStyles());
    }

    /// <summary>Les styles personnels, dans l'ordre du ruban ; aucun si la base ne peut les donner.</summary>
    private static List<StyleHtml> LireStylesPerso()
    {
        try
        {
            return new StyleHtmlRepository().ListerTout();
        }
        catch (Exception ex) when (ex is DbException or InvalidOperationException or IOException)
        {
            // Only database, invalid-state and I/O failures give an empty list; any other
            // exception propagates.
            return [];
        }
    }

    private void GererStyles()
    {
        using StyleHtmlConfigForm gestion = new();
        gestion.ShowDialog(FindForm());
        // Keyboard focus goes back to the text box once the dialog closes.
        _saisie.Focus();
    }

    /// <summary>
    /// Un style du navigateur encadre la sélection de sa balise de bloc ; un style personnel
    /// (« perso:id ») l'encadre d'un span portant ses règles, qui restent même si le style est supprimé.
    /// </summary>
    private void AppliquerStyle(string valeur)
    {
        // The prefix is tested first, so a personal value never becomes a tag name.
        if (valeur.StartsWith(StyleHtml.PrefixeRuban, StringComparison.Ordinal))
        {
            if (_stylesPerso.TryGetValue(valeur, out StyleHtml? style))
            {
                // The CSS is HTML-encoded so a quote in the rules cannot close the style
                // attribute.
                Entourer($"<span style=\"{WebUtility.HtmlEncode(style.Css())}\">", "</span>");
            }
            return;
        }
        Entourer($"<{valeur}>", $"</{valeur}>");
    }

    /// <summary>Entoure la sélection des deux balises, et la laisse sélectionnée entre elles.</summary>
    private void Entourer(string avant, string apres)
    {
        if (_saisie.ReadOnly) { return; }
        // The start is read before replacing, because writing SelectedText moves the caret past
        // the inserted text. For example, "abc" selected at 10 becomes "<b>abc</b>" and is
        // selected again from 13 for 3 characters.
        int debut = _saisie.SelectionStart;
        string selection = _saisie.SelectedText;
        _saisie.SelectedText = avant + selection + apres;
        _saisie.Select(debut + avant.Length, selection.Length);
        _saisie.Focus();
    }

    /// <summary>Remplace la sélection par <paramref name="html"/>, le curseur derrière.</summary>
    private void Remplacer(string html)
    {
        if (_saisie.ReadOnly) { return; }
        _saisie.SelectedText = html;
        _saisie.Focus();
    }

    /// <summary>Insère <paramref name="html"/> derrière la sélection, sans la toucher.</summary>
    private void Inserer(string html)
    {
        if (_saisie.ReadOnly) { return; }
        // The selection collapses to its end, so Remplacer inserts without overwriting it.
        _saisie.Select(_saisie.SelectionStart + _saisie.SelectionLength, 0);
        Remplacer(html);
    }

    /// <summary>Fait de chaque ligne non vide de la sélection un élément de liste ; sans sélection, une liste d'un élément vide.</summary>
    private void Liste(string balise)
    {
        string nl = Environment.NewLine;
        // Lines are trimmed and blank ones dropped. For example, "a", an empty line, then " b"
        // gives "<ul>", "<li>a</li>", "<li>b</li>", "</ul>", one per line. Line contents are kept
        // as HTML, without encoding.
        List<string> lignes = _saisie.SelectedText.Replace("\r\n", "\n").Split('\n')
            .Select(ligne => ligne.Trim())
            .Where(ligne => ligne.Length > 0)
            .ToList();
        if (lignes.Count == 0)
        {
            // The caret ends up inside the empty <li></li>.
            Entourer($"<{balise}>{nl}<li>", $"</li>{nl}</{balise}>{nl}");
            return;
        }
        Remplacer($"<{balise}>{nl}" + string.Concat(lignes.Select(ligne => $"<li>{ligne}</li>{nl}")) + $"</{balise}>{nl}");
    }

    /// <summary>Demande l'adresse du lien, puis en fait la sélection (ou l'adresse elle-même, sans sélection).</summary>
    private void InsererLien()
    {
        if (_saisie.ReadOnly) { return; }
        string selection = _saisie.SelectedText;
        // The selection is offered as the address only when it starts with an http, https, ftp or
        // mailto scheme.
        string proposee = Regex.IsMatch(selection.Trim(), @"^(https?|ftp|mailto):", RegexOptions.IgnoreCase)
            ? selection.Trim()
            : "https://";
        using SaisieValeurForm saisie = new("Lien", "Adresse du lien", proposee);
        if (saisie.ShowDialog(FindForm()) != DialogResult.OK) { return; }

        // The encoded address also serves as the link text when nothing is selected. The selection
        // itself is kept as HTML.
        string adresse = WebUtility.HtmlEncode(saisie.Valeur);
        Remplacer($"<a href=\"{adresse}\">{(selection.Length > 0 ? selection : adresse)}</a>");
    }

    /// <summary>
    /// Le rendu des menus, qui garde la police de chaque bouton du ruban (gras, italique…) et
    /// trace ses séparateurs à la verticale, entre deux groupes de boutons d'une même rangée.
    /// </summary>
    private sealed class RenduRuban : RenduMenu
    {
        protected override void OnRenderSeparator(ToolStripSeparatorRenderEventArgs e)
        {
            // Only separators on the ribbon row are drawn vertically; those in the Style list keep
            // the base rendering.
            if (e.Item.Owner is not ToolStrip { IsDropDown: false }) { base.OnRenderSeparator(e); return; }
            Rectangle zone = e.Item.ContentRectangle;
            int x = zone.Left + zone.Width / 2;
            using Pen stylo = new(Theme.Couleurs.ContourLeger);
            e.Graphics.DrawLine(stylo, x, zone.Top + 4, x, zone.Bottom - 4);
        }

        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
        {
            // Only buttons are drawn here, so the Style drop-down keeps the base text rendering.
            if (e.Item is not ToolStripButton) { base.OnRenderItemText(e); return; }
            Color couleur = e.Item.Enabled ? Theme.Couleurs.SurSurface
                : Palette.Melanger(Theme.Couleurs.SurfaceMoyenne, Theme.Couleurs.SurSurface, 0.38);
            TextRenderer.DrawText(e.Graphics, e.Text, e.Item.Font, e.TextRectangle, couleur,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
        }
    }

    #endregion

    #region Menu contextuel

    /// <summary>Les commandes d'édition, puis les <see cref="ActionsContextuelles"/>, à jour de la sélection.</summary>
    private void ConstruireMenu()
    {
        bool modifiable = !_saisie.ReadOnly;
        bool selection = _saisie.SelectionLength > 0;
        _menu.Items.Clear();
        // Undo needs both an editable document and something to undo.
        _menu.Items.Add("Annuler", null, (_, _) => _saisie.Undo()).Enabled = modifiable && _saisie.CanUndo;
        _menu.Items.Add(new ToolStripSeparator());
        _menu.Items.Add("Couper", null, (_, _) => _saisie.Cut()).Enabled = modifiable && selection;
        // Copy stays available in read-only mode, unlike Cut and Paste.
        _menu.Items.Add("Copier", null, (_, _) => _saisie.Copy()).Enabled = selection;
        _menu.Items.Add("Coller", null, (_, _) => _saisie.Paste()).Enabled = modifiable;
        _menu.Items.Add("Tout sélectionner", null, (_, _) => _saisie.SelectAll());

        // Without extra actions, no trailing separator is added.
        if (_actions.Count == 0) { return; }
        _menu.Items.Add(new ToolStripSeparator());
        foreach (var (libelle, action) in _actions)
        {
            // The text is taken when the item is clicked.
            _menu.Items.Add(libelle, null, (_, _) => action(TexteRetenu()));
        }
    }

    /// <summary>Le texte de la sélection, ou de tout le document sans sélection, sans ses balises.</summary>
    private string TexteRetenu() =>
        Outils.HtmlVersTexte(_saisie.SelectionLength > 0 ? _saisie.SelectedText : _saisie.Text);

    #endregion
}

using System.ComponentModel;
using System.Drawing.Drawing2D;
using MesMissions.Core;
using static MesMissions.Ui.Theme;

namespace MesMissions.Ui.Controls;

/// <summary>
/// Saisie de date au format jj/mm/aaaa, sans sélecteur Windows.
/// Les chiffres seuls suffisent : « 23042026 » produit « 23/04/2026 ».
/// Alt+bas, F4 ou un clic sur le calendrier ouvre un mois à cliquer.
/// </summary>
[DefaultProperty(nameof(Date))]
[DefaultEvent(nameof(DateModifiee))]
public partial class ChampDate : Control, IControleTheme
{
    private const int HauteurLibelle = 16;
    private const int LargeurBouton = 32;

    /// <summary>Longueur de chacun des trois segments : jj, mm, aaaa.</summary>
    private static readonly int[] LargeursSegments = [2, 2, 4];

    /// <summary>
    /// Valeur maximale du premier chiffre tapé pour chaque segment.
    /// Au-delà, aucun nombre utile ne peut commencer par ce chiffre : le segment se ferme aussitôt.
    /// </summary>
    private static readonly int[] PremierChiffreMax = [3, 1, 9];

    /// <summary>
    /// The TextBox has no border. The frame, label and calendar button are all drawn by this
    /// control.
    /// </summary>
    private readonly TextBox _saisie = new();
    private readonly CalendrierMois _calendrier = new();
    private readonly ToolStripDropDown _deroulante = new();

    /// <summary>Empêche la boucle de masquage quand <see cref="Control.Text"/> est écrit par programme.</summary>
    private bool _masquageEnCours;

    private bool _focus;
    private bool _survoleBouton;

    /// <summary>Couleur de fond souhaitée ; <see langword="null"/> prend celle du thème au dessin.</summary>
    private Color? _couleurFond;

    public ChampDate() {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw
            | ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint
            | ControlStyles.SupportsTransparentBackColor, true);

        BackColor = Color.Transparent;
        Height = HauteurLibelle + 34;

        _saisie.BorderStyle = BorderStyle.None;
        _saisie.Font = Typographie.Corps;
        _saisie.GotFocus += (_, _) => { _focus = true; Invalidate(); };
        // Normaliser may rewrite the text, which raises TextChanged and therefore DateModifiee
        // again.
        _saisie.LostFocus += (_, _) => { _focus = false; Normaliser(); Invalidate(); };
        _saisie.TextChanged += SurTexteChange;
        _saisie.KeyDown += SurToucheSaisie;
        Controls.Add(_saisie);

        ConstruireCalendrier();
        AppliquerCouleurs();
    }

    [Category("Apparence")]
    [DefaultValue("")]
    public string Libelle {
        get => _libelle;
        set { _libelle = value ?? ""; Invalidate(); }
    }

    private string _libelle = "";

    [Browsable(false)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public DateTime? Date {
        get => OutilsDate.AnalyserSaisie(_saisie.Text);
        // Writing the text goes through TextChanged, so setting Date raises DateModifiee.
        set => _saisie.Text = value is null ? "" : OutilsDate.VersChaine(value);
    }

    [Category("Apparence")]
    [DefaultValue("")]
    public string Erreur { get; set; } = "";

    public event EventHandler? DateModifiee;

    /// <summary>
    /// Fixe la date sans lever <see cref="DateModifiee"/>.
    /// Sert aux contrôles liés à une autre valeur du même formulaire, afin de les resynchroniser
    /// sans déclencher à nouveau leur propre liaison (boucle sans fin).
    /// </summary>
    public void DefinirSansEvenement(DateTime? date) {
        // The handlers are detached only while the text is written, then put back unchanged.
        EventHandler? gestionnaire = DateModifiee;
        DateModifiee = null;
        Date = date;
        DateModifiee = gestionnaire;
    }

    public new void Focus() => _saisie.Focus();

    public bool ThemerLesEnfants => false;

    public void RafraichirTheme() {
        AppliquerCouleurs();
        Invalidate();
    }

    [Browsable(false)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Color? CouleurFond {
        get => _couleurFond;
        set {
            if (_couleurFond == value) { return; }
            _couleurFond = value;
            AppliquerCouleurs();
            Invalidate();
        }
    }

    private void AppliquerCouleurs() {
        _saisie.BackColor = _couleurFond ?? Theme.Couleurs.Surface;
        _saisie.ForeColor = Theme.Couleurs.SurSurface;
        _saisie.Font = Typographie.Corps;
        _calendrier.RafraichirTheme();
    }

    private void ConstruireCalendrier() {
        _calendrier.DateChoisie += (_, date) => {
            Date = date;
            _deroulante.Close();
            _saisie.Focus();
        };

        _deroulante.AutoClose = true;
        _deroulante.DropShadowEnabled = true;
        _deroulante.Padding = Padding.Empty;
        _deroulante.Items.Add(new ToolStripControlHost(_calendrier)
        {
            Margin = Padding.Empty,
            Padding = Padding.Empty,
            AutoSize = false
        });
        _deroulante.Closed += (_, _) => Invalidate();
    }

    private void OuvrirCalendrier() {
        if (_deroulante.Visible) { return; }

        AppliquerCouleurs();
        _calendrier.Afficher(Date ?? DateTime.Today);
        // The host does not auto-size, so it is given the calendar's size before each opening.
        _deroulante.Items[0].Size = _calendrier.Size;
        // The month opens just below the control.
        _deroulante.Show(this, new Point(0, Height));
        _calendrier.Focus();
    }

    private void SurToucheSaisie(object? sender, KeyEventArgs e) {
        // && binds tighter than ||, so this reads as (Down with Alt) or F4.
        if (e.KeyCode == Keys.Down && e.Alt || e.KeyCode == Keys.F4) {
            OuvrirCalendrier();
            e.Handled = e.SuppressKeyPress = true;
            return;
        }

        // Retour arrière juste après un « / » que le masque remettrait aussitôt efface le chiffre qui le précède.
        if (e.KeyCode == Keys.Back && _saisie.SelectionLength == 0 && _saisie.SelectionStart > 0
            && _saisie.Text[_saisie.SelectionStart - 1] == '/'
            && Formater(_saisie.Text.Remove(_saisie.SelectionStart - 1, 1)) == _saisie.Text) {
            // For example, with "5/" and the cursor at the end, removing the "/" gives "5", which
            // Formater turns back into "5/". The cursor moves before the "/", and Backspace then
            // deletes the 5.
            _saisie.SelectionStart--;
        }

        // With no readable date, Up and Down reach the TextBox untouched.
        if (Date is null) { return; }

        if (e.KeyCode == Keys.Up) {
            // Down without Alt lands here. Alt+Down has already opened the calendar above.
            Date = Date.Value.AddDays(1);
            e.Handled = e.SuppressKeyPress = true;
        } else if (e.KeyCode == Keys.Down) {
            Date = Date.Value.AddDays(-1);
            e.Handled = e.SuppressKeyPress = true;
        }
    }

    /// <summary>
    /// À la perte de focus, réécrit proprement une saisie reconnue comme date.
    /// </summary>
    private void Normaliser() {
        DateTime? date = OutilsDate.AnalyserSaisie(_saisie.Text);
        if (date is not null) { _saisie.Text = OutilsDate.VersChaine(date); }
    }

    /// <summary>
    /// Aligne la saisie au fil de la frappe sur le format jj/mm/aaaa :
    /// les chiffres remplissent les segments et les séparateurs se posent tout seuls.
    /// </summary>
    private void SurTexteChange(object? sender, EventArgs e) {
        if (_masquageEnCours) { return; }

        AppliquerMasque();
        DateModifiee?.Invoke(this, EventArgs.Empty);
    }

    private void AppliquerMasque() {
        string ancienTexte = _saisie.Text;
        string masque = Formater(ancienTexte);

        // A text that already matches the mask is left alone, which also leaves the cursor where
        // it is.
        if (masque == ancienTexte) { return; }

        int positionInitiale = _saisie.SelectionStart;
        // For example, "2304" with the cursor at 4 counts 4 digits. In the masked "23/04", the
        // cursor goes back after the fourth digit, at 5.
        int chiffresAvant = ancienTexte[..Math.Min(positionInitiale, ancienTexte.Length)]
            .Count(char.IsDigit);

        // The flag stops SurTexteChange from re-entering. DateModifiee is raised once, by the
        // outer call.
        _masquageEnCours = true;
        _saisie.Text = masque;
        _masquageEnCours = false;

        // Le curseur suit les chiffres, pas les séparateurs : il ne reste jamais derrière un « / »,
        // ce qui obligerait à appuyer deux fois sur Retour arrière pour effacer un chiffre.
        int position = PositionApresChiffres(masque, chiffresAvant);
        // For example, after typing "5" the mask gives "5/". Position 1 sits on the "/", so the
        // cursor moves to 2.
        if (position < masque.Length && masque[position] == '/') { position++; }

        _saisie.SelectionStart = position;
        _saisie.SelectionLength = 0;
    }

    /// <summary>
    /// Only digits and "/" are kept, so the result is at most 10 characters, such as "23/04/2026".
    /// </summary>
    private static string Formater(string texte) {
        string resultat = "";
        int segment = 0;
        int dansSegment = 0;

        foreach (char caractere in texte) {
            if (char.IsDigit(caractere)) {
                if (dansSegment == LargeursSegments[segment]) {
                    // Once the year has 4 digits, further digits are dropped.
                    if (segment == LargeursSegments.Length - 1) { continue; }

                    resultat += "/";
                    segment++;
                    dansSegment = 0;
                }

                resultat += caractere;
                dansSegment++;

                // Un premier chiffre qui ne peut commencer aucun nombre utile
                // ferme le segment : la frappe passe au segment suivant.
                if (dansSegment == 1
                    && segment < LargeursSegments.Length - 1
                    && caractere - '0' > PremierChiffreMax[segment]) {
                    // For example, "4" as the first day digit becomes "4/", and "2" as the first
                    // month digit closes the month. "1" keeps the month open for 10 to 12.
                    resultat += "/";
                    segment++;
                    dansSegment = 0;
                }
            } else if (caractere == '/' && dansSegment > 0 && segment < LargeursSegments.Length - 1) {
                // La barre oblique reste un raccourci pour clore un segment entamé.
                resultat += "/";
                // A "/" at the start of a segment or after the year is ignored, so "//" never
                // creates an empty segment.
                segment++;
                dansSegment = 0;
            }
        }

        return resultat;
    }

    /// <summary>Position qui suit les <paramref name="nombre"/> premiers chiffres du texte.</summary>
    private static int PositionApresChiffres(string texte, int nombre) {
        // Zero or fewer digits put the cursor at the start.
        if (nombre <= 0) { return 0; }

        int vus = 0;
        for (int i = 0; i < texte.Length; i++) {
            if (char.IsDigit(texte[i]) && ++vus == nombre) { return i + 1; }
        }

        // If the text has fewer digits than asked, the cursor goes to the end.
        return texte.Length;
    }

    protected override void OnSizeChanged(EventArgs e) {
        base.OnSizeChanged(e);
        PositionnerSaisie();
    }

    private void PositionnerSaisie() {
        int hauteurZone = Height - HauteurLibelle;
        int hauteurTexte = _saisie.PreferredHeight;

        // The TextBox is centred vertically in the frame below the label. It starts 12 px in and
        // leaves the button's width free on the right.
        _saisie.SetBounds(
            12,
            HauteurLibelle + (hauteurZone - hauteurTexte) / 2,
            Math.Max(0, Width - 12 - LargeurBouton),
            Math.Max(0, hauteurTexte));
    }

    protected override void OnMouseMove(MouseEventArgs e) {
        // The button zone is the rightmost LargeurBouton pixels below the label.
        bool survol = e.X >= Width - LargeurBouton && e.Y >= HauteurLibelle;
        if (survol != _survoleBouton) {
            _survoleBouton = survol;
            Cursor = survol ? Cursors.Hand : Cursors.Default;
            Invalidate();
        }

        base.OnMouseMove(e);
    }

    protected override void OnMouseLeave(EventArgs e) {
        _survoleBouton = false;
        Cursor = Cursors.Default;
        Invalidate();
        base.OnMouseLeave(e);
    }

    protected override void OnMouseDown(MouseEventArgs e) {
        if (e.X >= Width - LargeurBouton && e.Y >= HauteurLibelle) {
            OuvrirCalendrier();
        } else {
            _saisie.Focus();
        }

        base.OnMouseDown(e);
    }

    protected override void Dispose(bool disposing) {
        if (disposing) {
            // The calendar is hosted in the drop-down, not in Controls, so both are disposed here.
            _deroulante.Dispose();
            _calendrier.Dispose();
        }

        base.Dispose(disposing);
    }

    protected override void OnPaint(PaintEventArgs e) {
        Dessin.PreparerRendu(e.Graphics);
        e.Graphics.Clear(Dessin.FondDuParent(this));

        // The frame stays highlighted while the calendar is open, even though focus has moved into
        // it.
        bool actif = _focus || _deroulante.Visible;
        // An unreadable entry shows the error colour even when Erreur is empty.
        bool invalide = Erreur.Length > 0 || !SaisieValide;

        Color couleur = invalide ? Theme.Couleurs.Erreur
            : actif ? Theme.Couleurs.Principale : Theme.Couleurs.Contour;

        RectangleF cadre = new(0f, HauteurLibelle, Width - 1f, Height - HauteurLibelle - 1f);
        Dessin.RemplirArrondi(e.Graphics, cadre, 8f, _couleurFond ?? Theme.Couleurs.Surface);
        Dessin.TracerArrondi(e.Graphics, cadre, 8f, couleur, actif ? 2 : 1);

        if (_libelle.Length > 0) {
            Color couleurLibelle = invalide ? Theme.Couleurs.Erreur
                : actif ? Theme.Couleurs.Principale : Theme.Couleurs.SurSurfaceAttenue;

            TextRenderer.DrawText(e.Graphics, _libelle, Typographie.CorpsPetit,
                new Rectangle(4, 0, Width - 8, HauteurLibelle),
                couleurLibelle,
                TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
        }

        // Le bouton mini-calendrier, toujours cliquable.
        RectangleF zoneBouton = new(Width - LargeurBouton, HauteurLibelle, 26f, Height - HauteurLibelle);
        Color couleurBouton = _survoleBouton ? Theme.Couleurs.Principale : Theme.Couleurs.SurSurfaceAttenue;
        DessinerCalendrier(e.Graphics, zoneBouton, couleurBouton);

        base.OnPaint(e);
    }

    /// <summary>Petite icône : cadre de calendrier, bandeau de mois et deux attaches.</summary>
    private static void DessinerCalendrier(Graphics graphiques, RectangleF zone, Color couleur) {
        float taille = Math.Min(zone.Width, zone.Height) * 0.62f;
        float x = zone.X + (zone.Width - taille) / 2f;
        float y = zone.Y + (zone.Height - taille) / 2f;

        RectangleF icone = new(x, y + taille * 0.12f, taille, taille * 0.88f);

        using Pen crayon = new(couleur, 1.4f);
        using GraphicsPath cadre = Dessin.RectangleArrondi(icone, 2f);
        graphiques.DrawPath(crayon, cadre);

        using SolidBrush pinceau = new(couleur);
        graphiques.FillRectangle(pinceau, icone.X + 1f, icone.Y + 1f, icone.Width - 2f, icone.Height * 0.28f);

        graphiques.DrawLine(crayon, x + taille * 0.28f, y, x + taille * 0.28f, y + taille * 0.22f);
        graphiques.DrawLine(crayon, x + taille * 0.72f, y, x + taille * 0.72f, y + taille * 0.22f);
    }
}

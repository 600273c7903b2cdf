using System.ComponentModel;
using MesMissions.Core;

namespace MesMissions.Ui.Controls;

/// <summary>
/// Saisie d'une heure. Elle se tape, sous un masque qui place les deux points et qui s'ajuste aux
/// flèches du clavier, ou se choisit dans la liste des heures proposées.
/// </summary>
[DefaultEvent(nameof(HeureModifiee))]
[DefaultProperty(nameof(Heure))]
public partial class ChampHeure : Control, IControleTheme
{
    /// <summary>Hauteur de la légende, au-dessus du cadre.</summary>
    private const int HauteurLibelle = 16;

    /// <summary>Zone où se trouve l'horloge, à droite du champ.</summary>
    private const int LargeurIcone = 30;

    /// <summary>Séparateur des heures et des minutes.</summary>
    private const char Separateur = ':';

    /// <summary>
    /// The DefaultValue attribute on PasMinutes uses this constant, so the field initializer below
    /// must match it, or the designer treats the default step as a changed value.
    /// </summary>
    private const int PasParDefaut = 15;

    /// <summary>Nombre d'heures visibles à la fois dans la liste déroulante.</summary>
    private const int ElementsVisiblesMax = 10;

    private readonly TextBox _saisie = new();
    private readonly ListBox _liste = new();
    private readonly ToolStripDropDown _deroulante = new();

    private string _libelle = "";
    private bool _focus;
    private bool _masquageEnCours;
    private bool _survoleBouton;
    private int _pasMinutes = 15;
    private int _heuresProposees = 24;

    /// <summary>
    /// Pas, en minutes, entre deux heures proposées dans la liste. 15 minutes découpent la journée
    /// en 96 heures ; passer à 60 la ramène à 24.
    /// </summary>
    [Category("Comportement")]
    [DefaultValue(PasParDefaut)]
    public int PasMinutes
    {
        get => _pasMinutes;
        // Clamped to 1–720. A zero or negative step would keep the loop in HeuresProposeesListe
        // from ending, and 720 still leaves two entries, 00:00 and 12:00.
        set => _pasMinutes = Math.Clamp(value, 1, 12 * 60);
    }

    /// <summary>Nombre d'heures couvertes, de 0 h à cette borne (par défaut toute la journée).</summary>
    [Category("Comportement")]
    [DefaultValue(24)]
    public int HeuresProposees
    {
        get => _heuresProposees;
        // Clamped to 1–24, so the list always holds 00:00 and never reaches 24:00.
        set => _heuresProposees = Math.Clamp(value, 1, 24);
    }

    /// <summary>
    /// Message de validation, vide lorsque la saisie est acceptée. Non vide, il colore le cadre
    /// et la légende de la couleur d'erreur.
    /// </summary>
    [Category("Apparence")]
    [DefaultValue("")]
    public string Erreur { get; set; } = "";

    public ChampHeure()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint
               | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw
               | ControlStyles.SupportsTransparentBackColor, true);
        BackColor = Color.Transparent;
        Height = 50;

        _saisie.BorderStyle = BorderStyle.None;
        _saisie.Font = Typographie.Corps;
        // This control paints the frame, not the borderless text box, so a focus change on the box
        // must repaint this control.
        _saisie.GotFocus += (_, _) => { _focus = true; Invalidate(); };
        // When the normalised text differs, writing it raises TextChanged, and HeureModifiee with
        // it.
        _saisie.LostFocus += (_, _) => { _focus = false; Normaliser(); Invalidate(); };
        _saisie.TextChanged += SurTexteChange;
        _saisie.KeyDown += SurToucheSaisie;
        Controls.Add(_saisie);
        ConstruireDeroulante();
        AppliquerCouleurs();
    }

    /// <summary>Se produit à chaque modification, masque et flèches compris — pas à la seule validation.</summary>
    public event EventHandler? HeureModifiee;

    [Category("Apparence")]
    [DefaultValue("")]
    public string Libelle
    {
        get => _libelle;
        set
        {
            _libelle = value ?? "";
            Invalidate();
        }
    }

    /// <summary>Horaire saisi, ou <c>null</c> s'il n'est pas exploitable.</summary>
    [Browsable(false)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public TimeSpan? Heure
    {
        get => OutilsHeure.AnalyserSaisie(_saisie.Text);
        set => _saisie.Text = OutilsHeure.VersChaine(value);
    }

    /// <summary>Met l'horaire sans déclencher <see cref="HeureModifiee"/>.</summary>
    public void DefinirSansEvenement(TimeSpan? heure)
    {
        // The setter still runs the mask through TextChanged, but with no subscriber. The saved
        // delegate is put back afterwards, so earlier handlers survive.
        EventHandler? sauve = HeureModifiee;
        HeureModifiee = null;
        Heure = heure;
        HeureModifiee = sauve;
    }

    /// <summary>
    /// This hides Control.Focus rather than overriding it. A call through a Control reference still
    /// focuses the container, not the text box.
    /// </summary>
    public new void Focus() => _saisie.Focus();

    /// <summary>Le champ ne colore pas son cadre depuis les feuilles : il dessine déjà son conteneur, comme <see cref="ChampJetons"/>.</summary>
    public bool ThemerLesEnfants => false;

    public void RafraichirTheme()
    {
        // The native text box paints itself, so its colours must be set again here. The frame
        // follows through Invalidate.
        AppliquerCouleurs();
        Invalidate();
    }

    private void AppliquerCouleurs()
    {
        _saisie.BackColor = Theme.Couleurs.Surface;
        _saisie.ForeColor = Theme.Couleurs.SurSurface;
        _saisie.Font = Typographie.Corps;
    }

    private void ConstruireDeroulante()
    {
        _liste.BorderStyle = BorderStyle.None;
        _liste.IntegralHeight = false;
        _liste.Font = Typographie.Corps;
        _liste.DrawMode = DrawMode.OwnerDrawFixed;
        _liste.ItemHeight = 28;
        _liste.DrawItem += DessinerElement;
        _liste.Click += (_, _) => RetenirHeureDeLaListe();
        _liste.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter)
            {
                RetenirHeureDeLaListe();
                e.Handled = true;
            }
            else if (e.KeyCode == Keys.Escape)
            {
                _deroulante.Close();
                e.Handled = true;
            }
        };

        _deroulante.AutoClose = true;
        _deroulante.DropShadowEnabled = true;
        _deroulante.Padding = Padding.Empty;
        ToolStripControlHost hote = new(_liste)
        {
            Margin = Padding.Empty,
            Padding = Padding.Empty,
            AutoSize = false,
        };
        _deroulante.Items.Add(hote);
        _deroulante.Closed += (_, _) => Invalidate();
    }

    /// <summary>
    /// Les heures proposées, de 0 h au pas de <see cref="PasMinutes"/>, jusqu'à <see cref="HeuresProposees"/>.
    /// </summary>
    internal List<TimeSpan> HeuresProposeesListe()
    {
        List<TimeSpan> heures = [];
        // The end bound is exclusive, so 24:00 is never proposed. Over 24 hours, a step of 15
        // gives 96 entries, 60 gives 24, and 7 gives 206 (00:00 to 23:55).
        for (int minutes = 0; minutes < _heuresProposees * 60; minutes += _pasMinutes)
            heures.Add(TimeSpan.FromMinutes(minutes));
        return heures;
    }

    /// <summary>
    /// La liste s'ouvre sous le champ, sur l'heure courante — ou la plus proche, le pas pouvant au
    /// besoin ne pas tomber parfaitement dessus.
    /// </summary>
    internal void OuvrirListe()
    {
        // A second F4 or click while the list is shown must not refill or move it.
        if (_deroulante.Visible) return;

        AppliquerCouleurs();
        List<TimeSpan> heures = HeuresProposeesListe();
        _liste.BeginUpdate();
        _liste.Items.Clear();
        foreach (TimeSpan heure in heures)
            _liste.Items.Add(OutilsHeure.VersChaine(heure));
        _liste.EndUpdate();

        _liste.SelectedIndex = IndexLePlusProche(heures, Heure);
        // At most ten rows show and the rest scroll. 96 entries give 10 × 28 + 2 = 282 px, and 3
        // entries give 86.
        int hauteur = Math.Min(heures.Count, ElementsVisiblesMax) * _liste.ItemHeight + 2;
        _liste.Size = new Size(Width, hauteur);
        // The host has AutoSize off, so it is sized by hand to match the list.
        _deroulante.Items[0].Size = _liste.Size;
        _deroulante.Show(this, new Point(0, Height));
        // La liste prend le clavier : les touches continuent à la parcourir sans repasser par la saisie.
        _liste.Focus();
    }

    internal bool ListeOuverte => _deroulante.Visible;

    /// <summary>Rang de l'heure la plus proche de <paramref name="courante"/>, 0 si l'horaire est illisible.</summary>
    internal static int IndexLePlusProche(List<TimeSpan> heures, TimeSpan? courante)
    {
        if (!courante.HasValue || heures.Count == 0) return 0;
        int rangMeilleur = 0;
        long ecartMeilleur = long.MaxValue;
        for (int rang = 0; rang < heures.Count; rang++)
        {
            long ecart = Math.Abs((heures[rang] - courante.Value).Ticks);
            // The comparison is strict, so on a tie the earlier entry wins. With a 30-minute step,
            // 08:15 selects 08:00, and a time past the last entry selects the last one.
            if (ecart < ecartMeilleur)
            {
                ecartMeilleur = ecart;
                rangMeilleur = rang;
            }
        }
        return rangMeilleur;
    }

    internal void RetenirHeureDeLaListe()
    {
        if (_liste.SelectedIndex >= 0)
            Heure = OutilsHeure.AnalyserSaisie(_liste.Items[_liste.SelectedIndex].ToString()!);
        _deroulante.Close();
        // Focus goes back to the text box, because OuvrirListe moved it into the list.
        _saisie.Focus();
    }

    /// <summary>Rang de l'heure retenue dans la liste déroulante, -1 si aucune ne l'est.</summary>
    [Browsable(false)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    internal int RangRetenu
    {
        get => _liste.SelectedIndex;
        set => _liste.SelectedIndex = value;
    }

    private void DessinerElement(object? sender, DrawItemEventArgs e)
    {
        if (e.Index < 0) return;
        bool survole = (e.State & DrawItemState.Selected) == DrawItemState.Selected;
        Color fond = survole ? Theme.Couleurs.ConteneurPrincipal : Theme.Couleurs.SurfaceMoyenne;
        using (SolidBrush pinceau = new(fond))
            e.Graphics.FillRectangle(pinceau, e.Bounds);
        Rectangle zone = e.Bounds;
        zone.X += 10;
        TextRenderer.DrawText(e.Graphics, _liste.Items[e.Index].ToString()!, _liste.Font, zone,
            survole ? Theme.Couleurs.SurConteneurPrincipal : Theme.Couleurs.SurSurface,
            TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
    }

    /// <summary>Alt+Bas ou F4 ouvre la liste ; les flèches haut et bas ajustent l'heure d'une minute.</summary>
    private void SurToucheSaisie(object? sender, KeyEventArgs e)
    {
        // && binds tighter than ||, so this matches Alt+Down or F4 alone. A plain Down falls
        // through to the minute shift.
        if (e.KeyCode == Keys.Down && e.Alt || e.KeyCode == Keys.F4)
        {
            OuvrirListe();
            e.Handled = e.SuppressKeyPress = true;
            return;
        }
        // The arrows act only on a readable hour. Otherwise the text box keeps its own handling.
        if (e.KeyCode is Keys.Up or Keys.Down && Heure.HasValue)
        {
            Decaler(e.KeyCode == Keys.Up ? 1 : -1);
            e.Handled = e.SuppressKeyPress = true;
        }
        if (e.KeyCode == Keys.Back && _saisie.SelectionLength == 0)
        {
            // Deux points que le masque remettrait aussitôt : l'effacement porte sur le chiffre qui les précède.
            int position = _saisie.SelectionStart;
            string texte = _saisie.Text;
            // In "12:3" with the caret after the colon, removing the colon gives "123", which
            // formats back to "12:3". The caret therefore steps left and Backspace deletes the 2.
            // In "12:", removing it gives "12", which formats to "12", so the colon itself is
            // deleted.
            if (position > 0 && position <= texte.Length && texte[position - 1] == Separateur
                && Formater(texte.Remove(position - 1, 1)) == texte)
                _saisie.SelectionStart = position - 1;
        }
    }

    /// <summary>Reporte l'heure d'un nombre de minutes, dans la journée.</summary>
    private void Decaler(int minutes)
    {
        TimeSpan heure = Heure ?? TimeSpan.Zero;
        // Wraps within the day. 00:00 minus one gives -1, which becomes 1439 (23:59), and 23:59
        // plus one gives 1440 % 1440 = 0.
        int minutesJournee = ((int)heure.TotalMinutes + minutes) % 1440;
        // C# % keeps the sign of the dividend, so a negative remainder is moved back into range.
        if (minutesJournee < 0) minutesJournee += 1440;
        Heure = TimeSpan.FromMinutes(minutesJournee);
    }

    /// <summary>Quitter le champ ramène la saisie au format commun, <c>08:00</c> plutôt que <c>8:0</c>.</summary>
    private void Normaliser()
    {
        TimeSpan? heure = OutilsHeure.AnalyserSaisie(_saisie.Text);
        // Unreadable text is left as it is, so the error frame stays visible.
        if (heure.HasValue) _saisie.Text = OutilsHeure.VersChaine(heure);
    }

    private void SurTexteChange(object? sender, EventArgs e)
    {
        // Writing the formatted text raises TextChanged again. Skipping that nested call runs the
        // mask once and raises HeureModifiee once per edit.
        if (_masquageEnCours) return;
        // The mask runs first, so handlers read the formatted text.
        AppliquerMasque();
        HeureModifiee?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Masque de saisie : les chiffres tapés se placent au fil de l'eau, deux au plus pour les heures
    /// puis pour les minutes, et les deux points s'insèrent d'eux-mêmes. Un premier chiffre d'heure
    /// supérieur à 2 clôt aussitôt les heures (<c>8</c> donne <c>8:</c>).
    /// </summary>
    private void AppliquerMasque()
    {
        string texte = _saisie.Text;
        string formate = Formater(texte);
        if (formate == texte) return;

        // Le curseur reste au même rang de chiffre, deux points intercalés compris.
        int selection = _saisie.SelectionStart;
        // Digits are counted on the raw text. Typing "8" leaves the caret at 1, the mask gives
        // "8:", and the caret lands after that digit, then past the colon at 2.
        int chiffres = texte[..Math.Min(selection, texte.Length)].Count(char.IsDigit);
        _masquageEnCours = true;
        _saisie.Text = formate;
        _masquageEnCours = false;
        int position = PositionApresChiffres(formate, chiffres);
        if (position < formate.Length && formate[position] == Separateur) position++;
        _saisie.SelectionStart = position;
        _saisie.SelectionLength = 0;
    }

    /// <summary>Chiffres répartis par segments de <see cref="LargeursSegments"/>, séparés par les deux points ; le surplus est ignoré.</summary>
    private static string Formater(string texte)
    {
        string resultat = "";
        int segment = 0;
        int chiffres = 0;
        foreach (char c in texte)
        {
            if (char.IsDigit(c))
            {
                // A digit arriving on a full segment opens the next one ("123" gives "12:3"). In
                // the last segment it is dropped ("12:345" gives "12:34").
                if (chiffres == LargeursSegments[segment])
                {
                    if (segment == LargeursSegments.Length - 1) continue;
                    resultat += Separateur;
                    segment++;
                    chiffres = 0;
                }
                resultat += c;
                chiffres++;
                // The last segment is excluded, so a minutes digit never closes early. "25" passes
                // the mask and is only refused by AnalyserSaisie.
                if (chiffres == 1 && segment < LargeursSegments.Length - 1 && c - '0' > PremierChiffreMax[segment])
                {
                    resultat += Separateur;
                    segment++;
                    chiffres = 0;
                }
            }
            else if (c == Separateur && chiffres > 0 && segment < LargeursSegments.Length - 1)
            {
                resultat += Separateur;
                segment++;
                chiffres = 0;
            }
        }
        return resultat;
    }

    /// <summary>Rang, dans la saisie, qui suit le <paramref name="nombre"/>ème chiffre.</summary>
    private static int PositionApresChiffres(string texte, int nombre)
    {
        if (nombre <= 0) return 0;
        int vus = 0;
        for (int rang = 0; rang < texte.Length; rang++)
            if (char.IsDigit(texte[rang]) && ++vus == nombre) return rang + 1;
        // The mask may have dropped digits, so fewer than nombre can remain, and the end of the
        // text is returned.
        return texte.Length;
    }

    protected override void OnSizeChanged(EventArgs e)
    {
        base.OnSizeChanged(e);
        PositionnerSaisie();
    }

    private void PositionnerSaisie()
    {
        // Centres the box under the label. With Height 50 and a preferred height of 20, y = 16 +
        // (34 − 20) / 2 = 23. Math.Max keeps the sizes non-negative on a narrow control.
        int lignes = Height - HauteurLibelle;
        int preferee = _saisie.PreferredHeight;
        _saisie.SetBounds(12, HauteurLibelle + (lignes - preferee) / 2,
            Math.Max(0, Width - 12 - LargeurIcone), Math.Max(0, preferee));
    }

    /// <summary>
    /// Vrai si le point est sur l'horloge, à droite du champ. <paramref name="y"/> tient compte de
    /// <see cref="HauteurLibelle"/>.
    /// </summary>
    internal bool SurLeBouton(int x, int y) => x >= Width - LargeurIcone && y >= HauteurLibelle;

    protected override void OnMouseMove(MouseEventArgs e)
    {
        bool survole = SurLeBouton(e.X, e.Y);
        // The control repaints and changes the cursor only when the hover state flips.
        if (survole != _survoleBouton)
        {
            _survoleBouton = survole;
            Cursor = survole ? Cursors.Hand : Cursors.Default;
            Invalidate();
        }
        base.OnMouseMove(e);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        _survoleBouton = false;
        Cursor = Cursors.Default;
        Invalidate();
        base.OnMouseLeave(e);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        // Any other click, the label band included, focuses the text box inside the painted frame.
        if (SurLeBouton(e.X, e.Y)) OuvrirListe();
        else _saisie.Focus();
        base.OnMouseDown(e);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // These two are not in Controls, so base disposal does not reach them. The text box is
            // in Controls and is disposed by the base.
            _deroulante.Dispose();
            _liste.Dispose();
        }
        base.Dispose(disposing);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics dessin = e.Graphics;
        Dessin.PreparerRendu(dessin);
        dessin.Clear(Dessin.FondDuParent(this));

        // An unreadable entry shows as an error even when Erreur is empty.
        bool enErreur = Erreur.Length > 0 || !SaisieValide;
        // L'erreur et la saisie en cours prennent le pas : l'état le plus utile à l'œil domine.
        Color contour = enErreur ? Theme.Couleurs.Erreur : _focus ? Theme.Couleurs.Principale : Theme.Couleurs.Contour;
        RectangleF cadre = new(0, HauteurLibelle, Width - 1, Height - HauteurLibelle - 1);
        Dessin.RemplirArrondi(dessin, cadre, 8f, Theme.Couleurs.Surface);
        Dessin.TracerArrondi(dessin, cadre, 8f, contour, _focus ? 2f : 1f);

        if (_libelle.Length > 0)
        {
            Color couleurLibelle = enErreur ? Theme.Couleurs.Erreur : _focus ? Theme.Couleurs.Principale : Theme.Couleurs.SurSurfaceAttenue;
            TextRenderer.DrawText(dessin, _libelle, Typographie.CorpsPetit, new Rectangle(4, 0, Width - 8, HauteurLibelle),
                couleurLibelle, TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
        }

        // The clock is drawn 24 px wide inside the 30 px zone that SurLeBouton tests.
        RectangleF zoneBouton = new(Width - LargeurIcone, HauteurLibelle, 24f, Height - HauteurLibelle);
        DessinerHorloge(dessin, zoneBouton, _survoleBouton ? Theme.Couleurs.Principale : Theme.Couleurs.SurSurfaceAttenue);
        base.OnPaint(e);
    }

    /// <summary>Horloge au trait fin : un cadran et deux aiguilles.</summary>
    private static void DessinerHorloge(Graphics dessin, RectangleF zone, Color couleur)
    {
        // The diameter is two thirds of the smaller side. The hands, 0.28 and 0.22 of it, point to
        // twelve and to three.
        float diametre = Math.Min(zone.Width, zone.Height) * 0.66f;
        float x = zone.X + (zone.Width - diametre) / 2;
        float y = zone.Y + (zone.Height - diametre) / 2;
        RectangleF disque = new(x, y, diametre, diametre);
        PointF centre = new(disque.X + diametre / 2, disque.Y + diametre / 2);
        using Pen trait = new(couleur, 1.4f)
        {
            StartCap = System.Drawing.Drawing2D.LineCap.Round,
            EndCap = System.Drawing.Drawing2D.LineCap.Round,
        };
        dessin.DrawEllipse(trait, disque);
        dessin.DrawLine(trait, centre, new PointF(centre.X, centre.Y - diametre * 0.28f));
        dessin.DrawLine(trait, centre, new PointF(centre.X + diametre * 0.22f, centre.Y));
    }

    /// <summary>Nombre de chiffres de chaque segment : heures, puis minutes.</summary>
    private static readonly int[] LargeursSegments = [2, 2];

    /// <summary>Premier chiffre le plus grand qui laisse la place à un second dans le segment.</summary>
    private static readonly int[] PremierChiffreMax = [2, 9];
}

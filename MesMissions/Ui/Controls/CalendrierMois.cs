using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using MesMissions.Core;

namespace MesMissions.Ui.Controls;

/// <summary>
/// Le calendrier de l'application. Replié, c'est un petit calendrier avec ses
/// flèches ; étendu, une grille où s'empilent les éléments de chaque jour.
///
/// Son apparence — donc sa taille — se choisit : un mois (le calendrier «
/// tout entier »), une semaine, ou deux semaines.
/// </summary>
public class CalendrierMois : Control, IControleTheme
{
    private const int Colonnes = 7;
    private const int LignesMois = 6;

    /// <summary>Hauteur prise par l'en-tête (mois, année, flèches).</summary>
    private const int HauteurEntete = 34;
    /// <summary>Hauteur des noms des jours de la semaine.</summary>
    private const int HauteurJoursSemaine = 22;
    /// <summary>Côté d'une case repliée.</summary>
    private const int CoteCase = 30;
    /// <summary>Marge autour de la grille.</summary>
    private const int Marge = 6;
    /// <summary>Numéro du jour, dans une case étendue.</summary>
    private const int HauteurNumero = 23;
    private const int EcartTotal = 8;

    private DateTime _ancre = DateTime.Today;
    private DateTime? _selection;
    private DateTime? _survolee;
    private readonly List<ElementCalendrier> _elements = [];
    private bool _etendu;
    private ModeCalendrier _mode = ModeCalendrier.Mois;
    private bool _commencerSemainePrecedente;
    private ElementCalendrier? _elementSelectionne;
    private ElementCalendrier? _bulleAffichee;
    private readonly ToolTip _bulles = new();

    /// <summary>Respiration entre deux éléments posés sur un même jour.</summary>
    private const int RespirationBande = 3;

    /// <summary>
    /// Ligne ajoutée à chaque élément posé, en vue d'une semaine.
    /// </summary>
    private const int LignesEnPlusUneSemaine = 1;

    /// <summary>
    /// These fonts are one point larger than their base and are shared by every instance.
    /// </summary>
    private static readonly Font PoliceNumero = new(Typographie.CorpsPetit.FontFamily,
        Typographie.CorpsPetit.SizeInPoints + 1f, Typographie.CorpsPetit.Style, GraphicsUnit.Point);
    private static readonly Font PoliceNumeroAujourdhui = new(Typographie.Libelle.FontFamily,
        Typographie.Libelle.SizeInPoints + 1f, Typographie.Libelle.Style, GraphicsUnit.Point);
    private static readonly Font PoliceTotal = Typographie.CorpsPetit;
    private static readonly CultureInfo Fr = CultureInfo.GetCultureInfo("fr-FR");

    public CalendrierMois()
    {
        // Double buffering avoids flicker. ResizeRedraw is needed because case sizes derive from
        // Width and Height.
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint
            | ControlStyles.ResizeRedraw, true);
        // These are the folded dimensions in month mode. Width is 7 × 30 + 2 × 6 = 222. Height is
        // 6 + 34 + 22 + 6 × 30 + 6 = 248.
        Size = new Size(222, 248);
        Cursor = Cursors.Hand;
    }

    /// <summary>Levé au clic sur une case.</summary>
    public event EventHandler<DateTime>? DateChoisie;

    /// <summary>
    /// Un élément du calendrier a été choisi.
    /// </summary>
    public event EventHandler<ElementCalendrier>? ElementChoisi;

    /// <summary>Levé au clic droit sur une case, en mode étendu.</summary>
    public event EventHandler<MenuCalendrier>? MenuDemande;

    /// <summary>Levé sur le double-clic d'un élément, en mode étendu.</summary>
    public event EventHandler<ElementCalendrier>? ElementActive;

    /// <summary>Levé sur le double-clic d'un jour vide, en mode étendu.</summary>
    public event EventHandler<DateTime>? JourActive;

    /// <summary>
    /// La période ou le mode d'affichage ont changé.
    /// </summary>
    public event EventHandler? MoisModifie;

    /// <summary>
    /// Vrai pour la grille étendue, faux pour le petit calendrier replié.
    /// </summary>
    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool Etendu
    {
        get => _etendu;
        set
        {
            if (_etendu == value) return;
            _etendu = value;
            // Expanding or folding leaves the period unchanged, so no MoisModifie is raised.
            Invalidate();
        }
    }

    /// <summary>
    /// L'apparence du calendrier : le mois entier, une semaine, ou deux.
    /// </summary>
    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public ModeCalendrier Mode
    {
        get => _mode;
        set
        {
            if (_mode == value) return;
            _mode = value;
            Invalidate();
            // Changing the mode changes the period length, so listeners are told to reload.
            MoisModifie?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>Premier jour du mois affiché.</summary>
    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public DateTime MoisAffiche => PremierDuMois(_ancre);

    /// <summary>Premier jour de la période affichée.</summary>
    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public DateTime DebutPeriode => PremierJourAffiche;

    /// <summary>Dernier jour de la période affichée.</summary>
    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public DateTime FinPeriode => PremierJourAffiche.AddDays(NbLignes * 7 - 1);

    /// <summary>
    /// Texte de l'en-tête : novembre 2025, ou les dates de la semaine affichée.
    /// </summary>
    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public string LibellePeriode
    {
        get
        {
            if (_mode == ModeCalendrier.Mois)
                return Fr.TextInfo.ToTitleCase(MoisAffiche.ToString("MMMM yyyy", Fr));

            DateTime debut = DebutPeriode;
            DateTime fin = FinPeriode;
            // The year is appended only when the period spans two years.
            string annee = debut.Year == fin.Year ? "" : $" {fin.Year}";

            // A single month name is shown when both ends fall in the same month.
            return debut.Month == fin.Month
                ? $"{debut.Day} – {fin.Day} {fin.ToString("MMM", Fr)}{annee}"
                : $"{debut.ToString("d MMM", Fr)} – {fin.ToString("d MMM", Fr)}{annee}";
        }
    }

    /// <summary>
    /// En vue de deux semaines, fait démarrer la période à la semaine qui
    /// précède celle de la date affichée.
    /// </summary>
    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool CommencerSemainePrecedente
    {
        get => _commencerSemainePrecedente;
        set
        {
            if (_commencerSemainePrecedente == value) return;
            _commencerSemainePrecedente = value;
            Invalidate();
            // Only the two-week view depends on this flag, so only then does the period move.
            if (_mode == ModeCalendrier.DeuxSemaines) MoisModifie?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>La date choisie, s'il y en a une.</summary>
    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public DateTime? Selection => _selection;

    /// <summary>
    /// L'élément du calendrier sélectionné d'un clic. Il est mis en exergue.
    /// </summary>
    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public ElementCalendrier? ElementSelectionne => _elementSelectionne;

    /// <summary>Renouvelle les éléments de la période affichée.</summary>
    public void DefinirElements(IEnumerable<ElementCalendrier> elements)
    {
        _elements.Clear();
        _elements.AddRange(elements);
        // The previous selection may point to an instance that is no longer in the list.
        _elementSelectionne = null;
        Invalidate();
    }

    /// <summary>
    /// Sélectionne l'élément qui correspond, et fait afficher sa date. Renvoie
    /// l'élément trouvé, s'il y en a un.
    /// </summary>
    public ElementCalendrier? SelectionnerElement(Func<ElementCalendrier, bool> correspond)
    {
        ElementCalendrier? element = _elements.FirstOrDefault(correspond);
        if (element is null)
        {
            _elementSelectionne = null;
            Invalidate();
            return null;
        }

        Afficher(element.Date);
        // The lookup runs again after Afficher, because a MoisModifie handler may have replaced
        // _elements through DefinirElements. The lookup then returns the new instance, or falls
        // back to the one first found. It must come after Afficher, which clears the selected
        // element.
        _elementSelectionne = _elements.FirstOrDefault(correspond) ?? element;
        Invalidate();
        return _elementSelectionne;
    }

    /// <summary>
    /// Fait afficher un jour donné, et le sélectionne.
    /// </summary>
    public void Afficher(DateTime date)
    {
        // The start is captured before the anchor moves, so that MoisModifie is raised only when
        // the visible period really changes.
        DateTime debutAvant = DebutPeriode;
        _selection = date.Date;
        _elementSelectionne = null;
        _ancre = date.Date;
        Invalidate();
        if (DebutPeriode != debutAvant) MoisModifie?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Période précédente ou suivante — au clic sur les flèches.</summary>
    public void DecalerPeriode(int pas)
    {
        // In month mode the anchor is snapped to day 1 so that AddMonths never clamps. Otherwise
        // 31 January + 1 month gives 28 February, and the next step would drift to 28 March. Week
        // modes move by whole weeks.
        _ancre = _mode == ModeCalendrier.Mois
            ? PremierDuMois(_ancre.AddMonths(pas))
            : _ancre.AddDays(7 * pas);
        Invalidate();
        // Always raised, since the period always moves.
        MoisModifie?.Invoke(this, EventArgs.Empty);
    }

    private static DateTime PremierDuMois(DateTime date) => new(date.Year, date.Month, 1);

    public bool ThemerLesEnfants => false;

    public void RafraichirTheme() => Invalidate();

    /// <summary>
    /// Nombre de lignes de la période affichée : un mois, ou les jours de la
    /// semaine — deux, si le calendrier en montre deux.
    /// </summary>
    private int NbLignes => _mode switch
    {
        ModeCalendrier.DeuxSemaines => 2,
        ModeCalendrier.Mois => LignesMois,
        _ => 1
    };

    /// <summary>
    /// Vue par semaines : une ou deux rangées de jours. Autrement, le mois
    /// entier, avec ses six rangées.
    /// </summary>
    private bool ParSemaines => _mode != ModeCalendrier.Mois;

    /// <summary>
    /// Premier jour de la période affichée — affichage et clics utilisent la
    /// même boussole, sans quoi toute la grille se décale d'un cran.
    /// </summary>
    private DateTime PremierJourAffiche
        => ParSemaines
            ? Lundi(_ancre).AddDays(ReculeDUneSemaine ? -7 : 0)
            : Lundi(MoisAffiche);

    /// <summary>
    /// En vue de deux semaines, la période peut démarrer à la semaine précédente.
    /// </summary>
    private bool ReculeDUneSemaine => _commencerSemainePrecedente
        && _mode == ModeCalendrier.DeuxSemaines;

    /// <summary>
    /// Maps DayOfWeek to days since Monday: Sunday (0) gives 6, Monday (1) gives 0. A Wednesday (3)
    /// gives (3 + 6) % 7 = 2, so it goes back two days.
    /// </summary>
    private static DateTime Lundi(DateTime date)
        => date.Date.AddDays(-(((int)date.DayOfWeek + 6) % 7));

    /// <summary>Espace pris par l'en-tête et les jours de la semaine.</summary>
    private int HautGrille => Marge + (_etendu ? 0 : HauteurEntete) + HauteurJoursSemaine;

    /// <summary>
    /// Integer division leaves the remainder unused at the right. At 222 px wide expanded: (222 −
    /// 12) / 7 = 30.
    /// </summary>
    private int LargeurCase => _etendu ? (Width - 2 * Marge) / Colonnes : CoteCase;

    /// <summary>
    /// Integer division leaves the remainder unused at the bottom. At 248 px high in expanded month
    /// mode: (248 − 28 − 6) / 6 = 35.
    /// </summary>
    private int HauteurCase => _etendu ? (Height - HautGrille - Marge) / NbLignes : CoteCase;

    /// <summary>Zone d'une case de la grille.</summary>
    private Rectangle ZoneCase(int ligne, int colonne)
        => new(Marge + colonne * LargeurCase, HautGrille + ligne * HauteurCase, LargeurCase, HauteurCase);

    /// <summary>Zone de la flèche « période précédente », dans l'en-tête.</summary>
    private Rectangle ZonePrecedent => new(Marge, Marge, 28, CoteCase);

    /// <summary>Zone de la flèche « période suivante », dans l'en-tête.</summary>
    private Rectangle ZoneSuivant => new(Width - Marge - 28, Marge, 28, CoteCase);

    /// <summary>Date de la case sous un point cliqué.</summary>
    private DateTime? DateSous(Point position)
    {
        // Returns null for points in the header, the weekday names or the margins.
        for (int ligne = 0; ligne < NbLignes; ligne++)
        for (int colonne = 0; colonne < Colonnes; colonne++)
        {
            if (ZoneCase(ligne, colonne).Contains(position))
            {
                // The day offset is row × 7 + column, so row 2, column 3 is 17 days after the
                // first shown day.
                return PremierJourAffiche.AddDays(ligne * Colonnes + colonne);
            }
        }

        return null;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        DateTime? survolee = DateSous(e.Location);
        if (survolee != _survolee)
        {
            _survolee = survolee;
            Invalidate();
        }

        if (_etendu) AfficherBulle(ElementSous(e.Location));

        base.OnMouseMove(e);
    }

    private void AfficherBulle(ElementCalendrier? element)
    {
        // The tooltip is reset only when the hovered element changes, not on every mouse move.
        if (ReferenceEquals(element, _bulleAffichee)) return;

        _bulleAffichee = element;
        _bulles.SetToolTip(this, element?.InfoBulle ?? "");
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        _survolee = null;
        Invalidate();
        base.OnMouseLeave(e);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        // The arrows exist only in folded mode, since the header is not drawn when expanded.
        if (!_etendu)
        {
            // A click on an arrow returns early. It selects no date and skips base.OnMouseDown.
            if (ZonePrecedent.Contains(e.Location)) { DecalerPeriode(-1); return; }
            if (ZoneSuivant.Contains(e.Location))   { DecalerPeriode(+1); return; }
        }

        DateTime? date = DateSous(e.Location);
        if (date != null)
        {
            _selection = date;
            // Folded cases have no bands, so no element can be selected there.
            _elementSelectionne = _etendu ? ElementSous(e.Location) : null;
            Invalidate();
            DateChoisie?.Invoke(this, date.Value);
            // Raised on every click in expanded mode. Handlers receive null when the click falls
            // on the case outside any band.
            if (_etendu) ElementChoisi?.Invoke(this, _elementSelectionne!);
            if (_etendu && e.Button == MouseButtons.Right)
            {
                // The selection and DateChoisie are already updated at this point, so the menu
                // request carries the element just clicked, or null.
                MenuDemande?.Invoke(this, new MenuCalendrier(_elementSelectionne, e.Location));
            }
        }

        base.OnMouseDown(e);
    }

    protected override void OnMouseDoubleClick(MouseEventArgs e)
    {
        if (_etendu)
        {
            ElementCalendrier? element = ElementSous(e.Location);
            // A band under the cursor takes precedence over the day itself.
            if (element != null) ElementActive?.Invoke(this, element);
            else if (DateSous(e.Location) is { } date) JourActive?.Invoke(this, date);
        }

        base.OnMouseDoubleClick(e);
    }

    /// <summary>
    /// Élément du calendrier posé sous un point — une même case en compte
    /// plusieurs, empilés.
    /// </summary>
    private ElementCalendrier? ElementSous(Point position)
    {
        DateTime? date = DateSous(position);
        if (date == null) return null;

        Rectangle? zone = ZoneDe(date.Value);
        if (zone == null) return null;

        // When no band contains the point, FirstOrDefault returns the default tuple, whose Item1
        // is null.
        return BandesDu(date.Value, zone.Value)
            .FirstOrDefault(bande => bande.Zone.Contains(position))
            .Item1;
    }

    /// <summary>Zone — l'entièreté — prise par un jour affiché, ou null s'il n'y est pas.</summary>
    private Rectangle? ZoneDe(DateTime date)
    {
        // Only offsets 0 to NbLignes × 7 − 1 are on screen, for example 0 to 13 in two-week mode.
        int position = (date.Date - PremierJourAffiche).Days;
        if (position < 0 || position >= NbLignes * 7) return null;
        return ZoneCase(position / 7, position % 7);
    }

    /// <summary>Total des heures d'un jour.</summary>
    public decimal TotalHeures(DateTime date) => ElementsDu(date).Sum(e => e.Heures);

    /// <summary>
    /// Only the calendar day is compared, so the times of elements are ignored.
    /// </summary>
    private IEnumerable<ElementCalendrier> ElementsDu(DateTime date)
        => _elements.Where(e => e.Date.Date == date.Date);

    protected override void OnPaint(PaintEventArgs e)
    {
        Dessin.PreparerRendu(e.Graphics);

        Palette couleurs = Theme.Couleurs;
        e.Graphics.Clear(_etendu ? couleurs.Surface : couleurs.SurfaceMoyenne);

        // The header is drawn only when folded, matching HautGrille, which drops HauteurEntete
        // when expanded.
        if (!_etendu) DessinerEntete(e.Graphics);
        DessinerJoursSemaine(e.Graphics);

        if (_etendu) DessinerGrilleEtendue(e.Graphics);
        else DessinerGrille(e.Graphics);
    }

    private void DessinerEntete(Graphics graphiques)
    {
        Palette couleurs = Theme.Couleurs;

        TextRenderer.DrawText(graphiques, LibellePeriode, Typographie.TitrePetit,
            new Rectangle(0, Marge, Width, CoteCase), couleurs.SurSurface,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);

        DessinerFleche(graphiques, ZonePrecedent, couleurs.SurSurfaceAttenue, versLaGauche: true);
        DessinerFleche(graphiques, ZoneSuivant, couleurs.SurSurfaceAttenue, versLaGauche: false);
    }

    /// <summary>Petite flèche dessinée en deux traits.</summary>
    private static void DessinerFleche(Graphics graphiques, Rectangle zone, Color couleur, bool versLaGauche)
    {
        // The chevron is 5 px wide and 10 px tall, centred in its zone.
        var centre = new PointF(zone.X + zone.Width / 2f, zone.Y + zone.Height / 2f);
        int sens = versLaGauche ? -1 : 1;

        using var trait = new Pen(couleur, 1.8f)
        {
            StartCap = System.Drawing.Drawing2D.LineCap.Round,
            EndCap = System.Drawing.Drawing2D.LineCap.Round,
            LineJoin = System.Drawing.Drawing2D.LineJoin.Round
        };

        graphiques.DrawLines(trait,
        [
            new PointF(centre.X - sens * 2.5f, centre.Y - 5f),
            new PointF(centre.X + sens * 2.5f, centre.Y),
            new PointF(centre.X - sens * 2.5f, centre.Y + 5f)
        ]);
    }

    private void DessinerJoursSemaine(Graphics graphiques)
    {
        Palette couleurs = Theme.Couleurs;
        // The names start on Monday, matching the columns built from Lundi.
        string[] jours = _etendu
            ? ["lundi", "mardi", "mercredi", "jeudi", "vendredi", "samedi", "dimanche"]
            : ["lun", "mar", "mer", "jeu", "ven", "sam", "dim"];

        for (int jour = 0; jour < Colonnes; jour++)
        {
            // The weekday row sits just above the grid, whatever HautGrille includes.
            var zone = new Rectangle(Marge + jour * LargeurCase, HautGrille - HauteurJoursSemaine,
                LargeurCase, HauteurJoursSemaine);
            TextRenderer.DrawText(graphiques, jours[jour], Typographie.CorpsPetit, zone,
                couleurs.SurSurfaceAttenue,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }
    }

    /// <summary>Grille étendue : chiffre en haut, éléments empilés dessous.</summary>
    private void DessinerGrilleEtendue(Graphics graphiques)
    {
        Palette couleurs = Theme.Couleurs;
        DateTime premier = PremierJourAffiche;
        DateTime aujourdHui = DateTime.Today;
        int hauteurLigne = Typographie.CorpsPetit.Height + 2;

        for (int ligne = 0; ligne < NbLignes; ligne++)
        for (int colonne = 0; colonne < Colonnes; colonne++)
        {
            DateTime date = premier.AddDays(ligne * Colonnes + colonne);
            Rectangle zone = ZoneCase(ligne, colonne);

            // Only month mode dims days of other months. Week views that cross a month boundary
            // keep the normal colours.
            bool horsMois = _mode == ModeCalendrier.Mois && date.Month != MoisAffiche.Month;
            bool estJourRepos = OutilsDate.EstWeekEnd(date) || OutilsDate.EstFerie(date);

            using (var fond = new SolidBrush(horsMois ? couleurs.SurfaceBasse
                : estJourRepos ? couleurs.SurfaceMoyenne : couleurs.Surface))
            {
                graphiques.FillRectangle(fond, zone);
            }

            using (var liseré = new Pen(couleurs.ContourLeger))
            {
                graphiques.DrawRectangle(liseré, zone);
            }

            // _selection always holds a date without a time, and so do the case dates, so plain
            // equality is enough.
            if (date == _selection)
                Dessin.TracerArrondi(graphiques, zone, 2f, couleurs.Principale, 2f);

            Color couleurDate = horsMois ? couleurs.SurSurfaceAttenue : couleurs.SurSurface;
            Font police = date == aujourdHui ? PoliceNumeroAujourdhui : PoliceNumero;
            string numero = date.Day.ToString(Fr);
            var zoneNumero = new Rectangle(zone.X, zone.Y + 2, zone.Width - 6, HauteurNumero);
            TextRenderer.DrawText(graphiques, numero, police,
                zoneNumero,
                date == aujourdHui ? couleurs.Principale : couleurDate,
                TextFormatFlags.Right | TextFormatFlags.VerticalCenter);

            decimal total = TotalHeures(date);
            if (total > 0)
            {
                // The day number is measured so that the hours total stops 8 px before it. The
                // total is cut with an ellipsis instead of overlapping the number.
                int largeurChiffre = TextRenderer.MeasureText(graphiques, numero, police,
                    Size.Empty, TextFormatFlags.NoPadding).Width;
                TextRenderer.DrawText(graphiques, Libelles.Heures(total), PoliceTotal,
                    new Rectangle(zone.X + 4, zoneNumero.Y, zoneNumero.Width - 4 - largeurChiffre - 8, zoneNumero.Height),
                    couleurDate,
                    TextFormatFlags.Left | TextFormatFlags.VerticalCenter
                    | TextFormatFlags.EndEllipsis);
            }

            foreach ((ElementCalendrier element, Rectangle bande) in BandesDu(date, zone))
            {
                // Estompé, seul le bord prend la teinte de l'élément.
                if (element.Estompe)
                    Dessin.TracerArrondi(graphiques, bande, 4f, element.Couleur, 1f);
                else
                    Dessin.RemplirArrondi(graphiques, bande, 4f, element.Couleur);

                if (ReferenceEquals(element, _elementSelectionne))
                    Dessin.TracerArrondi(graphiques, Rectangle.Inflate(bande, 1, 1), 5f,
                        couleurs.SurSurface, 1.6f);

                DessinerContenu(graphiques, element, bande, hauteurLigne);
            }

            // This recomputes the same layout as the loop above, so the count matches the bands
            // drawn.
            int nonPoses = NonPoses(date, zone);
            if (nonPoses > 0)
            {
                TextRenderer.DrawText(graphiques, $"+{nonPoses}", Typographie.CorpsPetit,
                    new Rectangle(zone.X + 3, zone.Bottom - hauteurLigne,
                        zone.Width - 6, hauteurLigne),
                    couleurs.SurSurfaceAttenue,
                    TextFormatFlags.Right | TextFormatFlags.VerticalCenter);
            }
        }
    }

    /// <summary>
    /// Nombre de lignes que prend la représentation d'un élément : son libellé,
    /// suivi du détail quand il y en a un. Seules les bandes des semaines ont un
    /// détail à montrer.
    /// </summary>
    private int NbLignesDe(ElementCalendrier element)
        => 1 + (ParSemaines && element.Details is { Count: > 0 } details ? details.Count : 0);

    /// <summary>
    /// This is the same value as hauteurLigne in DessinerGrilleEtendue. The painting and the
    /// hit-testing must agree on it.
    /// </summary>
    private static int HauteurLigneElement => Typographie.CorpsPetit.Height + 2;

    /// <summary>
    /// Hauteur prise par un élément : ses lignes, plus — en vue d'une semaine —
    /// une ligne de plus.
    /// </summary>
    private int HauteurBande(ElementCalendrier element)
    {
        int lignes = NbLignesDe(element);
        // The extra line applies only to the single-week view, not to the two-week one.
        int titreDuJour = _mode == ModeCalendrier.Semaine ? LignesEnPlusUneSemaine : 0;
        // For example, with a line height of 17, an element with two details in one-week mode
        // takes 17 × (3 + 1) + 3 = 71 px.
        return HauteurLigneElement * (lignes + titreDuJour) + RespirationBande;
    }

    /// <summary>
    /// Bandes posées dans une case, dans l'ordre d'affichage, avec leur zone.
    /// Garde le nombre d'éléments posés sur celui que calcule
    /// <see cref="NonPoses"/>.
    /// </summary>
    private List<(ElementCalendrier Element, Rectangle Zone)> BandesDu(DateTime date, Rectangle zone)
    {
        var elements = ElementsDu(date).ToList();
        var bandes = new List<(ElementCalendrier, Rectangle)>();

        int y = zone.Y + HauteurNumero;
        int hauteurLigne = HauteurLigneElement;

        foreach (ElementCalendrier element in elements)
        {
            int hauteur = HauteurBande(element);
            // The bottom line of the case is kept free for the "+n" label while at least one
            // element follows this one. The last element may use the case down to its bottom edge.
            int limite = zone.Bottom - (bandes.Count < elements.Count - 1 ? hauteurLigne : 0);

            // Stops at the first element that does not fit, and does not try smaller ones after
            // it. The shown bands are therefore always the first ones of the day, which is what
            // lets NonPoses work as a plain difference of counts.
            if (y + hauteur > limite) break;

            // The band is inset 3 px on each side and is 2 px shorter than its step, which leaves
            // a gap before the next band.
            bandes.Add((element, new Rectangle(zone.X + 3, y, zone.Width - 6, hauteur - 2)));
            y += hauteur;
        }

        return bandes;
    }

    /// <summary>Éléments posés mais pas montrés, faute de place.</summary>
    private int NonPoses(DateTime date, Rectangle zone)
        => ElementsDu(date).Count() - BandesDu(date, zone).Count;

    /// <summary>
    /// Libellé d'un élément sur sa bande, suivi de ses détails d'une couleur
    /// plus douce.
    /// </summary>
    private void DessinerContenu(Graphics graphiques, ElementCalendrier element, Rectangle bande, int hauteurLigne)
    {
        Color couleur = element.Estompe ? Theme.Couleurs.SurSurfaceAttenue
            : Palette.TexteLisible(element.Couleur);
        int nbLignes = NbLignesDe(element);

        TextRenderer.DrawText(graphiques, element.Libelle, Typographie.CorpsPetit,
            new Rectangle(bande.X + 4, HautDuTexte(bande, nbLignes, hauteurLigne),
                bande.Width - 8, hauteurLigne),
            couleur, TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis
            | TextFormatFlags.NoPrefix);

        // A single line means no details are shown, which is always the case in month mode.
        if (nbLignes == 1 || element.Details is null) return;

        Color couleurDetail = element.Estompe ? Theme.Couleurs.SurSurfaceAttenue
            : Palette.Melanger(element.Couleur, couleur, 0.75);
        // The details start one line below the label, and the block is centred as a whole.
        int y = HautDuTexte(bande, nbLignes, hauteurLigne) + hauteurLigne;

        foreach (string detail in element.Details)
        {
            TextRenderer.DrawText(graphiques, detail, Typographie.CorpsPetit,
                new Rectangle(bande.X + 4, y, bande.Width - 8, hauteurLigne),
                couleurDetail, TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis
                | TextFormatFlags.NoPrefix);
            y += hauteurLigne;
        }
    }

    /// <summary>
    /// Haut du texte d'une bande, centré verticalement s'il tient dans sa zone.
    /// </summary>
    private static int HautDuTexte(Rectangle bande, int lignes, int hauteurLigne)
        => bande.Y + Math.Max(0, (bande.Height - lignes * hauteurLigne) / 2);

    /// <summary>Vue repliée : une case par jour, le jour choisi en évidence.</summary>
    private void DessinerGrille(Graphics graphiques)
    {
        Palette couleurs = Theme.Couleurs;
        DateTime premier = PremierJourAffiche;
        DateTime aujourdHui = DateTime.Today;

        for (int ligne = 0; ligne < NbLignes; ligne++)
        for (int colonne = 0; colonne < Colonnes; colonne++)
        {
            DateTime date = premier.AddDays(ligne * Colonnes + colonne);
            Rectangle zone = ZoneCase(ligne, colonne);

            Color couleurTexte = _mode == ModeCalendrier.Mois && date.Month != MoisAffiche.Month
                ? couleurs.SurSurfaceAttenue : couleurs.SurSurface;

            if (date == _selection)
            {
                Dessin.RemplirArrondi(graphiques, zone, 15f, couleurs.Principale);
                couleurTexte = couleurs.SurPrincipale;
            }
            else if (date == _survolee)
            {
                Dessin.RemplirArrondi(graphiques, zone, 15f, couleurs.ConteneurPrincipal);
                couleurTexte = couleurs.SurConteneurPrincipal;
            }
            else if (date == aujourdHui)
            {
                Dessin.TracerArrondi(graphiques, zone, 15f, couleurs.Principale, 1.5f);
            }

            TextRenderer.DrawText(graphiques, date.Day.ToString(Fr), Typographie.Corps, zone,
                couleurTexte,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }
    }
}

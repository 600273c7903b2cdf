/*
 * Paints a resource schedule as a custom control: a header of day labels, one row per resource
 * with three text lines on the left, and rounded appointment bars per day cell coloured by
 * category. Callers load resources and appointments, then change mode or move between periods;
 * each such change realigns the start date, repaints and raises PeriodeModifiee. Every paint
 * rebuilds the list of bar rectangles that the mouse handlers search, so hit-testing always
 * reflects the last drawn frame. Changing the selection by click or by id repaints and raises
 * SelectionModifiee.
 */
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace MesMissions.Ui.Controls;

/// <summary>Un rendez-vous affiché dans le planning.</summary>
public sealed record RendezVousPlanning(long Id, long IdRessource, DateTime Date, string Titre, string Categorie, string Contenu);

/// <summary>
/// Planning des ressources : une ligne par ressource, une colonne par jour, les rendez-vous
/// s'affichant sous forme de barres de couleur par catégorie. Trois modes (jour, semaine, mois),
/// navigation, sélection d'un rendez-vous, double-clic pour ouvrir soit la fiche du rendez-vous,
/// soit celle de la ressource (en cliquant dans la colonne de gauche).
/// </summary>
public class Planning : Control, IControleTheme
{
    /// <summary>
    /// Width in pixels of the left resource column; the day columns share whatever width remains.
    /// </summary>
    private const int LargeurRessources = 230;
    private const int HauteurEntete = 42;
    /// <summary>
    /// With HauteurRdv 18 and MargeRdv 3, a row of 66 pixels holds (66 - 3) / (18 + 3) = 3 bars per
    /// day cell.
    /// </summary>
    private const int HauteurLigne = 66;
    private const int HauteurRdv = 18;
    private const int MargeRdv = 3;
    /// <summary>
    /// Day labels are formatted in French whatever the user's culture is.
    /// </summary>
    private static readonly CultureInfo Fr = CultureInfo.GetCultureInfo("fr-FR");

    private readonly List<RessourcePlanning> _ressources = [];
    private readonly List<RendezVousPlanning> _rendezVous = [];
    /// <summary>
    /// Rectangle of each drawn bar with its appointment, cleared at the start of every paint and
    /// read by the mouse handlers.
    /// </summary>
    private readonly List<(RectangleF Zone, RendezVousPlanning Rdv)> _zones = [];
    /// <summary>
    /// Maps a category to a colour index, assigned in sorted category order so the same set of
    /// categories gets the same colours whatever the input order.
    /// </summary>
    private readonly Dictionary<string, int> _couleursCategories = new();
    private ModePlanning _mode = ModePlanning.Semaine;
    /// <summary>
    /// Starts on the Monday of the current week, matching the default week mode.
    /// </summary>
    private DateTime _debut = DebutSemaine(DateTime.Today);
    private RendezVousPlanning? _selection;

    public Planning()
    {
        // Double buffering avoids flicker; ResizeRedraw is needed because column widths depend on
        // Width.
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        Dock = DockStyle.Top;
        Height = HauteurEntete + HauteurLigne;
    }

    public event EventHandler<RendezVousPlanning>? SelectionModifiee;

    /// <summary>Un rendez-vous est actionné (double-clic).</summary>
    public event EventHandler<RendezVousPlanning>? RendezVousActive;

    /// <summary>Une ressource est actionnée (double-clic dans la colonne de gauche).</summary>
    public event EventHandler<RessourcePlanning>? RessourceActivee;

    /// <summary>Le mode ou la période affichée a changé.</summary>
    public event EventHandler? PeriodeModifiee;

    [DefaultValue(ModePlanning.Semaine)]
    public ModePlanning Mode
    {
        get => _mode;
        set
        {
            if (_mode == value) return;
            _mode = value;
            // Realigns the start to the new mode's period, so a start inside a month becomes the
            // first of that month when switching to month mode.
            _debut = DebutDeLaPeriode(_debut);
            Invalidate();
            PeriodeModifiee?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>Première date de la période affichée.</summary>
    public DateTime Debut => _debut;

    /// <summary>Dernière date de la période affichée.</summary>
    public DateTime Fin => _debut.AddDays(NbJours - 1);

    public RendezVousPlanning? Selection => _selection;

    public void DefinirRessources(IEnumerable<RessourcePlanning> ressources)
    {
        _ressources.Clear();
        _ressources.AddRange(ressources);
        AjusterHauteur();
        Invalidate();
    }

    public void DefinirRendezVous(IEnumerable<RendezVousPlanning> rendezVous)
    {
        _rendezVous.Clear();
        _rendezVous.AddRange(rendezVous);
        _couleursCategories.Clear();
        // Sorting first makes the indices 0, 1, 2… follow category order; the ContainsKey test
        // keeps the first index for repeated categories.
        foreach (var rdv in _rendezVous.OrderBy(r => r.Categorie))
            if (!_couleursCategories.ContainsKey(rdv.Categorie)) _couleursCategories[rdv.Categorie] = _couleursCategories.Count;
        // The previous selection may not exist in the new list, so it is dropped without raising
        // an event.
        _selection = null;
        Invalidate();
    }

    public void PeriodePrecedente() => Deplacer(-1);
    public void PeriodeSuivante() => Deplacer(1);
    public void Aujourdhui()
    {
        _debut = DebutDeLaPeriode(DateTime.Today);
        Invalidate();
        PeriodeModifiee?.Invoke(this, EventArgs.Empty);
    }

    private void Deplacer(int sens)
    {
        // Moves by one day, one week or one calendar month; the realignment that follows keeps the
        // start on a period boundary.
        _debut = _mode switch
        {
            ModePlanning.Jour => _debut.AddDays(sens),
            ModePlanning.Semaine => _debut.AddDays(7 * sens),
            _ => _debut.AddMonths(sens),
        };
        _debut = DebutDeLaPeriode(_debut);
        Invalidate();
        PeriodeModifiee?.Invoke(this, EventArgs.Empty);
    }

    private DateTime DebutDeLaPeriode(DateTime date) => _mode switch
    {
        ModePlanning.Jour => date.Date,
        ModePlanning.Semaine => DebutSemaine(date),
        _ => new DateTime(date.Year, date.Month, 1),
    };

    private static DateTime DebutSemaine(DateTime date)
    {
        // DayOfWeek counts Sunday as 0, so Sunday gives (0 + 6) % 7 = 6 days back and Monday gives
        // 0: weeks start on Monday.
        var decalage = ((int)date.DayOfWeek + 6) % 7;
        return date.Date.AddDays(-decalage);
    }

    /// <summary>
    /// In month mode the count comes from the month of the start, for example 28 to 31 columns.
    /// </summary>
    public int NbJours => _mode switch
    {
        ModePlanning.Jour => 1,
        ModePlanning.Semaine => 7,
        _ => DateTime.DaysInMonth(_debut.Year, _debut.Month),
    };

    /// <summary>
    /// For a width of 930 in week mode, (930 - 230) / 7 = 100 pixels; the floor of 1 keeps
    /// divisions and rectangles valid when the control is narrower than the resource column.
    /// </summary>
    private float LargeurColonne => Math.Max(1, (float)(Width - LargeurRessources) / NbJours);

    /// <summary>
    /// Always at least one row high even with no resources; three resources give 42 + 3 × 66 + 2 =
    /// 242 pixels.
    /// </summary>
    private void AjusterHauteur() => Height = HauteurEntete + Math.Max(1, _ressources.Count) * HauteurLigne + 2;

    public bool ThemerLesEnfants => false;
    public void RafraichirTheme() => Invalidate();

    protected override void OnMouseDown(MouseEventArgs e)
    {
        var sous = RendezVousSous(e.Location);
        // Records compare by value, so clicking the same bar again raises nothing, while clicking
        // empty space selects null and notifies.
        if (!Equals(sous, _selection))
        {
            _selection = sous;
            Invalidate();
            SelectionModifiee?.Invoke(this, _selection);
        }
        base.OnMouseDown(e);
    }

    protected override void OnMouseDoubleClick(MouseEventArgs e)
    {
        // The left column activates the resource of the row; the day area activates the bar under
        // the cursor, if any.
        if (e.X < LargeurRessources)
        {
            var ressource = RessourceSous(e.Location);
            if (ressource != null) RessourceActivee?.Invoke(this, ressource);
        }
        else
        {
            var rdv = RendezVousSous(e.Location);
            if (rdv != null) RendezVousActive?.Invoke(this, rdv);
        }
        base.OnMouseDoubleClick(e);
    }

    /// <summary>
    /// When nothing matches, FirstOrDefault yields the default tuple whose Rdv is null; zones are
    /// searched in drawing order.
    /// </summary>
    private RendezVousPlanning? RendezVousSous(Point position) => _zones.FirstOrDefault(zone => zone.Zone.Contains(position)).Rdv;

    private RessourcePlanning? RessourceSous(Point position)
    {
        if (position.Y < HauteurEntete) return null;
        // A click at Y = 150 gives (150 - 42) / 66 = 1, the second resource.
        var index = (position.Y - HauteurEntete) / HauteurLigne;
        return index < 0 || index >= _ressources.Count ? null : _ressources[index];
    }

    /// <summary>
    /// An unknown id yields null and so clears the selection.
    /// </summary>
    public void Selectionner(long idRendezVous)
    {
        var rdv = _rendezVous.FirstOrDefault(r => r.Id == idRendezVous);
        if (Equals(rdv, _selection)) return;
        _selection = rdv;
        Invalidate();
        SelectionModifiee?.Invoke(this, _selection);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Dessin.PreparerRendu(e.Graphics);
        e.Graphics.Clear(Theme.Couleurs.Surface);
        // Zones are emptied before drawing so that stale rectangles from a previous period or size
        // cannot be hit.
        _zones.Clear();
        // Order matters: backgrounds first, then grid lines, text and bars on top, and the header
        // last so it covers anything reaching into it.
        DessinerFonds(e.Graphics);
        DessinerLignes(e.Graphics);
        DessinerEntete(e.Graphics);
    }

    private void DessinerFonds(Graphics graphiques)
    {
        var palette = Theme.Couleurs;
        var hauteur = Height;
        for (var i = 0; i < NbJours; i++)
        {
            var date = _debut.AddDays(i);
            var x = LargeurRessources + i * LargeurColonne;
            if (date.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday)
            {
                using var pinceau = new SolidBrush(palette.SurfaceBasse);
                graphiques.FillRectangle(pinceau, x, HauteurEntete, LargeurColonne, hauteur - HauteurEntete);
            }
            // The start has no time part, so each column date is a midnight value directly
            // comparable with Today.
            if (date == DateTime.Today)
            {
                using var stylo = new Pen(palette.Principale, 1.5f);
                graphiques.DrawRectangle(stylo, x, HauteurEntete, LargeurColonne, hauteur - HauteurEntete - 1);
            }
        }
    }

    private void DessinerLignes(Graphics graphiques)
    {
        var palette = Theme.Couleurs;
        using var stylo = new Pen(palette.ContourLeger);
        for (var ligne = 0; ligne < _ressources.Count; ligne++)
        {
            var ressource = _ressources[ligne];
            var haut = HauteurEntete + ligne * HauteurLigne;
            graphiques.DrawLine(stylo, 0, haut, Width, haut);
            var zoneTexte = new Rectangle(10, haut + 6, LargeurRessources - 10, 20);
            TextRenderer.DrawText(graphiques, ressource.Libelle, Typographie.Libelle, zoneTexte, palette.SurSurface, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
            TextRenderer.DrawText(graphiques, ressource.Lieu, Typographie.CorpsPetit, zoneTexte with { Y = haut + 26 }, palette.SurSurfaceAttenue, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
            TextRenderer.DrawText(graphiques, ressource.Origine, Typographie.CorpsPetit, zoneTexte with { Y = haut + 44 }, palette.SurSurfaceAttenue, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);

            DessinerRendezVous(graphiques, ressource, haut);
        }

        // Uses <= to draw NbJours + 1 separators, including the right edge of the last column.
        for (var i = 0; i <= NbJours; i++)
        {
            var x = LargeurRessources + i * LargeurColonne;
            graphiques.DrawLine(stylo, x, HauteurEntete, x, Height);
        }

        using var contourColonne = new Pen(palette.Contour);
        graphiques.DrawLine(contourColonne, LargeurRessources, 0, LargeurRessources, Height);
    }

    private void DessinerRendezVous(Graphics graphiques, RessourcePlanning ressource, int haut)
    {
        // Filters on the date part so appointments at any hour of the first or last displayed day
        // are kept.
        var rdvRessource = _rendezVous.Where(rdv => rdv.IdRessource == ressource.Id
                                                    && rdv.Date.Date >= _debut
                                                    && rdv.Date.Date <= Fin);

        foreach (var groupe in rdvRessource.GroupBy(rdv => rdv.Date.Date))
        {
            // Whole days from the start give the column index, for example 2 for the third day of
            // the week.
            var index = (int)(groupe.Key - _debut).TotalDays;
            var x = LargeurRessources + index * LargeurColonne;
            var parLigne = Math.Max(1, (HauteurLigne - MargeRdv) / (HauteurRdv + MargeRdv));
            var items = groupe.ToList();
            // Only the first parLigne appointments of a day get a bar and a zone; the rest cannot
            // be clicked and are counted below.
            for (var i = 0; i < Math.Min(parLigne, items.Count); i++)
            {
                var rdv = items[i];
                var zone = new RectangleF(x + MargeRdv, haut + MargeRdv + i * (HauteurRdv + MargeRdv), Math.Max(4, LargeurColonne - 2 * MargeRdv), HauteurRdv);
                // A category not yet in the map falls back to index 0, the first series colour.
                var couleur = CouleursSeries.Couleur(_couleursCategories.GetValueOrDefault(rdv.Categorie));
                var selectionne = Equals(rdv, _selection);
                Dessin.RemplirArrondi(graphiques, zone, 4, couleur);
                if (selectionne) Dessin.TracerArrondi(graphiques, zone, 4, Theme.Couleurs.SurSurface, 2);
                // Titles are drawn only on bars wider than 40 pixels, which narrow month columns
                // may not reach.
                if (zone.Width > 40)
                    TextRenderer.DrawText(graphiques, rdv.Titre, Typographie.CorpsPetit, Rectangle.Round(zone), Palette.TexteLisible(couleur), TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
                _zones.Add((zone, rdv));
            }
            // Five appointments on one day give three bars and a "+2" label at the bottom of the
            // cell.
            if (items.Count > parLigne)
            {
                var plus = items.Count - parLigne;
                TextRenderer.DrawText(graphiques, $"+{plus}", Typographie.CorpsPetit, new Rectangle((int)x, haut + HauteurLigne - 16, (int)LargeurColonne, 14), Theme.Couleurs.SurSurfaceAttenue, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            }
        }
    }

    private void DessinerEntete(Graphics graphiques)
    {
        var palette = Theme.Couleurs;
        using (var pinceau = new SolidBrush(palette.SurfaceMoyenne))
            graphiques.FillRectangle(pinceau, 0, 0, Width, HauteurEntete);

        for (var i = 0; i < NbJours; i++)
        {
            var date = _debut.AddDays(i);
            var x = LargeurRessources + i * LargeurColonne;
            // Day mode shows the full title-cased date; columns narrower than 48 pixels show only
            // the day number, otherwise the short day name and number.
            var libelle = _mode switch
            {
                ModePlanning.Jour => Fr.TextInfo.ToTitleCase(date.ToString("dddd d MMMM yyyy", Fr)),
                _ when LargeurColonne < 48 => date.ToString("dd", Fr),
                _ => date.ToString("ddd dd", Fr),
            };
            // Today's label uses the main colour, matching the outline drawn around its column.
            var couleur = date == DateTime.Today ? palette.Principale : palette.SurSurfaceAttenue;
            TextRenderer.DrawText(graphiques, libelle, Typographie.CorpsPetit, new Rectangle((int)x, 0, (int)LargeurColonne, HauteurEntete), couleur, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
        }

        using var stylo = new Pen(palette.Contour);
        graphiques.DrawLine(stylo, 0, HauteurEntete, Width, HauteurEntete);
    }
}

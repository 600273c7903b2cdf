/*
 * Draws a Gantt chart over six months, always starting on the first of a month. Definir loads the
 * tasks and derives the list of rows. OnPaint draws the month lines, then one row per mission with
 * its bars, then the header, and on each paint it refills the list of bar rectangles. Selection,
 * tooltip and double-click activation all hit-test that list, so they follow the last painted
 * geometry. Navigation only moves the start month and repaints, while the control's height follows
 * the number of rows.
 */
using System.Globalization;

namespace MesMissions.Ui.Controls;

/// <summary>Une tâche de la frise : une prévision d'une mission, du début à la fin.</summary>
public sealed record TacheGantt(long IdMission, string Mission, DateTime Debut, DateTime Fin, string InfoBulle);

/// <summary>
/// Frise de Gantt sur le modèle du <see cref="Planning"/> : une ligne par mission, une barre par
/// tâche sur une période de plusieurs mois, avec navigation, sélection (clic) et ouverture
/// (double-clic) de la mission.
/// </summary>
public class FriseGantt : Control, IControleTheme
{
    private const int LargeurLibelles = 230;
    private const int HauteurEntete = 42;
    private const int HauteurLigne = 34;
    private const int MargeBarre = 6;
    /// <summary>Nombre de mois montrés par période.</summary>
    private const int NbMois = 6;
    private static readonly CultureInfo Fr = CultureInfo.GetCultureInfo("fr-FR");

    private readonly List<TacheGantt> _taches = [];
    /// <summary>
    /// Mission ids in row order, one entry per mission.
    /// </summary>
    private readonly List<long> _missions = [];
    /// <summary>
    /// Each drawn bar with its task, in drawing order; rebuilt on every paint and used for all hit
    /// testing.
    /// </summary>
    private readonly List<(RectangleF Zone, TacheGantt Tache)> _zones = [];
    private readonly ToolTip _bulles = new();
    private DateTime _debut = DebutDuMois(DateTime.Today);
    private TacheGantt? _selection;
    /// <summary>
    /// Task whose text the tooltip shows now, so the tooltip is reset only when the hovered task
    /// changes.
    /// </summary>
    private TacheGantt? _bulleAffichee;

    public FriseGantt()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        Dock = DockStyle.Top;
        Height = HauteurEntete + HauteurLigne;
    }

    /// <summary>Une tâche est actionnée (double-clic) : l'id de sa mission.</summary>
    public event EventHandler<long>? TacheActivee;

    /// <summary>La mission de la tâche sélectionnée, 0 sans sélection.</summary>
    public long MissionSelectionnee => _selection?.IdMission ?? 0;

    private DateTime Fin => _debut.AddMonths(NbMois);

    public void Definir(IEnumerable<TacheGantt> taches)
    {
        _taches.Clear();
        _taches.AddRange(taches);
        _missions.Clear();
        // Rows follow each mission's earliest task start: tasks are sorted by start, and each
        // mission id is kept once, at its first occurrence.
        _missions.AddRange(_taches.OrderBy(t => t.Debut).Select(t => t.IdMission).Distinct());
        _selection = null;
        // One row is kept even with no mission so the empty message fits; with 3 missions the
        // height is 42 + 3 × 34 + 2 = 146.
        Height = HauteurEntete + Math.Max(1, _missions.Count) * HauteurLigne + 2;
        Invalidate();
    }

    public void PeriodePrecedente() => Deplacer(-NbMois);
    public void PeriodeSuivante() => Deplacer(NbMois);

    public void Aujourdhui()
    {
        _debut = DebutDuMois(DateTime.Today);
        Invalidate();
    }

    private void Deplacer(int mois)
    {
        _debut = _debut.AddMonths(mois);
        Invalidate();
    }

    private static DateTime DebutDuMois(DateTime date) => new(date.Year, date.Month, 1);

    /// <summary>
    /// Pixels per day across the width right of the labels, floored at 0.1 so positions still
    /// increase on a narrow control; a width of 1330 over a 181-day period gives 1100 / 181 ≈ 6.08.
    /// </summary>
    private float LargeurJour => Math.Max(0.1f, (Width - LargeurLibelles) / (float)(Fin - _debut).Days);

    /// <summary>
    /// The time of day is dropped, so a date maps to the left edge of its day column.
    /// </summary>
    private float X(DateTime date) => LargeurLibelles + (float)(date.Date - _debut).TotalDays * LargeurJour;

    public bool ThemerLesEnfants => false;
    public void RafraichirTheme() => Invalidate();

    /// <summary>
    /// The last matching zone is the bar drawn on top; with no match the default tuple yields a
    /// null task.
    /// </summary>
    private TacheGantt? TacheSous(Point position) => _zones.LastOrDefault(zone => zone.Zone.Contains(position)).Tache;

    private long MissionSous(Point position)
    {
        // The header test below is needed because integer division rounds toward zero: at Y = 30,
        // (30 − 42) / 34 gives row 0 although the point lies in the header.
        int index = (position.Y - HauteurEntete) / HauteurLigne;
        return position.Y < HauteurEntete || index >= _missions.Count ? 0 : _missions[index];
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        var sous = TacheSous(e.Location);
        // Records compare by value; a click on empty space clears the selection, and a repaint
        // happens only when the selection changes.
        if (!Equals(sous, _selection))
        {
            _selection = sous;
            Invalidate();
        }
        base.OnMouseDown(e);
    }

    protected override void OnMouseDoubleClick(MouseEventArgs e)
    {
        // Left of the label column the row decides the mission; elsewhere only a bar does, and 0
        // means nothing was hit, which raises no event.
        long idMission = e.X < LargeurLibelles ? MissionSous(e.Location) : TacheSous(e.Location)?.IdMission ?? 0;
        if (idMission > 0) TacheActivee?.Invoke(this, idMission);
        base.OnMouseDoubleClick(e);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        var sous = TacheSous(e.Location);
        if (!Equals(sous, _bulleAffichee))
        {
            _bulleAffichee = sous;
            // An empty text hides the tooltip once the pointer leaves every bar.
            _bulles.SetToolTip(this, sous?.InfoBulle ?? "");
        }
        base.OnMouseMove(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Dessin.PreparerRendu(e.Graphics);
        e.Graphics.Clear(Theme.Couleurs.Surface);
        // Cleared before the rows are drawn so only bars of this paint can be hit; the header is
        // drawn last, over the grid lines.
        _zones.Clear();
        DessinerFonds(e.Graphics);
        DessinerLignes(e.Graphics);
        DessinerEntete(e.Graphics);
    }

    private void DessinerFonds(Graphics graphiques)
    {
        var palette = Theme.Couleurs;
        using var stylo = new Pen(palette.ContourLeger);
        for (var mois = _debut; mois < Fin; mois = mois.AddMonths(1))
        {
            float x = X(mois);
            graphiques.DrawLine(stylo, x, HauteurEntete, x, Height);
        }
        if (DateTime.Today >= _debut && DateTime.Today < Fin)
        {
            using var aujourdhui = new Pen(palette.Principale, 1.5f);
            // Today's marker sits in the middle of its day column.
            float x = X(DateTime.Today) + LargeurJour / 2f;
            graphiques.DrawLine(aujourdhui, x, HauteurEntete, x, Height);
        }
    }

    private void DessinerLignes(Graphics graphiques)
    {
        var palette = Theme.Couleurs;
        using var stylo = new Pen(palette.ContourLeger);
        for (int ligne = 0; ligne < _missions.Count; ligne++)
        {
            long idMission = _missions[ligne];
            int haut = HauteurEntete + ligne * HauteurLigne;
            var taches = _taches.Where(t => t.IdMission == idMission).ToList();
            graphiques.DrawLine(stylo, 0, haut + HauteurLigne, Width, haut + HauteurLigne);
            // Every id in _missions comes from at least one task, so this list is never empty
            // here.
            TextRenderer.DrawText(graphiques, taches[0].Mission, Typographie.Libelle,
                new Rectangle(10, haut, LargeurLibelles - 14, HauteurLigne), palette.SurSurface,
                TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);

            Color couleur = CouleursSeries.Couleur(ligne);
            // Only tasks overlapping the period are drawn, and each bar is cut to the period.
            foreach (var tache in taches.Where(t => t.Fin.Date >= _debut && t.Debut.Date < Fin))
            {
                DateTime debut = tache.Debut.Date < _debut ? _debut : tache.Debut.Date;
                // The end is exclusive: one day is added to the task's last day so a single-day
                // task spans one day width, and a task running past the period stops at its end.
                DateTime fin = tache.Fin.Date >= Fin ? Fin : tache.Fin.Date.AddDays(1);
                // Bars are at least 4 pixels wide so very short tasks stay visible and clickable.
                var zone = new RectangleF(X(debut), haut + MargeBarre, Math.Max(4f, X(fin) - X(debut)), HauteurLigne - 2 * MargeBarre);
                Dessin.RemplirArrondi(graphiques, zone, 4f, couleur);
                if (Equals(tache, _selection)) Dessin.TracerArrondi(graphiques, zone, 4f, palette.SurSurface, 2f);
                // Dates are written inside a bar only when it is wider than 60 pixels.
                if (zone.Width > 60)
                    TextRenderer.DrawText(graphiques, $"{tache.Debut:dd/MM} → {tache.Fin:dd/MM}", Typographie.CorpsPetit,
                        Rectangle.Round(zone), Palette.TexteLisible(couleur),
                        TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter);
                _zones.Add((zone, tache));
            }
        }
        if (_missions.Count == 0)
            TextRenderer.DrawText(graphiques, "Aucune prévision", Typographie.Corps,
                new Rectangle(0, HauteurEntete, Width, HauteurLigne), palette.SurSurfaceAttenue,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);

        using var contour = new Pen(palette.Contour);
        graphiques.DrawLine(contour, LargeurLibelles, 0, LargeurLibelles, Height);
    }

    private void DessinerEntete(Graphics graphiques)
    {
        var palette = Theme.Couleurs;
        using (var pinceau = new SolidBrush(palette.SurfaceMoyenne))
            graphiques.FillRectangle(pinceau, 0, 0, Width, HauteurEntete);
        TextRenderer.DrawText(graphiques, "Mission", Typographie.Libelle,
            new Rectangle(10, 0, LargeurLibelles - 14, HauteurEntete), palette.SurSurfaceAttenue,
            TextFormatFlags.VerticalCenter);
        for (var mois = _debut; mois < Fin; mois = mois.AddMonths(1))
        {
            float x = X(mois);
            string libelle = Fr.TextInfo.ToTitleCase(mois.ToString("MMMM yyyy", Fr));
            // The current month's label takes the accent colour.
            Color couleur = mois == DebutDuMois(DateTime.Today) ? palette.Principale : palette.SurSurfaceAttenue;
            // Each label spans from its month start to the next, so months of different lengths
            // get different widths.
            TextRenderer.DrawText(graphiques, libelle, Typographie.CorpsPetit,
                new Rectangle((int)x, 0, (int)(X(mois.AddMonths(1)) - x), HauteurEntete), couleur,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
        }
        using var stylo = new Pen(palette.Contour);
        graphiques.DrawLine(stylo, 0, HauteurEntete, Width, HauteurEntete);
    }
}

/*
 * Builds a statistics window that reads every mission, drops those the status filter excludes, and
 * feeds grouped counts to four ring charts and one monthly histogram. On Load, the status list is
 * filled and set to "-" before the first Recharger, because Recharger reads the filter's code.
 * Recharger refreshes the origin and activity label dictionaries, filters the missions, then hands
 * the same list to the three tab loaders and writes a count into the status label. The
 * Réinitialiser and Rafraîchir buttons both end by calling Recharger.
 */
using MesMissions.Core;
using MesMissions.Data;
using MesMissions.Models;
using MesMissions.Ui;
using MesMissions.Ui.Controls;
using System.Globalization;

namespace MesMissions.Forms;

/// <summary>
/// Statistiques sur les missions : quatre anneaux, un par dimension, et un
/// histogramme des créations par mois, filtrés par statut.
/// </summary>
public class StatistiqueForm : Form
{
    /// <summary>
    /// Nombre maximal de catégories retenues par graphique.
    /// </summary>
    private const int MaxCategories = 10;

    private readonly MissionRepository _depot = new();
    private readonly ParametreRepository _parametres = new();
    private readonly ChampListe _filtreStatut = new() { Libelle = "Statut" };
    private readonly Anneau _origine = new() { Titre = "Origine" };
    private readonly Anneau _client = new() { Titre = "Client/ESN" };
    private readonly Anneau _activite = new() { Titre = "Domaine d'activité" };
    private readonly Anneau _statut = new() { Titre = "Statut" };
    private readonly Histogramme _mois = new()
    {
        Titre = "Mois de création des missions",
        TitreAxe = "Créations",
    };
    private readonly Label _resume = new();

    /// <summary>Libellés de l'origine et du domaine d'activité, indexés par code.</summary>
    private Dictionary<string, string> _origines = [];
    private Dictionary<string, string> _activites = [];

    /// <summary>Crée les statistiques et dispose ses contrôles.</summary>
    public StatistiqueForm()
    {
        Text = "Statistiques";
        Width = 1280;
        Height = 760;
        MinimumSize = new System.Drawing.Size(900, 560);
        StartPosition = FormStartPosition.CenterScreen;
        // The Fill tab control is added before the two bars, so WinForms docks the later-added top
        // and bottom bars first and the tabs take the space left between them.
        Controls.Add(ConstruireOnglets());
        Controls.Add(ConstruireBarreOutils());
        Controls.Add(ConstruireBarreEtat());
        Theme.Appliquer(this);
        Load += (_, _) =>
        {
            ChargerFiltres();
            Recharger();
        };
    }

    /// <summary>Construit la barre du filtre affectant les graphiques.</summary>
    private Control ConstruireBarreOutils()
    {
        var barre = new Panel
        {
            Dock = DockStyle.Top,
            Height = 78,
            Padding = new Padding(10, 10, 10, 0),
        };
        // The filter sits at a fixed position inside the bar; the two buttons are placed to its
        // right at x 300 and 440.
        _filtreStatut.SetBounds(0, 0, 280, 50);
        var reinitialiser = new BoutonMaterial
        {
            Text = "Réinitialiser",
            Variante = VarianteBouton.Contour,
            Location = new System.Drawing.Point(300, 16),
        };
        reinitialiser.Click += (_, _) => ReinitialiserFiltres();
        var rafraichir = new BoutonMaterial
        {
            Text = "Rafraîchir",
            Variante = VarianteBouton.Contour,
            Location = new System.Drawing.Point(440, 16),
        };
        rafraichir.Click += (_, _) => Recharger();
        barre.Controls.AddRange([_filtreStatut, reinitialiser, rafraichir]);
        BoutonsEcran.AjouterADroite(barre, this, 16);
        return barre;
    }

    /// <summary>Construit les trois onglets de statistiques.</summary>
    private Control ConstruireOnglets()
    {
        var onglets = new TabControl
        {
            Dock = DockStyle.Fill,
            Padding = new System.Drawing.Point(16, 6),
        };
        var pageOrigineClient = new TabPage("Origine et Client/ESN");
        pageOrigineClient.Controls.Add(DeuxGraphes(_origine, _client));
        var pageActiviteStatut = new TabPage("Domaine d'activité/Statut");
        pageActiviteStatut.Controls.Add(DeuxGraphes(_activite, _statut));
        var pageMois = new TabPage("Mois de création");
        // The wrapping panel supplies the 10-pixel border that DeuxGraphes gets from its own
        // padding on the other tabs.
        var panelMois = new Panel { Dock = DockStyle.Fill, Padding = new Padding(10) };
        _mois.Dock = DockStyle.Fill;
        panelMois.Controls.Add(_mois);
        pageMois.Controls.Add(panelMois);
        onglets.TabPages.AddRange([pageOrigineClient, pageActiviteStatut, pageMois]);
        return onglets;
    }

    /// <summary>
    /// Places two charts in equal 50% columns of one full-height row; the facing margins of 10 each
    /// leave a 20-pixel gap between them.
    /// </summary>
    private static Control DeuxGraphes(Control gauche, Control droite)
    {
        var disposition = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 1,
            Padding = new Padding(10),
        };
        disposition.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        disposition.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        disposition.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        gauche.Dock = DockStyle.Fill;
        gauche.Margin = new Padding(0, 0, 10, 0);
        droite.Dock = DockStyle.Fill;
        droite.Margin = new Padding(10, 0, 0, 0);
        disposition.Controls.Add(gauche, 0, 0);
        disposition.Controls.Add(droite, 1, 0);
        return disposition;
    }

    private Control ConstruireBarreEtat()
    {
        _resume.Dock = DockStyle.Bottom;
        _resume.Height = 34;
        _resume.AutoSize = false;
        _resume.Padding = new Padding(10, 10, 0, 0);
        return _resume;
    }

    /// <summary>Prépare la liste des statuts avant la première lecture.</summary>
    private void ChargerFiltres()
    {
        _filtreStatut.Definir(Combos.StatutsMission());
        // Uses "-", the same value ReinitialiserFiltres restores, so the first load and a reset
        // show the same data.
        _filtreStatut.SelectionnerSansEvenement("-");
    }

    /// <summary>Calcule les répartitions à partir des missions filtrées.</summary>
    private void Recharger()
    {
        // Labels are reread on every reload so parameter edits appear after Rafraîchir, and they
        // must be set before ChargerOnglet1 and ChargerOnglet2 read them.
        _origines = LibellesParam("ORIGINE");
        _activites = LibellesParam("ACTIVITE");
        var filtre = _filtreStatut.Code;
        var missions = _depot.Lister("", "")
            .Where(mission => !ReglesMetier.FiltreStatutExclut(filtre, mission.Statut))
            .ToList();
        ChargerOnglet1(missions);
        ChargerOnglet2(missions);
        ChargerOnglet3(missions);
        _resume.ForeColor = Theme.Couleurs.SurSurfaceAttenue;
        // Chooses singular or plural text, for example 1 gives "1 mission analysée" and 7 gives "7
        // missions analysées".
        _resume.Text = missions.Count switch
        {
            0 => "Aucune mission pour ce filtre.",
            1 => "1 mission analysée",
            var n => $"{n} missions analysées",
        };
    }

    /// <summary>Regroupe les missions par origine et par client.</summary>
    private void ChargerOnglet1(List<Mission> missions)
    {
        _origine.Definir(Repartition(
            missions,
            mission => CodeOuNeutre(mission.OrigineCode),
            code => LibelleParam(_origines, code)));
        _client.Definir(Repartition(
            missions,
            mission => (mission.IdTiers < 0 ? 0 : mission.IdTiers)
                .ToString(CultureInfo.InvariantCulture),
            code =>
            {
                return long.TryParse(code, out var idTiers) && idTiers > 0
                    ? Libelles.Tiers(idTiers, Libelles.FormatTiers.LibelleEtType)
                    : "";
            }));
    }

    /// <summary>Regroupe les missions par Domaine d'activité et par statut.</summary>
    private void ChargerOnglet2(List<Mission> missions)
    {
        _activite.Definir(Repartition(
            missions,
            mission => CodeOuNeutre(mission.DomaineActivite),
            code => LibelleParam(_activites, code)));
        // Raw status codes are the grouping keys, and MissionStatuts provides their display
        // labels.
        _statut.Definir(Repartition(
            missions,
            mission => mission.Statut,
            code => MissionStatuts.Instance.Libelle(code)));
    }

    /// <summary>Compte les missions par mois calendaire de création.</summary>
    private void ChargerOnglet3(List<Mission> missions)
    {
        // Each creation time is truncated to the first day of its month at midnight, so a mission
        // created on the 15th at 14:00 counts under the 1st of that month.
        var createurs = missions
            .GroupBy(mission => new DateTime(
                mission.CreationDh.Year,
                mission.CreationDh.Month,
                1))
            .ToDictionary(groupe => groupe.Key, groupe => groupe.Count());
        // With no missions the histogram is cleared and the method stops, since Min on an empty
        // key set would throw.
        if (createurs.Count == 0)
        {
            _mois.Definir([]);
            return;
        }
        // The axis runs from the earliest creation month through the current month; missions
        // created in a later month fall outside this range and are not shown.
        var premier = createurs.Keys.Min();
        var aujourdHui = DateTime.Today;
        var dernier = new DateTime(aujourdHui.Year, aujourdHui.Month, 1);
        var points = new List<PartGraphique>();
        for (var mois = premier; mois <= dernier; mois = mois.AddMonths(1))
        {
            // The month name follows the current culture and is title-cased, so a lowercase name
            // such as "mars" is shown as "Mars".
            var libelleMois = mois.ToString(
                "MMMM yyyy",
                CultureInfo.CurrentCulture);
            // Months with no creations get 0 from GetValueOrDefault, so the axis has no gaps.
            points.Add(new PartGraphique(
                CultureInfo.CurrentCulture.TextInfo.ToTitleCase(libelleMois),
                createurs.GetValueOrDefault(mois)));
        }
        // Ne conserve que les MaxCategories mois les plus récents.
        if (points.Count > MaxCategories)
        {
            // For example 14 months skip the first 4, leaving the 10 most recent.
            points = points.Skip(points.Count - MaxCategories).ToList();
        }
        _mois.Definir(points);
    }

    /// <summary>
    /// Construit la répartition affichée par un anneau : les MaxCategories
    /// groupes les plus fournis, triés par effectif puis par libellé.
    /// </summary>
    private static List<PartGraphique> Repartition(
        List<Mission> missions,
        Func<Mission, string> cle,
        Func<string, string> libelle)
    {
        // Slices are ordered by count descending, with case-insensitive label order breaking ties.
        // Only the first MaxCategories are kept, with no remainder slice. Separate keys whose
        // labels are both blank each appear as their own "<inconnu>" slice.
        return missions
            .GroupBy(cle)
            .Select(groupe => new PartGraphique(
                LibelleOuInconnu(libelle(groupe.Key)),
                groupe.Count()))
            .OrderByDescending(part => part.Valeur)
            .ThenBy(part => part.Libelle, StringComparer.CurrentCultureIgnoreCase)
            .Take(MaxCategories)
            .ToList();
    }

    /// <summary>Ramène les codes vides ou neutres au code neutre « - ».</summary>
    private static string CodeOuNeutre(string code)
    {
        // Empty, "-" and "-1" (after trimming) all collapse to "-"; any other code is returned
        // untrimmed.
        return code.Trim() is ""
            or "-"
            or "-1"
            ? "-"
            : code;
    }

    /// <summary>Fournit un libellé visible pour une valeur absente de son référentiel.</summary>
    private static string LibelleOuInconnu(string libelle)
    {
        // Whitespace-only labels are treated as missing as well.
        return libelle.Trim().Length == 0 ? "<inconnu>" : libelle;
    }

    /// <summary>Charge les libellés d’un type de paramètre, indexés par code.</summary>
    private Dictionary<string, string> LibellesParam(string type)
    {
        // When a code is listed more than once, the first value is kept, which also prevents
        // ToDictionary from throwing on a duplicate key.
        return _parametres.Lister(type)
            .GroupBy(parametre => parametre.Code)
            .ToDictionary(groupe => groupe.Key, groupe => groupe.First().Valeur);
    }

    /// <summary>Retourne le libellé d’un code, sans inventer de valeur absente.</summary>
    private static string LibelleParam(
        Dictionary<string, string> libelles,
        string code)
    {
        // The neutral "-" code yields "" unless the parameter list defines it, and Repartition
        // then shows it as "<inconnu>".
        return code.Length > 0 && libelles.TryGetValue(code, out var libelle)
            ? libelle
            : string.Empty;
    }

    /// <summary>
    /// Remet le filtre de statut sur sa valeur par défaut puis recharge les
    /// statistiques.
    /// </summary>
    private void ReinitialiserFiltres()
    {
        // The filter is reset without going through its change event, so the explicit Recharger
        // below is what refreshes the charts.
        _filtreStatut.SelectionnerSansEvenement("-");
        Recharger();
    }
}

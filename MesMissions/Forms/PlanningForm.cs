/*
 * Shows the dated events of the missions that pass the status filter on a planning control, with
 * one resource row per mission. On Load, the saved extent is restored, the filter is set, the data
 * is loaded through Recharger and the header is refreshed. Recharger rebuilds the origin labels,
 * then the resources, then the events. The planning's events drive the detail box, the month and
 * week header, and the event and mission windows. The extent selector and the planning mode update
 * each other, and the user's extent choice is saved as a parameter.
 */
using System.Globalization;
using MesMissions.Core;
using MesMissions.Data;
using MesMissions.Models;
using MesMissions.Ui;
using MesMissions.Ui.Controls;

namespace MesMissions.Forms;

/// <summary>Planning transverse : les évènements datés de toutes les missions, ressource par ressource.</summary>
public class PlanningForm : Form
{
    /// <summary>
    /// Parameter type and key under which the extent index (0, 1 or 2) is saved and read back.
    /// </summary>
    private const string TypeParamPlanning = "PLANNING";
    private const string CleEtendue = "ETENDUE";

    private readonly MissionRepository _depotMissions = new();
    private readonly EvenementRepository _depotEvenements = new();
    private readonly ParametreRepository _parametres = new();

    private readonly ChampListe _filtreStatut = new() { Libelle = "Statut" };
    private readonly Planning _planning = new();
    private readonly Panel _conteneurPlanning = new();
    private readonly Label _mois = new();
    private readonly Label _semaine = new();
    private readonly SelecteurSegmente _etendue = new();
    private readonly ChampTexte _detail = new() { Libelle = "Détail de l'évènement", MultiLignes = true, LectureSeule = true };

    /// <summary>
    /// Maps an origin code to its label; it is rebuilt on every Recharger and read by
    /// LibelleOrigine.
    /// </summary>
    private Dictionary<string, string> _origines = new();

    public PlanningForm()
    {
        Text = "Planning des évènements";
        Width = 1320;
        Height = 780;
        MinimumSize = new Size(980, 600);
        StartPosition = FormStartPosition.CenterParent;

        // WinForms docks the last added control first, so the toolbar ends up topmost, the
        // navigation bar sits below it, and the planning fills the remaining space.
        Controls.Add(ConstruirePlanning());
        Controls.Add(ConstruireBarreNavigation());
        Controls.Add(ConstruireBarreOutils());

        Theme.Appliquer(this);

        _planning.SelectionModifiee += (_, rdv) => AfficherDetail(rdv);
        _planning.PeriodeModifiee += (_, _) => MettreAJourPeriode();
        _planning.RendezVousActive += (_, rdv) => OuvrirEvenement(rdv);
        _planning.RessourceActivee += (_, ressource) => OuvrirMission(ressource.Id);

        // The extent is restored before loading so the planning already has its mode; the header
        // is updated last so it shows that mode and period.
        Load += (_, _) =>
        {
            RestaurerEtendue();
            ChargerFiltres();
            Recharger();
            MettreAJourPeriode();
        };
    }

    /// <summary>
    /// Index 1 and any other value give Semaine: 0 gives Jour, 2 gives Mois, and 5 gives Semaine.
    /// </summary>
    private static ModePlanning ModeDepuisIndex(int index) => index switch
    {
        0 => ModePlanning.Jour,
        2 => ModePlanning.Mois,
        _ => ModePlanning.Semaine,
    };

    private void RestaurerEtendue()
    {
        // The clamp forces any stored value into 0..2, so a stored 7 becomes 2 (Mois) and a stored
        // -3 becomes 0 (Jour).
        var etendue = Math.Clamp(_parametres.LireEntier(TypeParamPlanning, CleEtendue, 1), 0, 2);
        _etendue.SelectionnerSansEvenement(etendue);
        _planning.Mode = ModeDepuisIndex(etendue);
    }

    private Control ConstruireBarreOutils()
    {
        var barre = new Panel { Dock = DockStyle.Top, Height = 74, Padding = new Padding(10, 10, 10, 0) };
        _filtreStatut.SetBounds(0, 0, 280, 50);

        var reinitialiser = new BoutonMaterial
        {
            Text = "Réinitialiser",
            Variante = VarianteBouton.Contour,
            Location = new Point(300, 16),
        };
        reinitialiser.Click += (_, _) => ReinitialiserFiltres();

        var rafraichir = new BoutonMaterial
        {
            Text = "Rafraîchir",
            Variante = VarianteBouton.Contour,
            Location = new Point(440, 16),
        };
        rafraichir.Click += (_, _) => Recharger();

        barre.Controls.AddRange(new Control[] { _filtreStatut, reinitialiser, rafraichir });
        BoutonsEcran.AjouterADroite(barre, this, 16);
        return barre;
    }

    private Control ConstruireBarreNavigation()
    {
        var barre = new Panel { Dock = DockStyle.Top, Height = 134, Padding = new Padding(10, 0, 10, 10) };

        var precedente = BoutonFleche("‹");
        precedente.Location = new Point(0, 6);
        precedente.Click += (_, _) => _planning.PeriodePrecedente();
        var suivante = BoutonFleche("›");
        suivante.Location = new Point(42, 6);
        suivante.Click += (_, _) => _planning.PeriodeSuivante();

        _mois.SetBounds(90, 0, 260, 40);
        _mois.AutoSize = false;
        _mois.Font = Typographie.TitreGrand;
        _mois.TextAlign = ContentAlignment.MiddleLeft;

        _semaine.SetBounds(94, 40, 260, 24);
        _semaine.AutoSize = false;
        _semaine.TextAlign = ContentAlignment.MiddleLeft;

        // The detail box is tall enough for five lines of body text plus 16 px above and below; a
        // body line height of 18 gives 16 + 90 + 16 = 122.
        int hauteur = 16 + (5 * Typographie.Corps.Height) + 16;
        _detail.SetBounds(370, 4, 460, hauteur);

        _etendue.Definir(new[] { "Jour", "Semaine", "Mois" }, 1);
        // This vertically centres the 34 px selector on the detail box; with a height of 122, the
        // row is 4 + 44 = 48, and the "Aujourd'hui" button uses the same row.
        int ligne = 4 + ((hauteur - 34) / 2);
        _etendue.SetBounds(850, ligne, 240, 34);
        // A user change applies the mode and saves the index as text for RestaurerEtendue to read
        // at the next opening.
        _etendue.SelectionModifiee += (_, _) =>
        {
            _planning.Mode = ModeDepuisIndex(_etendue.IndexSelectionne);
            _parametres.Ecrire(TypeParamPlanning, CleEtendue, _etendue.IndexSelectionne.ToString());
        };

        var aujourdhui = new BoutonMaterial
        {
            Text = "Aujourd'hui",
            Variante = VarianteBouton.Contour,
            Location = new Point(1106, ligne),
        };
        aujourdhui.Click += (_, _) => _planning.Aujourdhui();

        barre.Controls.AddRange(new Control[] { precedente, suivante, _mois, _semaine, _detail, _etendue, aujourdhui });
        return barre;
    }

    private static BoutonMaterial BoutonFleche(string texte) => new()
    {
        Text = texte,
        Variante = VarianteBouton.Contour,
        AutoSize = false,
        Size = new Size(34, 34),
        Font = Typographie.Titre,
        MinimumSize = new Size(34, 34),
    };

    private Control ConstruirePlanning()
    {
        _conteneurPlanning.Dock = DockStyle.Fill;
        _conteneurPlanning.AutoScroll = true;
        _conteneurPlanning.Padding = new Padding(10, 0, 10, 10);
        _conteneurPlanning.Controls.Add(_planning);
        return _conteneurPlanning;
    }

    private void ChargerFiltres()
    {
        _filtreStatut.Definir(Combos.StatutsMission());
        // This selects the "#" code, the same selection that ReinitialiserFiltres restores.
        _filtreStatut.SelectionnerSansEvenement("#");
    }

    private void Recharger()
    {
        // Grouping by code and keeping the first value of each group stops ToDictionary from
        // throwing when a code appears twice.
        _origines = _parametres.Lister("ORIGINE")
            .GroupBy(parametre => parametre.Code)
            .ToDictionary(groupe => groupe.Key, groupe => groupe.First().Valeur);

        string filtre = _filtreStatut.Code;
        var missions = _depotMissions.Lister()
            .Where(mission => !ReglesMetier.FiltreStatutExclut(filtre, mission.Statut))
            .ToList();

        // Resources are defined before the events, so every event refers to a mission already
        // listed.
        _planning.DefinirRessources(missions.Select(mission => new RessourcePlanning(
            mission.IdMission, mission.Libelle, mission.LieuPrincipal, LibelleOrigine(mission.OrigineCode))));

        // The set of kept mission ids drops the events of missions that the status filter removed.
        var retenues = missions.Select(mission => mission.IdMission).ToHashSet();
        _planning.DefinirRendezVous(_depotEvenements.Lister()
            // Les évènements sans date n'ont pas leur place dans un planning.
            .Where(evenement => evenement.EventDate is not null && retenues.Contains(evenement.IdMission))
            .Select(evenement => new RendezVousPlanning(
                evenement.IdEventx,
                evenement.IdMission,
                evenement.EventDate!.Value,
                evenement.ActionLibelle,
                evenement.EventType,
                Outils.HtmlVersTexte(evenement.EventDetail)))
            .ToList());

        // The previous selection may no longer exist after the reload, so the detail box is
        // emptied.
        AfficherDetail(null);
    }

    /// <summary>
    /// An empty code is returned unchanged, and a code missing from the map falls back to itself:
    /// "X" with no entry stays "X".
    /// </summary>
    private string LibelleOrigine(string code) =>
        code.Length > 0 && _origines.TryGetValue(code, out var libelle) ? libelle : code;

    private void AfficherDetail(RendezVousPlanning? rdv)
    {
        // A null selection empties the box; otherwise the title and the content are joined with a
        // newline by Libelles.Assembler.
        _detail.Texte = rdv is null
            ? ""
            : Libelles.Assembler(Environment.NewLine, rdv.Titre, rdv.Contenu);
    }

    /// <summary>La titraille et l'étendue suivent la période affichée.</summary>
    private void MettreAJourPeriode()
    {
        // This maps the mode back to the selector with the inverse of ModeDepuisIndex, so
        // navigating or a mode change made by the planning keeps the selector in step.
        _etendue.SelectionnerSansEvenement(_planning.Mode switch
        {
            ModePlanning.Jour => 0,
            ModePlanning.Mois => 2,
            _ => 1,
        });

        var culture = CultureInfo.GetCultureInfo("fr-FR");
        // Month and year of the period start, formatted in French and title-cased.
        _mois.Text = culture.TextInfo.ToTitleCase(_planning.Debut.ToString("MMMM yyyy", culture));
        // This is the ISO week number of the period start; in month mode it is the week of the
        // first day shown, not of every week displayed.
        int semaine = ISOWeek.GetWeekOfYear(_planning.Debut);
        _semaine.Text = $"Semaine {semaine}";
        _semaine.ForeColor = Theme.Couleurs.SurSurfaceAttenue;
    }

    private void ReinitialiserFiltres()
    {
        _filtreStatut.SelectionnerSansEvenement("#");
        Recharger();
    }

    private void OuvrirEvenement(RendezVousPlanning rdv)
    {
        using var fenetre = new EvenementDetailForm(rdv.Id, rdv.IdRessource);
        // The data is reloaded only when the dialog returns OK; the event is then selected again
        // because the reload rebuilt every appointment.
        if (fenetre.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }
        Recharger();
        _planning.Selectionner(rdv.Id);
    }

    /// <summary>
    /// La mission s'ouvre en MDI quand c'est possible, sinon en dialogue, sur l'onglet des évènements.
    /// </summary>
    private void OuvrirMission(long idMission)
    {
        // Ids of zero or below open nothing.
        if (idMission <= 0)
        {
            return;
        }

        // A non-null result is an MDI window, either matched on its mission id or newly created by
        // the factory; it is only switched to the events tab, and no reload happens here.
        var deja = FenetresMdi.OuvrirOuActiver<MissionDetailForm>(
            () => new MissionDetailForm(idMission),
            fenetre => fenetre.IdMissionOuverte == idMission);
        if (deja is not null)
        {
            deja.AfficherOnglet(OngletMission.Evenements);
            return;
        }

        // Without an MDI host, the mission opens as a modal dialog, and the planning reloads after
        // it closes because the mission or its events may have changed.
        using var detail = new MissionDetailForm(idMission);
        detail.AfficherOnglet(OngletMission.Evenements);
        detail.ShowDialog(this);
        Recharger();
    }
}

/*
 * Shows forecast rows from the repository as Gantt tasks on a scrollable timeline, filtered by
 * mission status, with a toolbar for moving between periods, refreshing and opening the related
 * mission. Data loads on the form's Load event: the status choices are filled first, then
 * Recharger builds the tasks and updates the count shown in the bottom label. Activating a task
 * and the edit button both go through OuvrirMission. That method rebuilds the list after a modal
 * detail dialog closes.
 */
using MesMissions.Core;
using MesMissions.Data;
using MesMissions.Ui;
using MesMissions.Ui.Controls;

namespace MesMissions.Forms;

/// <summary>
/// Liste des prévisions sous forme de frise temporelle.
/// </summary>
public class PrevisionListForm : Form
{
    private readonly PrevisionRepository _depot = new();
    private readonly ParametreRepository _parametres = new();
    private readonly ChampListe _filtreStatut = new() { Libelle = "Statut" };
    private readonly FriseGantt _frise = new();
    private readonly Label _resume = new();

    public PrevisionListForm()
    {
        Text = "Prévisions";
        Width = 1320;
        Height = 720;
        MinimumSize = new Size(960, 520);
        StartPosition = FormStartPosition.CenterParent;

        // The Fill panel is added before the two docked bars. WinForms lays out the last-added
        // docked controls first, so the timeline only gets the space left between the toolbar and
        // the status bar.
        Controls.Add(ConstruireFrise());
        Controls.Add(ConstruireBarreOutils());
        Controls.Add(ConstruireBarreEtat());

        Theme.Appliquer(this);
        _frise.TacheActivee += (_, idMission) => OuvrirMission(idMission);
        // Filters and data load here rather than in the constructor, once the form is about to be
        // shown.
        Load += (_, _) =>
        {
            ChargerFiltres();
            Recharger();
        };
    }

    private Control ConstruireBarreOutils()
    {
        var outils = new Panel
        {
            Dock = DockStyle.Top,
            Height = 78,
            Padding = new Padding(10, 10, 10, 0)
        };

        // The filter sits at the left. The buttons use fixed x offsets 130 apart, with a 140 gap
        // before "Rafraîchir".
        _filtreStatut.SetBounds(0, 0, 260, 50);
        var precedent = BoutonBarre("◀ Période", 288);
        precedent.Click += (_, _) => _frise.PeriodePrecedente();
        var aujourdHui = BoutonBarre("Aujourd'hui", 418);
        aujourdHui.Click += (_, _) => _frise.Aujourdhui();
        var suivant = BoutonBarre("Période ▶", 548);
        suivant.Click += (_, _) => _frise.PeriodeSuivante();
        var rafraichir = BoutonBarre("Rafraîchir", 688);
        rafraichir.Click += (_, _) => Recharger();
        var modifier = BoutonBarre("Modifier la mission", 818);
        modifier.Click += (_, _) => OuvrirMissionSelectionnee();

        outils.Controls.AddRange([
            _filtreStatut, precedent, aujourdHui, suivant, rafraichir, modifier]);
        BoutonsEcran.AjouterADroite(outils, this, 16);
        return outils;
    }

    private static BoutonMaterial BoutonBarre(string texte, int x) => new()
    {
        Text = texte,
        Variante = VarianteBouton.Contour,
        Location = new Point(x, 16)
    };

    private Control ConstruireFrise()
    {
        // AutoScroll lets the timeline be larger than the visible area, and the panel scrolls it.
        var defilement = new Panel
        {
            Dock = DockStyle.Fill,
            AutoScroll = true,
            Padding = new Padding(10, 10, 10, 10),
            Controls = { _frise }
        };
        return defilement;
    }

    private Control ConstruireBarreEtat()
    {
        _resume.Dock = DockStyle.Bottom;
        _resume.Height = 34;
        _resume.AutoSize = false;
        _resume.Padding = new Padding(10, 10, 0, 0);
        return _resume;
    }

    private void ChargerFiltres()
    {
        _filtreStatut.Definir(Combos.StatutsMission());
        _filtreStatut.SelectionnerSansEvenement("#");
    }

    private void Recharger()
    {
        var filtre = _filtreStatut.Code;
        // The code "-" is passed to FiltreStatutExclut as an empty string.
        if (filtre == "-")
        {
            filtre = "";
        }

        // Grouping by code and keeping the first value stops ToDictionary from throwing when a
        // code appears twice in the PREV_TYPE parameters.
        var typesPrevision = _parametres.Lister("PREV_TYPE")
            .GroupBy(parametre => parametre.Code)
            .ToDictionary(groupe => groupe.Key, groupe => groupe.First().Valeur);
        // Each kept row becomes a task whose text joins the mission name, the type label and the
        // status label, one per line.
        var taches = _depot.ListerPourGantt()
            .Where(ligne => !ReglesMetier.FiltreStatutExclut(filtre, ligne.MissionStatut))
            .Select(ligne => new TacheGantt(
                ligne.IdMission,
                ligne.Mission,
                ligne.DateDebut,
                ligne.DateFin,
                Libelles.Assembler(Environment.NewLine,
                    ligne.Mission,
                    "Type : " + Valeur(typesPrevision, ligne.Type),
                    "Statut : " + MissionStatuts.Instance.Libelle(ligne.MissionStatut))))
            .ToList();
        _frise.Definir(taches);

        _resume.ForeColor = Theme.Couleurs.SurSurfaceAttenue;
        // For example, 0 gives the empty-filter message, 1 gives "1 prévision" and 5 gives "5
        // prévisions".
        _resume.Text = taches.Count switch
        {
            0 => "Aucune prévision pour ce filtre.",
            1 => "1 prévision",
            _ => $"{taches.Count} prévisions"
        };
    }

    private void OuvrirMissionSelectionnee()
    {
        var idMission = _frise.MissionSelectionnee;
        // A non-positive id is treated as no selection.
        if (idMission <= 0)
        {
            MessageBox.Show("Sélectionnez une prévision.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        OuvrirMission(idMission);
    }

    private void OuvrirMission(long idMission)
    {
        if (idMission <= 0)
        {
            return;
        }

        // The predicate looks for an open window already showing this mission id. When
        // OuvrirOuActiver returns null, the detail form is shown modally instead.
        if (FenetresMdi.OuvrirOuActiver(() => new MissionDetailForm(idMission), f => f.IdMissionOuverte == idMission) == null)
        {
            using var detail = new MissionDetailForm(idMission);
            detail.ShowDialog(this);
            Recharger();
        }
    }

    /// <summary>
    /// An empty code yields "&lt;aucun&gt;". A code with no label is returned unchanged, so "X"
    /// missing from the dictionary gives "X".
    /// </summary>
    internal static string Valeur(Dictionary<string, string> libelles, string code) =>
        code.Length == 0 ? "<aucun>" : libelles.GetValueOrDefault(code, code);
}

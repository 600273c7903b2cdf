/*
 * Shows a filterable, sortable grid of events, either all of them or only those of one mission
 * when a mission id above zero is given. On load, the saved sort is restored, the filter lists are
 * filled and the grid is rebuilt. Each rebuild queries the repository with the current filters and
 * wraps each event in a display row. It then sorts the rows in memory, rebinds them and restores
 * the selection by id. Editing and creating go through a modal detail form, and a grid reload
 * follows only when that form returns OK.
 */
using System.Data;
using MesMissions.Core;
using MesMissions.Data;
using MesMissions.Models;
using MesMissions.Ui;
using MesMissions.Ui.Controls;

namespace MesMissions.Forms;

/// <summary>
/// Liste des évènements. Ouverte seule depuis le menu, elle liste tous les
/// évènements, rattachés ou non ; ouverte depuis une mission, elle est
/// restreinte aux évènements de cette mission et le filtre sur le
/// rattachement y est verrouillé. Les filtres (action, rattachement, texte)
/// agissent à l’identique dans les deux modes. Double-clic ou <c>Modifier</c>
/// ouvre <see cref="EvenementDetailForm"/> sur la sélection, <c>Nouveau</c>
/// l’ouvre vide ; <c>Supprimer</c> ou la touche Suppr supprime la sélection
/// après confirmation.
/// </summary>
public class EvenementListForm : Form
{
    /// <summary>Liste des évènements, en lecture seule.</summary>
    private readonly DataGridView _grille = new();

    private readonly EvenementRepository _depot = new();
    private readonly ChampListe _filtreAction = new() { Libelle = "Action" };
    private readonly ChampListe _filtrePortee = new() { Libelle = "Portée" };
    private readonly ChampTexte _filtreTexte = new() { Libelle = "Filtre (contient…)" };
    private readonly Label _resume = new();
    /// <summary>
    /// Zero or less means all events with the scope filter enabled; a positive id is passed to the
    /// repository query and to the detail form.
    /// </summary>
    private readonly long _idMission;
    private readonly GestionnaireTri<EvenementAffiche> _tri;
    /// <summary>
    /// Keys match the columns' DataPropertyName; both the date and time columns sort on the full
    /// DateHeureTri, so dates order chronologically rather than as formatted text.
    /// </summary>
    private static readonly Dictionary<string, Func<EvenementAffiche, IComparable>> ClesDeTri = new()
    {
        ["DateLibelle"] = evenement => evenement.DateHeureTri,
        ["Heure"] = evenement => evenement.DateHeureTri,
        ["Mission"] = evenement => evenement.Mission,
        ["Action"] = evenement => evenement.Action,
        ["Contact"] = evenement => evenement.Contact,
        ["Detail"] = evenement => evenement.Detail
    };

    /// <summary>Liste de tous les évènements (tri par défaut : date, plus récent d’abord), les filtres, puis les boutons.</summary>
    public EvenementListForm() : this(0)
    {
    }

    /// <summary>Liste des évènements de la mission <paramref name="idMission"/> ; la mission est transmise à l’écran de détail.</summary>
    public EvenementListForm(long idMission)
    {
        // Must be set before the Load handler runs ChargerFiltres, which reads it to lock the
        // scope filter.
        _idMission = idMission;
        Text = "Liste des évènements";
        Width = 1180;
        Height = 720;
        MinimumSize = new Size(880, 520);
        StartPosition = FormStartPosition.CenterParent;
        // The Fill grid is added first so the toolbar and status bar, added after it, take their
        // top and bottom edges before the grid fills the remaining space.
        Controls.Add(ConstruireGrille());
        Controls.Add(ConstruireBarreOutils());
        Controls.Add(ConstruireBarreEtat());
        MemoireColonnes.Suivre(_grille, "TABLE_EVENT");
        // The sort manager needs the grid's columns, so it is built after ConstruireGrille; the
        // default level is the date column with false, which the constructor summary describes as
        // most recent first.
        _tri = new GestionnaireTri<EvenementAffiche>(
            _grille, ClesDeTri, "TABLE_EVENT",
            new NiveauTri(nameof(EvenementAffiche.DateLibelle), false));
        // Any sort change re-queries and re-sorts through Recharger, keeping the current
        // selection.
        _tri.TriModifie += () => Recharger();
        Theme.Appliquer(this);
        Load += (_, _) =>
        {
            // Recharger reads both filter lists, so they are filled before the first load.
            _tri.Charger();
            ChargerFiltres();
            Recharger();
        };
    }

    /// <summary>Filtres, puis le bouton d’actualisation et Nouveau / Modifier / Supprimer.</summary>
    private Control ConstruireBarreOutils()
    {
        Panel panneau = new()
        {
            Dock = DockStyle.Top,
            Height = 150,
            Padding = new Padding(10, 10, 10, 0)
        };
        Panel rangeeFiltres = new() { Dock = DockStyle.Top, Height = 74 };
        _filtreAction.SetBounds(0, 0, 240, 50);
        _filtrePortee.SetBounds(260, 0, 220, 50);
        rangeeFiltres.Controls.Add(_filtreAction);
        rangeeFiltres.Controls.Add(_filtrePortee);
        _filtreTexte.SetBounds(500, 0, 300, 50);
        // Only validating the text field reloads by itself; a change to the action or scope list
        // is applied on the next reload.
        _filtreTexte.ValidationDemandee += (_, _) => Recharger();
        rangeeFiltres.Controls.Add(_filtreTexte);
        BoutonMaterial reinitialiser = new()
        {
            Text = "Réinitialiser",
            Variante = VarianteBouton.Contour,
            Location = new Point(820, 18)
        };
        reinitialiser.Click += (_, _) => ReinitialiserFiltres();
        rangeeFiltres.Controls.Add(reinitialiser);
        BoutonMaterial rafraichir = new()
        {
            Text = "Rafraîchir",
            Variante = VarianteBouton.Contour,
            Location = new Point(960, 18)
        };
        rafraichir.Click += (_, _) => Recharger();
        rangeeFiltres.Controls.Add(rafraichir);
        // The Rafraîchir button is placed at x 960, after Réinitialiser at x 820.
        BoutonsEcran.AjouterADroite(rangeeFiltres, this, 18);
        FlowLayoutPanel rangeeBoutons = new() { Dock = DockStyle.Top, Height = 56 };
        BoutonMaterial nouveau = new() { Text = "Nouveau", Variante = VarianteBouton.Rempli };
        BoutonMaterial modifier = new() { Text = "Modifier", Variante = VarianteBouton.Teinte };
        BoutonMaterial supprimer = new() { Text = "Supprimer", Variante = VarianteBouton.Contour };
        BoutonMaterial trier = new() { Text = "Tri", Variante = VarianteBouton.Contour };
        // A null row gives id 0 to the detail form, which is the new-event case.
        nouveau.Click += (_, _) => Ouvrir(null);
        // With no current row, EvenementSelectionne returns null, so Modifier then behaves like
        // Nouveau.
        modifier.Click += (_, _) => Ouvrir(EvenementSelectionne());
        supprimer.Click += (_, _) => Supprimer(EvenementSelectionne());
        trier.Click += (_, _) => _tri.OuvrirPopup(this);
        rangeeBoutons.Controls.AddRange(new Control[] { nouveau, modifier, supprimer, trier });
        // Top-docked panels stack in reverse order of addition, so the filter row added next ends
        // up above the button row.
        panneau.Controls.Add(rangeeBoutons);
        panneau.Controls.Add(rangeeFiltres);
        return panneau;
    }

    /// <summary>Configure la grille ; la date et l’heure sont dans deux colonnes distinctes.</summary>
    private Control ConstruireGrille()
    {
        Panel panneau = new() { Dock = DockStyle.Fill, Padding = new Padding(10, 10, 10, 10) };
        _grille.Dock = DockStyle.Fill;
        _grille.ReadOnly = true;
        _grille.AllowUserToAddRows = false;
        _grille.AllowUserToDeleteRows = false;
        _grille.MultiSelect = false;
        _grille.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        // Only the six declared columns appear; IdEventx and DateHeureTri stay hidden on the bound
        // object.
        _grille.AutoGenerateColumns = false;
        _grille.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        Colonne("Date", nameof(EvenementAffiche.DateLibelle), 12);
        Colonne("Heure", nameof(EvenementAffiche.Heure), 8);
        Colonne("Mission", nameof(EvenementAffiche.Mission), 24);
        Colonne("Action", nameof(EvenementAffiche.Action), 18);
        Colonne("Contact", nameof(EvenementAffiche.Contact), 18);
        Colonne("Compte rendu", nameof(EvenementAffiche.Detail), 20);
        // Three display lines match the three lines kept by HtmlVersTexteLignes in
        // EvenementAffiche.
        Theme.StylerColonneMultiLignes(_grille, nameof(EvenementAffiche.Detail), 3);
        _grille.CellDoubleClick += (_, e) =>
        {
            // Row index -1 is the header row; a double-click there opens nothing.
            if (e.RowIndex >= 0)
            {
                Ouvrir(EvenementSelectionne());
            }
        };
        _grille.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Delete)
            {
                Supprimer(EvenementSelectionne());
                // Marking the key handled keeps the grid from processing Delete itself after the
                // confirmation dialog.
                e.Handled = true;
            }
        };
        panneau.Controls.Add(_grille);
        return panneau;
    }

    private void Colonne(string entete, string propriete, int poids)
    {
        // Programmatic sort mode stops the grid from sorting on header clicks; ordering comes from
        // _tri, and its glyphs are set by MettreAJourGlyphes.
        _grille.Columns.Add(new DataGridViewTextBoxColumn
        {
            HeaderText = entete, DataPropertyName = propriete, FillWeight = poids,
            SortMode = DataGridViewColumnSortMode.Programmatic
        });
    }

    /// <summary>Compteur des évènements affichés.</summary>
    private Control ConstruireBarreEtat()
    {
        _resume.Dock = DockStyle.Bottom;
        _resume.Height = 34;
        _resume.AutoSize = false;
        _resume.Padding = new Padding(10, 10, 0, 0);
        return _resume;
    }

    /// <summary>Alimente les filtres ; le filtre de rattachement est verrouillé quand la liste est restreinte à une mission.</summary>
    private void ChargerFiltres()
    {
        Combos.ChargerEnumeration(_filtreAction, ActionsEvent.Instance, "Toutes les actions");
        _filtrePortee.Definir(new List<ElementCombo>
        {
            new("Tous", "Tous"),
            new(PorteeEvenement.MissionSeule.ToString(), "Rattachés à une mission"),
            new(PorteeEvenement.ProspectionSeule.ToString(), "Prospection seule")
        });
        // With a mission, the list stays on its first entry, Tous, while the repository restricts
        // results by _idMission.
        _filtrePortee.Enabled = _idMission <= 0;
    }

    /// <summary>Sélectionne l’action filtrée, sans déclencher d’évènement, puis recharge la liste.</summary>
    public void AppliquerFiltreAction(string codeAction)
    {
        // Selecting without raising the event means the list triggers no reload of its own, so
        // only the reload that follows runs.
        _filtreAction.SelectionnerSansEvenement(codeAction);
        Recharger();
    }

    /// <summary>
    /// With the default of zero, the current row's id is kept so a reload does not lose the
    /// selection; after an edit, Ouvrir passes the saved id instead, for example 42.
    /// </summary>
    private void Recharger(long idASelectionner = 0)
    {
        if (idASelectionner == 0)
        {
            idASelectionner = EvenementSelectionne()?.IdEventx ?? 0;
        }
        string portee = _filtrePortee.Code;
        // A code that is not a PorteeEvenement name, such as an empty one, falls back to Tous.
        PorteeEvenement porteeFiltre = Enum.TryParse(portee, out PorteeEvenement porte) ? porte : PorteeEvenement.Tous;
        List<EvenementAffiche> evenements = _depot.Lister(Combos.CodeSelectionne(_filtreAction), porteeFiltre, _idMission,
                _filtreTexte.Texte)
            .Select(evenement => new EvenementAffiche(evenement)).ToList();
        // Sorting happens in memory after the query, so every level in _tri uses the ClesDeTri
        // selectors.
        evenements = _tri.Appliquer(evenements);
        _grille.DataSource = evenements;
        _tri.MettreAJourGlyphes();
        _resume.ForeColor = Theme.Couleurs.SurSurfaceAttenue;
        // The "no match" wording appears only when the text filter has non-blank content; an empty
        // result under the action filter alone reads "Aucun évènement.".
        _resume.Text = evenements.Count switch
        {
            0 when _filtreTexte.Texte.Trim().Length > 0 => "Aucun évènement ne correspond aux filtres.",
            0 => "Aucun évènement.",
            1 => "1 évènement",
            _ => $"{evenements.Count} évènements"
        };
        // If the remembered id is no longer in the list, for example because a filter now excludes
        // it, the loop finds nothing and the selection is left as the new binding set it.
        Selectionner(idASelectionner);
    }

    private void Selectionner(long idEvent)
    {
        foreach (DataGridViewRow ligne in _grille.Rows)
        {
            if (ligne.DataBoundItem is EvenementAffiche evenement && evenement.IdEventx == idEvent)
            {
                ligne.Selected = true;
                // Setting CurrentCell moves CurrentRow, which is what EvenementSelectionne reads.
                _grille.CurrentCell = ligne.Cells[0];
                return;
            }
        }
    }

    private EvenementAffiche? EvenementSelectionne() => _grille.CurrentRow?.DataBoundItem as EvenementAffiche;

    private void ReinitialiserFiltres()
    {
        _filtreTexte.Texte = "";
        // Index 0 is the "Toutes les actions" entry and "Tous" respectively, which clear both
        // filters.
        _filtreAction.Index = 0;
        _filtrePortee.Index = 0;
        Recharger();
    }

    /// <summary>
    /// The using block disposes the modal form; a cancelled dialog leaves the grid untouched.
    /// </summary>
    private void Ouvrir(EvenementAffiche? evenement)
    {
        using EvenementDetailForm ecran = new(evenement?.IdEventx ?? 0, _idMission);
        if (ecran.ShowDialog(this) == DialogResult.OK)
        {
            Recharger(ecran.IdEvenementEnregistre);
        }
    }

    private void Supprimer(EvenementAffiche? evenement)
    {
        if (evenement == null)
        {
            MessageBox.Show("Sélectionnez un évènement.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // The confirmation shows the event's date and action, followed by the text
        // Ged.MentionSuppression returns for the count Ged.Compter gives on this event.
        if (MessageBox.Show("Confirmez-vous la suppression de cet évènement ?\n\n"
                + evenement.DateLibelle + " — " + evenement.Action + Ged.MentionSuppression(Ged.Compter("EVENTX", evenement.IdEventx)),
                Text, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
        {
            return;
        }
        // The event row is deleted first, then Libelles.Vider runs for the same EVENTX key and id.
        _depot.Supprimer(evenement.IdEventx);
        Libelles.Vider("EVENTX", evenement.IdEventx);
        // No id is passed and the deleted row's id can no longer match, so no row is reselected.
        Recharger();
    }

    /// <summary>
    /// Ligne de la grille. Date et heure sont exposées séparément ; <see cref="DateHeureTri"/> sert au tri
    /// des deux colonnes.
    /// </summary>
    private sealed class EvenementAffiche
    {
        public EvenementAffiche(Evenement evenement)
        {
            IdEventx = evenement.IdEventx;
            DateLibelle = OutilsDate.VersChaine(evenement.EventDate, "d", "");
            Heure = evenement.HeureLibelle;
            Action = evenement.ActionLibelle;
            Contact = evenement.ContactLibelle;
            // An id of zero or less shows the "<prospection>" label instead of a mission name.
            Mission = evenement.IdMission > 0 ? evenement.MissionLibelle : "<prospection>";
            Detail = Outils.HtmlVersTexteLignes(evenement.EventDetail, 3);
            // An event with no date-time sorts as DateTime.MinValue, so it comes last in the
            // default descending order.
            DateHeureTri = evenement.DateHeure ?? DateTime.MinValue;
        }
        public long IdEventx { get; }
        public string DateLibelle { get; }
        public string Heure { get; }
        public string Action { get; }
        public string Contact { get; }
        public string Mission { get; }
        public string Detail { get; }
        public DateTime DateHeureTri { get; }
    }
}

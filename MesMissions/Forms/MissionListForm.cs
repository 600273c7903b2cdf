/*
 * Shows the missions in a read-only grid, with a status filter, a text filter, sortable columns,
 * alert markers, coloured day rates, interest drawn as stars and a row context menu. The Load
 * event restores the saved sort, fills the status filter, then calls Recharger. Recharger queries
 * the repository with the current filters and gathers each mission's last event, reminder counts
 * and contacts. It wraps each mission in a MissionAffiche row, sorts the list through
 * GestionnaireTri, binds it and restores the selection. Detail forms are created in one place, so
 * saving in any of them reloads this list and selects the saved mission.
 */
using System.ComponentModel;
using System.Data;
using MesMissions.Core;
using MesMissions.Data;
using MesMissions.Models;
using MesMissions.Ui;
using MesMissions.Ui.Controls;

namespace MesMissions.Forms;

public class MissionListForm : Form
{
    /// <summary>Clés de tri par colonne : valeurs typées plutôt que libellés affichés.</summary>
    private static readonly Dictionary<string, Func<MissionAffiche, IComparable?>> ClesDeTri = new()
    {
        ["Alerte"] = mission => (int)mission.NiveauAlerteMission,
        ["DernierEvenement"] = mission => mission.DernierEvenementTri,
        ["DateSaisieLibelle"] = mission => mission.DateSaisie ?? DateTime.MinValue,
        ["DateSaisie"] = mission => mission.DateSaisie ?? DateTime.MinValue,
        ["Libelle"] = mission => mission.Libelle,
        ["StatutLibelle"] = mission => mission.StatutLibelle,
        ["Reference"] = mission => mission.Reference,
        ["LieuPrincipal"] = mission => mission.LieuPrincipal,
        ["Demarrage"] = mission => mission.DateDemarrageTri,
        ["Duree"] = mission => mission.DureeEnJours,
        ["Remote"] = mission => mission.RemoteTri,
        ["Client"] = mission => mission.Client,
        ["Origine"] = mission => mission.Origine,
        ["Activite"] = mission => mission.Activite,
        ["Interet"] = mission => mission.Interet,
        ["TjmPropose"] = mission => mission.TjmProposeValeur,
        ["TjmValide"] = mission => mission.TjmValideValeur,
        ["Commentaire"] = mission => mission.Commentaire,
        ["Revenu"] = mission => mission.RevenuSimule,
    };
    /// <summary>
    /// Created in the constructor only after the grid and its columns exist, and used by every
    /// Recharger, so it must be set before Load fires.
    /// </summary>
    private readonly GestionnaireTri<MissionAffiche> _tri;
    private readonly MissionRepository _depot = new();
    private readonly ParametreRepository _parametres = new();
    private readonly EvenementRepository _depotEvenements = new();
    private readonly ChampListe _filtreStatut = new() { Libelle = "Statut" };
    private readonly ChampTexte _filtreTexte = new() { Libelle = "Filtre (contient…)" };
    private readonly DataGridView _grille = new();
    private readonly Label _resume = new();

    /// <summary>
    /// Code-to-label tables for origins and activity domains, rebuilt on every Recharger so edited
    /// parameters show up without reopening the form.
    /// </summary>
    private Dictionary<string, string> _origines = new();
    private Dictionary<string, string> _activites = new();

    public MissionListForm()
    {
        Text = "Mes missions";
        Width = 1320;
        Height = 720;
        MinimumSize = new Size(900, 520);
        StartPosition = FormStartPosition.CenterParent;

        // The Fill grid is added first so the Top toolbar and Bottom status bar, added later,
        // claim their edges before the grid takes the remaining space.
        Controls.Add(ConstruireGrille());
        Controls.Add(ConstruireBarreOutils());
        Controls.Add(ConstruireBarreEtat());
        MemoireColonnes.Suivre(_grille, "TABLE_MISSION");
        // Uses the same "TABLE_MISSION" key as the column memory above, with the entry date column
        // as the default sort level.
        _tri = new GestionnaireTri<MissionAffiche>(_grille, ClesDeTri, "TABLE_MISSION", new NiveauTri("DateSaisieLibelle", false), _parametres);
        // A sort change reloads from the repository rather than just reordering the bound list,
        // because Recharger is where _tri.Appliquer and the header glyphs are applied.
        _tri.TriModifie += () => Recharger();
        Theme.Appliquer(this);

        Load += (_, _) =>
        {
            // The saved sort is loaded and the filter selected before the first Recharger, so the
            // first query and ordering already use them.
            _tri.Charger();
            ChargerFiltres();
            Recharger();
        };
    }

    private Control ConstruireBarreOutils()
    {
        // Outer 150-pixel strip holding the 74-pixel filter row and the 56-pixel action row.
        var haut = new Panel
        {
            Dock = DockStyle.Top,
            Height = 150,
            Padding = new Padding(10, 10, 10, 0)
        };

        var filtres = new Panel { Dock = DockStyle.Top, Height = 74 };
        _filtreStatut.SetBounds(0, 0, 260, 50);
        _filtreTexte.SetBounds(280, 0, 360, 50);
        // Validating the text field reloads immediately; the Refresh button does the same for a
        // status change.
        _filtreTexte.ValidationDemandee += (_, _) => Recharger();
        var reinit = new BoutonMaterial { Text = "Réinitialiser", Variante = VarianteBouton.Contour, Location = new Point(660, 18) };
        var actualiser = new BoutonMaterial { Text = "Rafraîchir", Variante = VarianteBouton.Contour, Location = new Point(800, 18) };
        reinit.Click += (_, _) => ReinitialiserFiltres();
        actualiser.Click += (_, _) => Recharger();
        filtres.Controls.AddRange([_filtreStatut, _filtreTexte, reinit, actualiser]);
        // Calculée après la création des boutons : AjouterADroite en a besoin.
        BoutonsEcran.AjouterADroite(filtres, this, 18);

        var actions = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 56 };
        var nouveau = new BoutonMaterial { Text = "Nouveau", Variante = VarianteBouton.Rempli };
        var modifier = new BoutonMaterial { Text = "Modifier", Variante = VarianteBouton.Teinte };
        var supprimer = new BoutonMaterial { Text = "Supprimer", Variante = VarianteBouton.Contour };
        var tri = new BoutonMaterial { Text = "Tri", Variante = VarianteBouton.Contour };
        // A new mission opens only if LimiteEvaluation.BloqueMission does not refuse it.
        nouveau.Click += (_, _) => { if (!LimiteEvaluation.BloqueMission(this)) { Ouvrir(null); } };
        // With a row selected the mission opens without the limit check; with none selected it
        // behaves like "Nouveau": if not blocked, Ouvrir(null) opens detail id 0.
        modifier.Click += (_, _) => { var mission = MissionSelectionnee(); if (mission != null || !LimiteEvaluation.BloqueMission(this)) { Ouvrir(mission); } };
        supprimer.Click += (_, _) => Supprimer(MissionSelectionnee());
        tri.Click += (_, _) => _tri.OuvrirPopup(this);
        actions.Controls.AddRange([nouveau, modifier, supprimer, tri]);

        // Filters are added after actions so, docking first, they sit above the action row.
        haut.Controls.Add(actions);
        haut.Controls.Add(filtres);
        return haut;
    }

    private Control ConstruireGrille()
    {
        var panel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(10, 10, 10, 10) };
        _grille.Dock = DockStyle.Fill;
        _grille.ReadOnly = true;
        _grille.AllowUserToAddRows = false;
        _grille.AllowUserToDeleteRows = false;
        _grille.MultiSelect = false;
        _grille.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        // Only the columns declared below are shown, not every public property of MissionAffiche.
        _grille.AutoGenerateColumns = false;

        Colonne("!", nameof(MissionAffiche.Alerte), 48, DataGridViewContentAlignment.MiddleCenter);
        Colonne("Date", nameof(MissionAffiche.DateSaisieLibelle), 100);
        Colonne("Libellé", nameof(MissionAffiche.Libelle), 240);
        Colonne("Statut", nameof(MissionAffiche.StatutLibelle), 170);
        Colonne("Intérêt", nameof(MissionAffiche.Interet), 110, DataGridViewContentAlignment.MiddleCenter);
        Colonne("Référence", nameof(MissionAffiche.Reference), 110);
        Colonne("Client", nameof(MissionAffiche.Client), 200);
        Colonne("Lieu", nameof(MissionAffiche.LieuPrincipal), 130);
        Colonne("Démarrage", nameof(MissionAffiche.Demarrage), 100);
        Colonne("Durée", nameof(MissionAffiche.Duree), 80);
        Colonne("Remote", nameof(MissionAffiche.Remote), 85, DataGridViewContentAlignment.MiddleRight);
        Colonne("Origine", nameof(MissionAffiche.Origine), 130);
        Colonne("Domaine d'activité", nameof(MissionAffiche.Activite), 160);
        Colonne("TJM proposé", nameof(MissionAffiche.TjmPropose), 110, DataGridViewContentAlignment.MiddleRight);
        Colonne("TJM validé", nameof(MissionAffiche.TjmValide), 110, DataGridViewContentAlignment.MiddleRight);
        Colonne("Revenu simulé", nameof(MissionAffiche.Revenu), 120, DataGridViewContentAlignment.MiddleRight);
        Colonne("Dernier évènement", nameof(MissionAffiche.DernierEvenement), 380);
        Colonne("Commentaires", nameof(MissionAffiche.Commentaire), 280);
        // Commentaires sur 3 lignes : on voit l'essentiel sans ouvrir la fiche.
        // Le dernier évènement sur 3 lignes également.
        Theme.StylerColonneMultiLignes(_grille, nameof(MissionAffiche.Commentaire), 3);
        // Three lines matches the three lines that MissionAffiche keeps from the comment text.
        Theme.StylerColonneMultiLignes(_grille, nameof(MissionAffiche.DernierEvenement), 3);

        // RowIndex is -1 on the header row, so double-clicking a header does not open anything.
        _grille.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) { Ouvrir(MissionSelectionnee()); } };
        BrancherMenuContextuel();
        // Texte complet en info-bulle : les colonnes ne montrent que les premières lignes.
        _grille.CellToolTipTextNeeded += (_, e) =>
        {
            // Rows not bound to a MissionAffiche are ignored; only the alert and last-event
            // columns get a custom tooltip, other columns keep theirs.
            if (e.RowIndex < 0 || _grille.Rows[e.RowIndex].DataBoundItem is not MissionAffiche mission) { return; }
            e.ToolTipText = _grille.Columns[e.ColumnIndex].DataPropertyName switch
            {
                nameof(MissionAffiche.Alerte) => mission.AlerteInfo,
                nameof(MissionAffiche.DernierEvenement) => mission.DernierEvenementInfo,
                _ => e.ToolTipText
            };
        };
        // TJM en couleur selon son niveau.
        _grille.CellFormatting += (_, e) =>
        {
            if (e.RowIndex < 0 || _grille.Rows[e.RowIndex].DataBoundItem is not MissionAffiche mission) { return; }
            // Only the one TJM column named by ProprieteTjmColoree is coloured, e.g. with a
            // validated rate of 600 only "TJM validé" changes colour and "TJM proposé" stays
            // default.
            if (_grille.Columns[e.ColumnIndex].DataPropertyName != mission.ProprieteTjmColoree) { return; }
            var couleur = mission.NiveauTjm switch
            {
                NiveauAlerte.Positif => Theme.Couleurs.Succes,
                NiveauAlerte.Alerte => Theme.Couleurs.Erreur,
                _ => Theme.Couleurs.SurSurface
            };
            e.CellStyle.ForeColor = couleur;
            // Positive and alert levels keep their colour when the row is selected; a neutral
            // level switches to the selected-row text colour instead.
            e.CellStyle.SelectionForeColor = mission.NiveauTjm == NiveauAlerte.Neutre ? Theme.Couleurs.SurConteneurPrincipal : couleur;
        };
        // Intérêt en étoiles sur la colonne.
        _grille.CellPainting += (_, e) =>
        {
            if (e.RowIndex < 0 || e.ColumnIndex < 0 || _grille.Columns[e.ColumnIndex].DataPropertyName != nameof(MissionAffiche.Interet))
            {
                return;
            }
            if (_grille.Rows[e.RowIndex].DataBoundItem is not MissionAffiche mission) { return; }
            // Paints background, borders and selection but not the numeric text, then draws the
            // stars over it; Handled stops the default painting from overwriting them.
            e.Paint(e.ClipBounds, DataGridViewPaintParts.All & ~DataGridViewPaintParts.ContentForeground);
            NoteEtoiles.Dessiner(e.Graphics!, e.CellBounds, mission.Interet);
            e.Handled = true;
        };

        panel.Controls.Add(_grille);
        return panel;
    }

    private void Colonne(string entete, string propriete, int largeur, DataGridViewContentAlignment alignement = DataGridViewContentAlignment.MiddleLeft)
    {
        // Programmatic sort mode means a header click never reorders rows by itself; order comes
        // from _tri.Appliquer and glyphs from _tri.MettreAJourGlyphes.
        _grille.Columns.Add(new DataGridViewTextBoxColumn
        {
            HeaderText = entete,
            DataPropertyName = propriete,
            Width = largeur,
            SortMode = DataGridViewColumnSortMode.Programmatic,
            DefaultCellStyle = { Alignment = alignement }
        });
    }

    private Control ConstruireBarreEtat()
    {
        // Bottom label that AfficherResume fills with the row count or an empty-list message.
        _resume.Dock = DockStyle.Bottom;
        _resume.Height = 34;
        _resume.AutoSize = false;
        _resume.Padding = new Padding(10, 10, 0, 0);
        return _resume;
    }

    /// <summary>Charge le combo de filtre des statuts.</summary>
    private void ChargerFiltres()
    {
        _filtreStatut.Definir(Combos.StatutsMission());
        // "#" is also the code ReinitialiserFiltres restores, so both start from the same status
        // selection.
        _filtreStatut.SelectionnerSansEvenement("#");
    }

    /// <summary>
    /// Selects without raising the filter's event, then reloads once explicitly.
    /// </summary>
    public void AppliquerFiltreStatut(string filtreStatut)
    {
        _filtreStatut.SelectionnerSansEvenement(filtreStatut);
        Recharger();
    }

    private void Recharger(long idASelectionner = 0)
    {
        // Zero means "keep the current selection"; an explicit id, e.g. 42 from a saved detail
        // form, selects that mission after reload instead.
        if (idASelectionner == 0)
        {
            idASelectionner = MissionSelectionnee()?.IdMission ?? 0;
        }
        _origines = LibellesParam("ORIGINE");
        _activites = LibellesParam("ACTIVITE");
        // The "-" code is sent to the repository as an empty status string.
        var filtreStatut = _filtreStatut.Code == "-" ? "" : _filtreStatut.Code;
        // One date snapshot is shared by the counts and by every row's alert computation, so all
        // rows are judged against the same day.
        var aujourdhui = DateTime.Today;
        var derniers = _depotEvenements.DerniersParMission();
        var contacts = CarteEvenement.ContactsParId();
        var relances = _depotEvenements.CompterParActionEtMission(aujourdhui, 3, "A_Relancer");
        var rappels = _depotEvenements.CompterParActionEtMission(aujourdhui, 5, "A_Rappel");
        // Missions absent from the event or count dictionaries get a null last event and zero
        // counts through GetValueOrDefault.
        var missions = _depot.Lister(filtreStatut, _filtreTexte.Texte)
            .Select(mission => new MissionAffiche(
                mission,
                LibelleParam(_origines, mission.OrigineCode),
                LibelleParam(_activites, mission.DomaineActivite),
                derniers.GetValueOrDefault(mission.IdMission),
                relances.GetValueOrDefault(mission.IdMission),
                rappels.GetValueOrDefault(mission.IdMission),
                aujourdhui,
                contacts))
            .ToList();
        // Sorted before binding; the grid shows the list in exactly this order.
        missions = _tri.Appliquer(missions);
        _grille.DataSource = missions;
        _tri.MettreAJourGlyphes();
        AfficherResume(missions);
        // Done last because rows only exist once DataSource is set.
        Selectionner(idASelectionner);
    }

    private void AfficherResume(List<MissionAffiche> missions)
    {
        _resume.ForeColor = Theme.Couleurs.SurSurfaceAttenue;
        // Only the text filter chooses the empty message: a status filter alone with no results
        // shows "Aucune mission.".
        if (missions.Count == 0)
        {
            _resume.Text = _filtreTexte.Texte.Trim().Length > 0 ? "Aucune mission ne correspond aux filtres." : "Aucune mission.";
            return;
        }
        // Singular for exactly one row, e.g. 1 gives "1 mission" and 7 gives "7 missions".
        _resume.Text = missions.Count == 1 ? "1 mission" : $"{missions.Count} missions";
    }

    private Dictionary<string, string> LibellesParam(string type)
    {
        // Grouping by code keeps the first value for a duplicated code, so ToDictionary never
        // fails on a repeated key.
        return _parametres.Lister(type).GroupBy(parametre => parametre.Code).ToDictionary(groupe => groupe.Key, groupe => groupe.First().Valeur);
    }

    private static string LibelleParam(Dictionary<string, string> libelles, string code)
    {
        // Empty or unknown codes are shown as the raw code, e.g. code "XYZ" absent from the table
        // displays "XYZ".
        return code.Length > 0 && libelles.TryGetValue(code, out var libelle) ? libelle : code;
    }

    private void Selectionner(long idMission)
    {
        // Id 0 or an id not in the filtered list leaves the grid's default current row unchanged.
        foreach (DataGridViewRow ligne in _grille.Rows)
        {
            if (ligne.DataBoundItem is MissionAffiche mission && mission.IdMission == idMission)
            {
                ligne.Selected = true;
                // Moving CurrentCell makes CurrentRow follow, which is what MissionSelectionnee
                // reads.
                _grille.CurrentCell = ligne.Cells[0];
                return;
            }
        }
    }

    private MissionAffiche? MissionSelectionnee()
    {
        // Reads the current row, not the Selected collection; null when the grid is empty.
        return _grille.CurrentRow?.DataBoundItem as MissionAffiche;
    }

    /// <summary>Menu contextuel des lignes : affiché seulement sur une ligne, qu'il sélectionne.</summary>
    private void BrancherMenuContextuel()
    {
        var menu = Menus.Contextuel();
        menu.Items.Add("Ajouter un évènement", null, (_, _) => AjouterUnEvenement(MissionSelectionnee()));
        _grille.ContextMenuStrip = menu;
        _grille.CellMouseDown += (_, evenement) =>
        {
            if (evenement.Button != MouseButtons.Right || evenement.RowIndex < 0) { return; }
            // A right-click makes the clicked row current so the menu acts on it; Math.Max maps
            // the row-header column (-1) to the first cell.
            _grille.CurrentCell = _grille.Rows[evenement.RowIndex].Cells[Math.Max(0, evenement.ColumnIndex)];
        };
        _grille.MouseDown += (_, evenement) =>
        {
            if (evenement.Button != MouseButtons.Right) { return; }
            var surLigne = _grille.HitTest(evenement.X, evenement.Y).RowIndex >= 0;
            // Detaching the menu when the click is outside any row keeps it from opening on empty
            // grid space or headers.
            _grille.ContextMenuStrip = surLigne ? menu : null;
        };
    }

    /// <summary>Ouvre la fiche de la mission et y lance l'ajout d'un évènement.</summary>
    private void AjouterUnEvenement(MissionAffiche? mission)
    {
        // Nothing happens without a current row, since the menu item can run with none.
        if (mission == null)
        {
            return;
        }
        // The id is copied so the local functions capture a plain value rather than the row
        // object.
        var idMission = mission.IdMission;
        MissionDetailForm CreerFiche() => CreerDetail(idMission);
        bool MemeMission(MissionDetailForm fenetre) => fenetre.IdMissionOuverte == idMission;
        // La réutilisation ouvre la fiche MDI sur l'action ; une fiche hors MDI est créée
        // préalablement pour déclencher l'action après affichage.
        var dejaOuverte = FenetresMdi.OuvrirOuActiver(CreerFiche, MemeMission);
        // A returned form is an MDI window found or created by OuvrirOuActiver; the event entry
        // starts on it directly.
        if (dejaOuverte != null)
        {
            dejaOuverte.AjouterUnEvenement();
            return;
        }

        using var modal = CreerDetail(idMission);
        // Deferred to Shown so the entry starts once the modal window is on screen; the using
        // disposes it after ShowDialog returns.
        modal.Shown += (_, _) => modal.AjouterUnEvenement();
        modal.ShowDialog(this);
    }

    public void ReinitialiserFiltres()
    {
        _filtreTexte.Texte = "";
        _filtreStatut.SelectionnerSansEvenement("#");
        Recharger();
    }

    private void Ouvrir(MissionAffiche? mission)
    {
        // Id 0 opens an empty detail form for a new mission.
        var idMission = mission?.IdMission ?? 0;
        // A null result means no MDI window was used, so the detail falls back to a modal dialog
        // owned by this form.
        if (FenetresMdi.OuvrirOuActiver(() => CreerDetail(idMission), fenetre => fenetre.IdMissionOuverte == idMission) is null)
        {
            using var detail = CreerDetail(idMission);
            detail.ShowDialog(this);
        }
    }

    private MissionDetailForm CreerDetail(long idMission)
    {
        var detail = new MissionDetailForm(idMission);
        // Every detail form is built here, so both the MDI and modal paths reload this list after
        // a save and select the saved id; the cast relies on the sender being that form.
        detail.Enregistree += (expediteur, _) => Recharger(((MissionDetailForm)expediteur).IdMissionEnregistree);
        return detail;
    }

    private void Supprimer(MissionAffiche? mission)
    {
        if (mission == null)
        {
            // Without a current row only an information message is shown.
            MessageBox.Show("Sélectionnez une mission.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // The confirmation adds the text from Ged.MentionSuppression for the number of files
        // counted for this mission.
        if (MessageBox.Show($"Confirmez-vous la suppression de la mission « {mission.Libelle} » ?"
            + "\n\nSes évènements et son historique seront supprimés également."
            + Ged.MentionSuppression(_depot.CompterFichiersEmportes(mission.IdMission)), Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
        {
            return;
        }
        // Delete first, then clear the mission's entries in Libelles, then reload so the row
        // disappears.
        _depot.Supprimer(mission.IdMission);
        Libelles.Vider("MISSION", mission.IdMission);
        Recharger();
    }

    /// <summary>Ligne affichée de la grille : la mission plus les libellés des paramètres.</summary>
    private sealed class MissionAffiche
    {
        /// <summary>
        /// Characters kept from the last event's text in the grid, against up to 30 lines in its
        /// tooltip.
        /// </summary>
        private const int MaxCaracteresCompteRendu = 55;
        private const int MaxLignesInfoBulle = 30;

        public MissionAffiche(Mission mission, string origineLibelle, string activiteLibelle,
            Evenement? dernierEvenement, int nbRelances, int nbRappels, DateTime aujourdhui, IReadOnlyDictionary<long, Contact> contacts)
        {
            IdMission = mission.IdMission;
            DateSaisie = mission.DateSaisie;
            DateSaisieLibelle = OutilsDate.VersChaine(mission.DateSaisie, "d", "");
            Libelle = mission.Libelle;
            StatutLibelle = mission.StatutLibelle;
            Reference = mission.Reference;
            LieuPrincipal = mission.LieuPrincipal;
            Demarrage = mission.DemarrageLibelle;
            Duree = mission.DureeLibelle;
            Remote = mission.RemoteLibelle;
            Origine = origineLibelle;
            Activite = activiteLibelle;
            Interet = mission.Interessant;
            // Kept to three lines, matching the three-line styling of the comment column.
            Commentaire = Outils.HtmlVersTexteLignes(mission.Commentaire, 3);
            var tiersType = TiersTypesEnum.Instance.Libelle(mission.TiersType);
            // Tiers label followed by its type in brackets only when the type label is non-empty,
            // e.g. "Alpha" and "Beta" give "Alpha [Beta]".
            Client = Libelles.Assembler(" ", mission.TiersLibelle, tiersType.Length > 0 ? "[" + tiersType + "]" : "");
            // TJM : proposé et validé ; la couleur porte sur le validé s'il existe, sinon sur le proposé.
            TjmRetenu = mission.TjmRetenu;
            TjmProposeValeur = mission.TjmDonne;
            TjmValideValeur = mission.TjmValide;
            // A zero or negative rate shows as blank rather than a formatted zero.
            TjmPropose = mission.TjmDonne > 0 ? Configuration.FormateMontant(mission.TjmDonne) : "";
            TjmValide = mission.TjmValide > 0 ? Configuration.FormateMontant(mission.TjmValide) : "";
            NiveauTjm = ReglesMetier.NiveauTjm(mission.TjmDonne, mission.TjmValide);
            // E.g. proposed 550 and validated 0 colours the proposed column; any validated rate
            // above 0 moves the colour to the validated column.
            ProprieteTjmColoree = mission.TjmValide > 0 ? nameof(TjmValide) : nameof(TjmPropose);
            // Only the second value of the simulation is kept; it is shown blank when not above
            // zero.
            var (_, revenu) = ReglesMetier.SimulerRevenus(mission.TjmDonne, mission.TjmValide, mission.NbJoursTravailles);
            RevenuSimule = revenu;
            Revenu = revenu > 0 ? Configuration.FormateMontant(revenu) : "";
            // Tri sur les valeurs, pas sur les libellés affichés.
            DateDemarrageTri = mission.DemarrageAsap ? DateTime.MinValue : (mission.DateDemarrage ?? DateTime.MaxValue);
            // Converts the duration to days for sorting: 20 JOUR gives 20, 1 ANNEE gives 365, and
            // any other period, e.g. 6 MOIS, multiplies by 30 to 180; the period is compared
            // case-insensitively.
            DureeEnJours = mission.DureePeriode.ToUpperInvariant() switch
            {
                "JOUR" => mission.DureeNombre,
                "ANNEE" => mission.DureeNombre * 365,
                _ => mission.DureeNombre * 30
            };
            // Undefined remote sorts below 0 % with -1.
            RemoteTri = mission.RemoteNonDefini ? -1 : mission.RemoteTaux;
            var (niveauAlerte, infoAlerte) = ReglesMetier.AlerteDeLaMission(mission.Statut, nbRelances, nbRappels, dernierEvenement?.EventDate, aujourdhui);
            NiveauAlerteMission = niveauAlerte;
            AlerteInfo = infoAlerte;
            // One symbol per alert level (relance, retard, rappel); other levels leave the cell
            // empty, with details in AlerteInfo.
            Alerte = niveauAlerte switch
            {
                ReglesMetier.AlerteMission.Relance => "↻",
                ReglesMetier.AlerteMission.Retard => "!",
                ReglesMetier.AlerteMission.Rappel => "★",
                _ => ""
            };
            // Date, action et contacts du dernier évènement, puis le début de son compte rendu.
            DernierEvenement = dernierEvenement == null ? ""
                : Libelles.Assembler(Environment.NewLine,
                    Libelles.Assembler(" — ", OutilsDate.VersChaine(dernierEvenement.EventDate, "d", ""), dernierEvenement.ActionLibelle,
                        CarteEvenement.ComposerContacts(dernierEvenement, mission.IdTiers, contacts)),
                    Outils.Debut(Outils.HtmlVersTexteUneLigne(dernierEvenement.EventDetail), MaxCaracteresCompteRendu));
            DernierEvenementInfo = dernierEvenement == null ? "" : Outils.HtmlVersTexteLignes(dernierEvenement.EventDetail, MaxLignesInfoBulle);
            // Sorting uses DateHeure while the display uses EventDate; missions without an event
            // sort as DateTime.MinValue.
            DernierEvenementTri = dernierEvenement?.DateHeure ?? DateTime.MinValue;
        }

        /// <summary>
        /// Properties are bound by name through DataPropertyName and nameof, so renaming one
        /// changes which column shows it.
        /// </summary>
        public long IdMission { get; }
        public DateTime? DateSaisie { get; }
        public string DateSaisieLibelle { get; }
        public string Libelle { get; }
        public string StatutLibelle { get; }
        public string Reference { get; }
        public string LieuPrincipal { get; }
        public string Demarrage { get; }
        public string Duree { get; }
        public string Remote { get; }
        public string Origine { get; }
        public string Client { get; }
        public string Activite { get; }
        public string Commentaire { get; }
        public int Interet { get; }
        public string TjmPropose { get; }
        public string TjmValide { get; }
        public string Revenu { get; }
        public int TjmRetenu { get; }
        public int TjmProposeValeur { get; }
        public int TjmValideValeur { get; }
        public string ProprieteTjmColoree { get; }
        public NiveauAlerte NiveauTjm { get; }
        public decimal RevenuSimule { get; }
        public DateTime DateDemarrageTri { get; }
        public int DureeEnJours { get; }
        public int RemoteTri { get; }
        public string Alerte { get; }
        public string AlerteInfo { get; }
        public ReglesMetier.AlerteMission NiveauAlerteMission { get; }
        public string DernierEvenement { get; }
        public string DernierEvenementInfo { get; }
        public DateTime DernierEvenementTri { get; }
    }
}

using MesMissions.Data;
using MesMissions.Models;
using MesMissions.Ui;
using MesMissions.Ui.Controls;

namespace MesMissions.Forms;

// ==========================================================================
//  Paramétrage de la todo liste.
//
//  Deux catalogues, chacun tenu dans un onglet.
//
//   - Étape : la colonne du kanban où une carte est rangée. Le nom interne
//     sert de clé (la carte garde NomEtape même si le libellé change) et son
//     rang suit sa place dans la liste. Le nom interne n'est pas affiché.
//
//   - Catégorie : la pastille de couleur d'une carte. Chacune a une couleur
//     qui lui est associée : c'est l'attribut de la catégorie.
//
//  L'ordre se change en déplaçant une ligne (Monter / Descendre) : toutes les
//  lignes sont alors renumérotées, ce qui corrige au passage les lignes qui
//  arrivaient au même rang.
// ==========================================================================
public class TodoParametrageForm : Form
{
    /// <summary>
    /// Shared by the checkbox column's Name and DataPropertyName, so it must match the
    /// EtapeAffichee.TableauBord property. The click handlers recognise that column by this name.
    /// </summary>
    private const string ColonneTableauBord = "TableauBord";

    /// <summary>
    /// Turns true after any write made from this dialog and never goes back to false. Whoever opens
    /// the form can read it after closing.
    /// </summary>
    public bool QuelqueChoseAChange { get; private set; }

    /// <summary>
    /// Each form opens its own repository instances: steps, categories, and cards (counted per
    /// step).
    /// </summary>
    private readonly TodoEtapeRepository _depotEtapes = new();
    private readonly TodoCategorieRepository _depotCategories = new();
    private readonly TodoRepository _depotCartes = new();

    // --- Construction : on pose les panneaux ---
    private readonly TabControl _onglets = new();
    private readonly DataGridView _grilleEtapes = new();
    private readonly DataGridView _grilleCategories = new();

    /// <summary>
    /// Summary text in the bottom bar. Its content depends on which tab is selected, so
    /// MettreAJourResume must run after both reloads and tab changes.
    /// </summary>
    private readonly Label _resume = new();

    /// <summary>
    /// The initial tab is optional and defaults to Étapes.
    /// </summary>
    public TodoParametrageForm(OngletTodoParametrage ongletInitial = OngletTodoParametrage.Etapes)
    {
        Text = "Paramétrage de la todo liste";
        Width = 720;
        Height = 560;
        MinimumSize = new Size(600, 440);
        StartPosition = FormStartPosition.CenterParent;

        // The Fill control is added before the docked bar. WinForms docks the last-added control
        // first, so the bottom bar takes its strip and the tabs fill what remains.
        Controls.Add(ConstruireOnglets());
        Controls.Add(ConstruireBarreBasse());
        Ui.Theme.Appliquer(this);

        // Grids are filled on Load rather than in the constructor. Setting SelectedIndex may raise
        // SelectedIndexChanged while the grids are still empty, so both reloads run afterwards and
        // recompute the summary.
        Load += (_, _) =>
        {
            // The enum value is used directly as the tab index. Tabs are added Étapes then
            // Catégories in ConstruireOnglets.
            _onglets.SelectedIndex = (int)ongletInitial;
            RechargerEtapes();
            RechargerCategories();
        };
    }

    // ----- Construction --------------------------------------------------

    private Control ConstruireOnglets()
    {
        _onglets.Dock = DockStyle.Fill;

        // Le titre de l'écran dit déjà « paramétrage ».
        var ongletEtapes = new TabPage("Étapes");
        // Same docking rule as the form: the grid (Fill) is added first, then the Top bar, so the
        // bar sits above the grid.
        ongletEtapes.Controls.Add(ConstruireGrilleEtapes());
        ongletEtapes.Controls.Add(ConstruireBarreEtapes());

        var ongletCategories = new TabPage("Catégories");
        ongletCategories.Controls.Add(ConstruireGrilleCategories());
        ongletCategories.Controls.Add(ConstruireBarreCategories());

        _onglets.TabPages.Add(ongletEtapes);
        _onglets.TabPages.Add(ongletCategories);
        // Only the summary changes with the tab; both grids keep their data.
        _onglets.SelectedIndexChanged += (_, _) => MettreAJourResume();

        return _onglets;
    }

    /// <summary>
    /// A new panel on every call, since each tab needs its own bar above its grid.
    /// </summary>
    private Panel NouvelleBarre() => new()
    {
        Dock = DockStyle.Top,
        Height = 64,
        Padding = new Padding(10, 10, 10, 0),
    };

    // Les boutons s'alignent à gauche : d'abord la création, puis le reste.
    private static FlowLayoutPanel Actions(params BoutonMaterial[] boutons)
    {
        // Docked left with AutoSize, so the buttons keep their natural width. No wrapping means
        // they stay on one line even when the window narrows.
        var panneau = new FlowLayoutPanel { Dock = DockStyle.Left, AutoSize = true, WrapContents = false };
        // A right margin of 10 on each button spaces them, including after the last one.
        foreach (var bouton in boutons) bouton.Margin = new Padding(0, 0, 10, 0);
        panneau.Controls.AddRange(boutons);
        return panneau;
    }

    // ----- Étapes --------------------------------------------------------

    private Control ConstruireBarreEtapes()
    {
        var barre = NouvelleBarre();
        var creer = new BoutonMaterial { Text = "Nouvelle", Variante = VarianteBouton.Rempli };
        var renommer = new BoutonMaterial { Text = "Renommer", Variante = VarianteBouton.Teinte };
        var supprimer = new BoutonMaterial { Text = "Supprimer", Variante = VarianteBouton.Contour };
        var monter = new BoutonMaterial { Text = "Monter", Variante = VarianteBouton.Contour };
        var descendre = new BoutonMaterial { Text = "Descendre", Variante = VarianteBouton.Contour };

        // Every button except creation reads the current row at click time. A null selection is
        // handled inside each action with a message.
        creer.Click += (_, _) => CreerEtape();
        renommer.Click += (_, _) => RenommerEtape(EtapeSelectionnee());
        supprimer.Click += (_, _) => SupprimerEtape(EtapeSelectionnee());
        // -1 moves the step one place toward the start of the list (left column of the kanban), +1
        // toward the end.
        monter.Click += (_, _) => DeplacerEtape(EtapeSelectionnee(), -1);
        descendre.Click += (_, _) => DeplacerEtape(EtapeSelectionnee(), +1);

        barre.Controls.Add(Actions(creer, renommer, supprimer, monter, descendre));
        return barre;
    }

    // ----- Catégories ----------------------------------------------------

    private Control ConstruireBarreCategories()
    {
        var barre = NouvelleBarre();
        var creer = new BoutonMaterial { Text = "Nouvelle", Variante = VarianteBouton.Rempli };
        var renommer = new BoutonMaterial { Text = "Renommer", Variante = VarianteBouton.Teinte };
        var couleur = new BoutonMaterial { Text = "Couleur…", Variante = VarianteBouton.Teinte };
        var supprimer = new BoutonMaterial { Text = "Supprimer", Variante = VarianteBouton.Contour };
        var monter = new BoutonMaterial { Text = "Monter", Variante = VarianteBouton.Contour };
        var descendre = new BoutonMaterial { Text = "Descendre", Variante = VarianteBouton.Contour };

        // Same wiring as the steps bar, plus the colour button.
        creer.Click += (_, _) => CreerCategorie();
        renommer.Click += (_, _) => RenommerCategorie(CategorieSelectionnee());
        couleur.Click += (_, _) => ChoisirLaCouleur(CategorieSelectionnee());
        supprimer.Click += (_, _) => SupprimerCategorie(CategorieSelectionnee());
        monter.Click += (_, _) => DeplacerCategorie(CategorieSelectionnee(), -1);
        descendre.Click += (_, _) => DeplacerCategorie(CategorieSelectionnee(), +1);

        barre.Controls.Add(Actions(creer, renommer, couleur, supprimer, monter, descendre));
        return barre;
    }

    // ----- Grilles -------------------------------------------------------

    private static Panel PoserGrille(DataGridView grille)
    {
        var conteneur = new Panel { Dock = DockStyle.Fill, Padding = new Padding(10) };
        grille.Dock = DockStyle.Fill;
        // ReadOnly means clicking the checkbox never edits the bound value. Every change goes
        // through an action method and a reload.
        grille.ReadOnly = true;
        grille.AllowUserToAddRows = false;
        grille.AllowUserToDeleteRows = false;
        // One row at a time: every action works on CurrentRow.
        grille.MultiSelect = false;
        grille.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        // Only the columns declared with Colonne or added by hand are shown. The Nom and IdEtape
        // properties therefore stay off screen.
        grille.AutoGenerateColumns = false;
        grille.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        conteneur.Controls.Add(grille);
        return conteneur;
    }

    // Colonne texte, alimentée par les propriétés d'EtapeAffichee et de
    // CategorieAffichee.
    private static DataGridViewColumn Colonne(
        DataGridView grille,
        string entete,
        string propriete,
        int poids,
        DataGridViewContentAlignment alignement = DataGridViewContentAlignment.MiddleLeft)
    {
        // Each column is bound through DataPropertyName, and the callers pass nameof to keep that
        // name in sync with the properties. Sorting is turned off so the grid always shows the
        // list in rank order.
        var colonne = new DataGridViewTextBoxColumn
        {
            HeaderText = entete,
            DataPropertyName = propriete,
            FillWeight = poids,
            SortMode = DataGridViewColumnSortMode.NotSortable,
        };
        colonne.DefaultCellStyle.Alignment = alignement;
        grille.Columns.Add(colonne);
        return colonne;
    }

    private Control ConstruireGrilleEtapes()
    {
        var conteneur = PoserGrille(_grilleEtapes);

        // Le libellé s'affiche sur un peu plus de la moitié : c'est le nom que
        // l'utilisateur a saisi. Le nom interne, lui, n'est montré nulle part :
        // il sert de clé à la carte et ne change jamais.
        Colonne(_grilleEtapes, "Étape", nameof(EtapeAffichee.Libelle), 70);
        // NbCartes is a string ("—" for zero), right-aligned like a number.
        Colonne(_grilleEtapes, "Cartes", nameof(EtapeAffichee.NbCartes), 20,
            DataGridViewContentAlignment.MiddleRight);
        _grilleEtapes.Columns.Add(new DataGridViewCheckBoxColumn
        {
            HeaderText = "Tableau de bord",
            DataPropertyName = ColonneTableauBord,
            Name = ColonneTableauBord,
            FillWeight = 25,
            SortMode = DataGridViewColumnSortMode.NotSortable,
        });
        // The tooltip hangs on the whole grid, not only the column. The limit of 2 is also written
        // in BasculerTableauBord.
        new ToolTip().SetToolTip(_grilleEtapes,
            "Cochez les étapes dont la tuile « Todo liste » du tableau de bord compte les cartes " +
            $"({2} au plus).");

        // Un clic dans la case la retourne. Les autres colonnes ne font rien
        // au clic — seul le double clic renomme.
        _grilleEtapes.CellContentClick += (_, e) =>
        {
            // RowIndex -1 is the header row, which has no bound item.
            if (e.RowIndex >= 0 && _grilleEtapes.Columns[e.ColumnIndex].Name == ColonneTableauBord)
            {
                if (_grilleEtapes.Rows[e.RowIndex].DataBoundItem is EtapeAffichee etape)
                    BasculerTableauBord(etape);
            }
        };
        _grilleEtapes.CellDoubleClick += (_, e) =>
        {
            // Skips the checkbox column so a double click there does not open the rename box on
            // top of the toggle.
            if (e.RowIndex >= 0 && _grilleEtapes.Columns[e.ColumnIndex].Name != ColonneTableauBord)
                RenommerEtape(EtapeSelectionnee());
        };
        return conteneur;
    }

    private Control ConstruireGrilleCategories()
    {
        var conteneur = PoserGrille(_grilleCategories);
        // Fill weights 50/25/25 split the width into half for the label and a quarter each for
        // colour and count.
        Colonne(_grilleCategories, "Catégorie", nameof(CategorieAffichee.Libelle), 50);

        // Pas de colonne « image » : on colorie toute la cellule. Lisible d'un
        // coup d'œil, et le libellé s'écrit dans une teinte lisible sur ce fond.
        Colonne(_grilleCategories, "Couleur", nameof(CategorieAffichee.Couleur), 25,
            DataGridViewContentAlignment.MiddleCenter);
        Colonne(_grilleCategories, "Cartes", nameof(CategorieAffichee.NbCartes), 25,
            DataGridViewContentAlignment.MiddleRight);

        // Runs for every cell it draws, so the colour is applied again on each repaint and after
        // each reload.
        _grilleCategories.CellFormatting += (_, e) =>
        {
            // Only the Couleur column is painted; the header and other columns keep the theme's
            // style.
            if (e.RowIndex < 0
                || _grilleCategories.Columns[e.ColumnIndex].DataPropertyName != nameof(CategorieAffichee.Couleur))
                return;
            if (_grilleCategories.Rows[e.RowIndex].DataBoundItem is not CategorieAffichee categorie)
                return;

            var peinte = categorie.CouleurPeinte;
            // The selection colours are set to the same value so a selected row does not hide the
            // category colour behind the highlight.
            e.CellStyle.BackColor = peinte;
            e.CellStyle.SelectionBackColor = peinte;
            // The text stays the stored colour string. Palette.TexteLisible picks a text colour
            // readable on that background.
            e.CellStyle.ForeColor = Palette.TexteLisible(peinte);
            e.CellStyle.SelectionForeColor = Palette.TexteLisible(peinte);
        };

        _grilleCategories.CellDoubleClick += (_, e) =>
        {
            // Unlike the steps grid, any column opens the rename box here because there is no
            // checkbox column.
            if (e.RowIndex >= 0) RenommerCategorie(CategorieSelectionnee());
        };
        return conteneur;
    }

    private Control ConstruireBarreBasse()
    {
        var barre = new Panel
        {
            Dock = DockStyle.Bottom,
            Height = 56,
            Padding = new Padding(10, 0, 10, 10),
        };

        _resume.Dock = DockStyle.Fill;
        _resume.AutoSize = false;
        _resume.TextAlign = ContentAlignment.MiddleLeft;

        var boutonFermer = BoutonsEcran.Fermer(this);
        // CancelButton makes Escape trigger the close button.
        CancelButton = boutonFermer;

        var actions = new FlowLayoutPanel { Dock = DockStyle.Right, AutoSize = true, WrapContents = false };
        actions.Controls.Add(boutonFermer);

        // Same docking rule: the Fill label is added before the right-docked button panel, so the
        // panel takes its width first.
        barre.Controls.Add(_resume);
        barre.Controls.Add(actions);
        return barre;
    }

    // ----- Rechargement des grilles --------------------------------------

    private void RechargerEtapes(long idASelectionner = 0)
    {
        // 0 means "no id given": the current row's id is kept, so a plain reload does not lose the
        // selection. If nothing is selected it stays 0 and no row matches.
        if (idASelectionner == 0) idASelectionner = EtapeSelectionnee()?.IdEtape ?? 0;

        // A step with no cards is absent from the count dictionary. GetValueOrDefault then gives
        // 0, which EtapeAffichee shows as "—".
        var cartes = _depotCartes.CompterParEtape();
        // A set of names of the steps followed by the dashboard. The checkbox is derived from it,
        // matching by Nom rather than id.
        var suivies = _depotEtapes.EtapesTableauBord().Select(etape => etape.Nom).ToHashSet();
        var etapes = _depotEtapes.ListerTout()
            .Select(etape => new EtapeAffichee(
                etape,
                cartes.GetValueOrDefault(etape.Nom),
                tableauBord: suivies.Contains(etape.Nom)))
            .ToList();

        // Replacing DataSource resets the current row, hence the reselection on the next line.
        _grilleEtapes.DataSource = etapes;
        Selectionner(_grilleEtapes, ligne => ligne is EtapeAffichee etape && etape.IdEtape == idASelectionner);
        MettreAJourResume();
    }

    private void RechargerCategories(long idASelectionner = 0)
    {
        if (idASelectionner == 0) idASelectionner = CategorieSelectionnee()?.IdCategorie ?? 0;

        // One CompterCartes call per category, made while the display list is built.
        var categories = _depotCategories.ListerTout()
            .Select(categorie => new CategorieAffichee(categorie, _depotCategories.CompterCartes(categorie.IdTodoCategorie)))
            .ToList();

        _grilleCategories.DataSource = categories;
        Selectionner(_grilleCategories, ligne => ligne is CategorieAffichee categorie && categorie.IdCategorie == idASelectionner);
        MettreAJourResume();
    }

    // Reprend la sélection faite avant le rechargement. Sans ça, chaque clic
    // sur Monter / Descendre renverrait la grille en tête.
    private static void Selectionner(DataGridView grille, Func<object, bool> correspond)
    {
        // Stops at the first match. If none matches (deleted row, id 0), the grid's default
        // position is kept.
        foreach (DataGridViewRow ligne in grille.Rows)
        {
            if (!correspond(ligne.DataBoundItem)) continue;

            ligne.Selected = true;
            // Setting CurrentCell moves CurrentRow, which the EtapeSelectionnee and
            // CategorieSelectionnee helpers read. Selected alone would only highlight the row.
            grille.CurrentCell = ligne.Cells[0];
            return;
        }
    }

    private void MettreAJourResume()
    {
        _resume.ForeColor = Ui.Theme.Couleurs.SurSurfaceAttenue;

        // Index 0 is the Étapes tab, as added in ConstruireOnglets.
        if (_onglets.SelectedIndex == 0)
        {
            // AllowUserToAddRows is off, so Rows.Count equals the number of bound items.
            var nb = _grilleEtapes.Rows.Count;
            _resume.Text = nb switch
            {
                0 => "Aucune étape : le kanban n'a aucune colonne.",
                1 => "1 étape — une colonne du kanban",
                _ => $"{nb} étapes — autant de colonnes, de gauche à droite",
            };

            // Signalé seulement s'il y a au moins une étape.
            if (nb > 0 && _grilleEtapes.Rows.Cast<DataGridViewRow>()
                .All(ligne => ligne.DataBoundItem is EtapeAffichee etape && !etape.TableauBord))
            {
                // Added after the count sentence. With three steps and none ticked, the text
                // becomes "3 étapes — … — aucune n'est suivie par le tableau de bord".
                _resume.Text += " — aucune n'est suivie par le tableau de bord";
            }
        }
        else
        {
            var nb = _grilleCategories.Rows.Count;
            _resume.Text = nb switch
            {
                0 => "Aucune catégorie. Utilisez « Nouvelle » pour en créer une.",
                1 => "1 catégorie",
                _ => $"{nb} catégories",
            };
        }
    }

    // ----- Sélection courante --------------------------------------------

    private EtapeAffichee? EtapeSelectionnee() => _grilleEtapes.CurrentRow?.DataBoundItem as EtapeAffichee;
    /// <summary>
    /// Both helpers return null when no row is current or the row is not the expected display type.
    /// Every action starts by checking for that.
    /// </summary>
    private CategorieAffichee? CategorieSelectionnee() => _grilleCategories.CurrentRow?.DataBoundItem as CategorieAffichee;

    private void Prevenir(string message) =>
        MessageBox.Show(message, Text, MessageBoxButtons.OK, MessageBoxIcon.Information);

    // ----- Actions : étapes ----------------------------------------------

    private void CreerEtape()
    {
        // Un libellé resaisi à l'identique se voit signaler le doublon.
        using var saisie = new SaisieValeurForm(
            "Nouvelle étape", "Libellé", "", 40,
            valeur => _depotEtapes.LibelleExiste(valeur)
                ? "Cette étape existe déjà."
                : "");
        // The dialog is opened from this form so it stays on top; any result other than OK
        // abandons creation.
        if (saisie.ShowDialog(this) != DialogResult.OK) return;

        // The label is what the user typed. The internal name comes from the repository based on
        // that label and is never edited again.
        var etape = new EtapeTodo { Libelle = saisie.Valeur, Nom = _depotEtapes.NomDisponible(saisie.Valeur) };
        var erreur = etape.Valider();
        // Valider reports problems as a non-empty message, and nothing is saved in that case.
        if (erreur != "")
        {
            MessageBox.Show(erreur, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        QuelqueChoseAChange = true;
        // Enregistrer's return value is used as the id to select, which puts the new step on the
        // current row.
        RechargerEtapes(_depotEtapes.Enregistrer(etape));
    }

    private void RenommerEtape(EtapeAffichee? selection)
    {
        if (selection == null) { Prevenir("Sélectionnez une étape."); return; }

        using var saisie = new SaisieValeurForm(
            "Renommer l'étape", "Libellé", selection.Libelle, 40,
            valeur => _depotEtapes.LibelleExiste(valeur, selection.IdEtape)
                ? "Cette étape existe déjà."
                : "");
        if (saisie.ShowDialog(this) != DialogResult.OK) return;

        // The step is read again after the dialog because it may have been deleted in the
        // meantime. If it is gone, the grid is reloaded without it.
        var etape = _depotEtapes.TrouveParId(selection.IdEtape);
        if (etape == null) { Prevenir("Cette étape n'existe plus."); RechargerEtapes(); return; }

        // Only the label changes. Nom stays the same, so the cards that reference it still match.
        etape.Libelle = saisie.Valeur;
        _depotEtapes.Enregistrer(etape);
        QuelqueChoseAChange = true;
        RechargerEtapes(etape.IdTodoEtape);
    }

    private void SupprimerEtape(EtapeAffichee? selection)
    {
        if (selection == null) { Prevenir("Sélectionnez une étape."); return; }

        // Checked before the card count and the confirmation, so this step can never reach the
        // delete call from this dialog.
        if (ListesTodo.EstIndispensable(selection.Nom))
        {
            Prevenir("L'étape « " + selection.Libelle + " » ne peut pas être supprimée.\n\n" +
                     "Une carte nouvelle s'y range par défaut.");
            return;
        }

        // Une étape qui porte encore des cartes n'est pas supprimée :
        // l'utilisateur doit les déplacer lui-même.
        var nbCartes = _depotCartes.Compter(selection.Nom);
        if (nbCartes > 0)
        {
            Prevenir(
                $"L'étape « {selection.Libelle} » porte {nbCartes} carte(s).\n\n" +
                "Déplacez-les vers une autre étape avant de la supprimer.");
            // Reselects the same row after the message; nothing was written.
            RechargerEtapes(selection.IdEtape);
            return;
        }

        var reponse = MessageBox.Show(
            "Confirmez-vous la suppression de l'étape « " + selection.Libelle + " » ?",
            Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
        if (reponse != DialogResult.Yes) return;

        // A false return means the repository refused the deletion. The message explains this as a
        // card having just been filed there.
        if (!_depotEtapes.Supprimer(selection.IdEtape))
        {
            Prevenir("Une carte vient d'être rangée dans cette étape : elle est conservée.");
        }

        // Set and reloaded whether or not the repository actually deleted.
        QuelqueChoseAChange = true;
        RechargerEtapes();
    }

    // Cocher une étape la fait suivre par le tableau de bord, dans la limite
    // de deux étapes ; la décocher la retire.
    private void BasculerTableauBord(EtapeAffichee selection)
    {
        // Read fresh from the repository rather than from the checkbox shown, so the toggle works
        // from the stored state. Steps are matched by Nom.
        var suivies = _depotEtapes.EtapesTableauBord().Select(etape => etape.Nom).ToList();

        if (suivies.Contains(selection.Nom))
        {
            suivies.Remove(selection.Nom);
        }
        else
        {
            // Unticking is always allowed; only adding a third followed step is refused. With 2
            // already followed, the count check blocks the addition.
            if (suivies.Count >= 2)
            {
                Prevenir(
                    $"Le tableau de bord suit déjà {2} étapes.\n\n" +
                    "Décochez-en une avant d'en cocher une autre.");
                // Nothing is written. The reload redraws the checkbox from the stored state and
                // keeps the row selected.
                RechargerEtapes(selection.IdEtape);
                return;
            }
            suivies.Add(selection.Nom);
        }

        // The whole list of followed names is written back in one call, not just the toggled step.
        _depotEtapes.DefinirEtapesTableauBord(suivies);
        QuelqueChoseAChange = true;
        RechargerEtapes(selection.IdEtape);
    }

    // ----- Ordre de l'étape ----------------------------------------------

    private void DeplacerEtape(EtapeAffichee? selection, int sens)
    {
        if (selection == null) { Prevenir("Sélectionnez une étape."); return; }

        // The list position is used as the rank. After Renumeroter, the step at index k has Ordre
        // k+1, both in memory and in the repository.
        var etapes = _depotEtapes.ListerTout();
        Renumeroter(etapes.Count, rang => etapes[rang].Ordre, (rang, ordre) =>
        {
            etapes[rang].Ordre = ordre;
            _depotEtapes.MettreAJourOrdre(etapes[rang].IdTodoEtape, ordre);
        });

        // Searched by id because the grid row may no longer match the stored list.
        var index = etapes.FindIndex(etape => etape.IdTodoEtape == selection.IdEtape);
        var cible = index + sens;
        // Stops at either end (Monter on the first row, Descendre on the last) or when the step
        // has vanished. Any renumbering already written is kept, and the flag is not set.
        if (index < 0 || cible < 0 || cible >= etapes.Count) return;

        // Swaps the two neighbours' ranks using the in-memory values, which these calls leave
        // untouched, so the two writes can go in either order. For example, Monter on index 2
        // writes rank 2 for it and rank 3 for the row at index 1.
        _depotEtapes.MettreAJourOrdre(etapes[index].IdTodoEtape, etapes[cible].Ordre);
        _depotEtapes.MettreAJourOrdre(etapes[cible].IdTodoEtape, etapes[index].Ordre);

        QuelqueChoseAChange = true;
        RechargerEtapes(selection.IdEtape);
    }

    // ----- Actions : catégories ------------------------------------------

    private void CreerCategorie()
    {
        using var saisie = new SaisieValeurForm(
            "Nouvelle catégorie", "Libellé", "", 40,
            valeur => _depotCategories.LibelleExiste(valeur)
                ? "Cette catégorie existe déjà."
                : "");
        if (saisie.ShowDialog(this) != DialogResult.OK) return;

        // Only the label is set here; the colour is chosen right after saving.
        var categorie = new CategorieTodo { Libelle = saisie.Valeur };
        var erreur = categorie.Valider();
        if (erreur != "")
        {
            MessageBox.Show(erreur, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        var id = _depotCategories.Enregistrer(categorie);
        QuelqueChoseAChange = true;
        // Selecting the new id makes it the current row, which the next line relies on.
        RechargerCategories(id);

        // Une catégorie nouvelle : on fait choisir sa couleur dans la foulée.
        ChoisirLaCouleur(CategorieSelectionnee());
    }

    private void RenommerCategorie(CategorieAffichee? selection)
    {
        if (selection == null) { Prevenir("Sélectionnez une catégorie."); return; }

        using var saisie = new SaisieValeurForm(
            "Renommer la catégorie", "Libellé", selection.Libelle, 40,
            valeur => _depotCategories.LibelleExiste(valeur, selection.IdCategorie)
                ? "Cette catégorie existe déjà."
                : "");
        if (saisie.ShowDialog(this) != DialogResult.OK) return;

        var categorie = _depotCategories.TrouveParId(selection.IdCategorie);
        if (categorie == null) { Prevenir("Cette catégorie n'existe plus."); RechargerCategories(); return; }

        categorie.Libelle = saisie.Valeur;
        _depotCategories.Enregistrer(categorie);
        QuelqueChoseAChange = true;
        RechargerCategories(categorie.IdTodoCategorie);
    }

    private void ChoisirLaCouleur(CategorieAffichee? selection)
    {
        if (selection == null) { Prevenir("Sélectionnez une catégorie."); return; }

        using var boite = new ColorDialog
        {
            Color = selection.CouleurPeinte,
            FullOpen = true,
            AnyColor = true,
        };
        if (boite.ShowDialog(this) != DialogResult.OK) return;

        var categorie = _depotCategories.TrouveParId(selection.IdCategorie);
        // The category is read again after the dialog, as in the rename, in case it was deleted
        // meanwhile.
        if (categorie == null) { Prevenir("Cette catégorie n'existe plus."); RechargerCategories(); return; }

        // Stored as an HTML colour string: red 255, green 128, blue 0 gives "#FF8000".
        categorie.Couleur = ColorTranslator.ToHtml(boite.Color);
        _depotCategories.Enregistrer(categorie);
        QuelqueChoseAChange = true;
        RechargerCategories(categorie.IdTodoCategorie);
    }

    private void SupprimerCategorie(CategorieAffichee? selection)
    {
        if (selection == null) { Prevenir("Sélectionnez une catégorie."); return; }

        // Les cartes ne disparaissent pas : elles restent, sans catégorie.
        var nbCartes = _depotCategories.CompterCartes(selection.IdCategorie);
        // The warning about cards left without a category only appears when there is at least one.
        var question = nbCartes == 0
            ? "Confirmez-vous la suppression de la catégorie « " + selection.Libelle + " » ?"
            : $"Confirmez-vous la suppression de la catégorie « {selection.Libelle} » ?\n\n" +
              $"{nbCartes} carte(s) resteront, sans catégorie.";

        var reponse = MessageBox.Show(question, Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
        if (reponse != DialogResult.Yes) return;

        // The return value is not checked; the grid is reloaded in any case.
        _depotCategories.Supprimer(selection.IdCategorie);
        QuelqueChoseAChange = true;
        RechargerCategories();
    }

    // ----- Ordre de la catégorie -----------------------------------------

    private void DeplacerCategorie(CategorieAffichee? selection, int sens)
    {
        if (selection == null) { Prevenir("Sélectionnez une catégorie."); return; }

        // Same two-step move as for steps: renumber by list position, then swap with the
        // neighbour.
        var categories = _depotCategories.ListerTout();
        Renumeroter(categories.Count, rang => categories[rang].Ordre, (rang, ordre) =>
        {
            categories[rang].Ordre = ordre;
            _depotCategories.MettreAJourOrdre(categories[rang].IdTodoCategorie, ordre);
        });

        var index = categories.FindIndex(categorie => categorie.IdTodoCategorie == selection.IdCategorie);
        var cible = index + sens;
        // Same guard as for steps: nothing is swapped at either end or if the category has
        // disappeared.
        if (index < 0 || cible < 0 || cible >= categories.Count) return;

        _depotCategories.MettreAJourOrdre(categories[index].IdTodoCategorie, categories[cible].Ordre);
        _depotCategories.MettreAJourOrdre(categories[cible].IdTodoCategorie, categories[index].Ordre);

        QuelqueChoseAChange = true;
        RechargerCategories(selection.IdCategorie);
    }

    // Deux lignes au même rang empêchent l'échange : on renumérote d'abord la
    // liste dans son ordre actuel (1, 2, 3…).
    private static void Renumeroter(int nombre, Func<int, int> ordreActuel, Action<int, int> poser)
    {
        // Only ranks that differ are written. For ranks 1, 1, 3, only the second row is rewritten
        // to 2, giving 1, 2, 3; a list already at 1, 2, 3 causes no write.
        for (var rang = 0; rang < nombre; rang++)
            if (ordreActuel(rang) != rang + 1) poser(rang, rang + 1);
    }

    // Une étape telle que la grille l'affiche : son id permet de la retrouver
    // après recalcul de l'ordre.
    private sealed class EtapeAffichee
    {
        // Le nom interne reste caché : c'est la clé de la carte.
        public EtapeAffichee(EtapeTodo etape, int nbCartes, bool tableauBord)
        {
            IdEtape = etape.IdTodoEtape;
            Nom = etape.Nom;
            Libelle = etape.Libelle;
            TableauBord = tableauBord;
            // Zero cards shows a dash instead of "0" in the count column.
            NbCartes = nbCartes == 0 ? "—" : nbCartes.ToString();
        }

        public long IdEtape { get; }
        /// <summary>
        /// Not bound to any column. It is used to look up deletion rights, card counts and
        /// dashboard following.
        /// </summary>
        public string Nom { get; }
        public string Libelle { get; }
        public bool TableauBord { get; }
        public string NbCartes { get; }
    }

    // Une catégorie comme la grille l'affiche : son id permet de la retrouver
    // après recalcul de l'ordre.
    private sealed class CategorieAffichee
    {
        public CategorieAffichee(CategorieTodo categorie, int nbCartes)
        {
            IdCategorie = categorie.IdTodoCategorie;
            Libelle = categorie.Libelle;
            // Couleur is the stored string shown as cell text. CouleurPeinte is what
            // CouleursTodo.De makes of it, used for the cell background and as the colour dialog's
            // starting point.
            Couleur = categorie.Couleur;
            CouleurPeinte = CouleursTodo.De(categorie.Couleur);
            NbCartes = nbCartes == 0 ? "—" : nbCartes.ToString();
        }

        public long IdCategorie { get; }
        public string Libelle { get; }
        public string Couleur { get; }
        public Color CouleurPeinte { get; }
        public string NbCartes { get; }
    }
}

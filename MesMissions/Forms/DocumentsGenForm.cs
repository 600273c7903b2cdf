/*
 * Lists documents grouped under collapsible category header rows and edits the selected one: its
 * title, HTML body, category, ribbon mode and free-window flag. Recharger rebuilds the grid from
 * the repository. It passes the documents through Retenus, which applies an accent- and
 * case-insensitive filter, then through Regrouper, which inserts the header rows.
 * ChargerDocumentSelectionne then copies the chosen document into the editors. The shared flags
 * _chargementEnCours and _modifie stop loading done by code from counting as an edit, and most
 * actions that reload the grid call EnregistrerSiModifie first so pending edits are written
 * beforehand. Drag-and-drop and the arrow buttons rewrite the Ordre values of a category as 1..n,
 * and notes dropped into the editor wait in _notesDeposees until the document is saved.
 */
using System.Globalization;
using MesMissions.Controls;
using MesMissions.Core;
using MesMissions.Data;
using MesMissions.Models;
using MesMissions.Ui;
using MesMissions.Ui.Controls;

namespace MesMissions.Forms;

/// <summary>Documents généraux sans événement. Chargement indépendant pour rester accessible.</summary>
public class DocumentsGenForm : Form, ICibleTexteNote
{
    private readonly DocumentRepository _depot = new();
    private readonly DocCategorieRepository _depotCategories = new();
    /// <summary>
    /// With FixedPanel.Panel1 the list keeps its width when the window is resized, and the minimum
    /// sizes keep the list at 280 px or more and the editor at 420 px or more.
    /// </summary>
    private readonly SeparateurMaterial _split = new()
    {
        Dock = DockStyle.Fill, FixedPanel = FixedPanel.Panel1, Panel1MinSize = 280, Panel2MinSize = 420,
    };
    private readonly DataGridView _grille = new();
    /// <summary>
    /// Ids of collapsed category headers, with 0 standing for the uncategorised group; held only in
    /// memory for the life of the form and consulted by Regrouper on every reload.
    /// </summary>
    private readonly HashSet<long> _categoriesRepliees = new();
    private readonly Label _resume = new();
    private readonly ChampTexte _titre = new() { Libelle = "Titre du document" };
    private readonly ChampTexte _filtre = new() { Libelle = "Filtre (contient…)" };
    /// <summary>
    /// These three panels are assigned during construction and read by PlacerLeFiltre, which must
    /// cope with them still being null.
    /// </summary>
    private Panel _zoneFiltre;
    private Panel _barreActions;
    private Carte _carteContenu;
    private readonly ChampListe _categorie = new() { Libelle = "Catégorie" };
    private readonly CheckBox _rubanComplet = new() { Text = "Ruban complet", AutoSize = true };
    private readonly CheckBox _fenetreLibre = new() { Text = "Fenêtre libre", AutoSize = true };
    private readonly HtmlEditor _editeur = new();
    private readonly Label _rappelFenetreLibre = new() { Text = "Ce document s'affiche dans sa propre fenêtre.", Dock = DockStyle.Fill, AutoSize = false, TextAlign = ContentAlignment.MiddleCenter };
    private readonly Panel _zoneFenetreLibre = new() { Dock = DockStyle.Fill, Visible = false };
    private readonly BoutonMaterial _ouvrirFenetreLibre = new() { Text = "Ouvrir la fenêtre du document", Variante = VarianteBouton.Teinte };
    /// <summary>
    /// Id of the document currently loaded in the editors, or 0 when none is; Enregistrer writes
    /// the editors back to this id.
    /// </summary>
    private long _idCourant;
    /// <summary>
    /// Trimmed filter text actually in force; the field's own text can differ until the user
    /// validates or presses Rafraîchir, and an empty value means no filter.
    /// </summary>
    private string _filtreApplique = "";
    /// <summary>
    /// Set by MarquerModifie and Retenir, and cleared by a save, a load or a delete;
    /// EnregistrerSiModifie writes only when it is true.
    /// </summary>
    private bool _modifie;
    /// <summary>
    /// True while code fills the grid or the editors, so that selection and change handlers ignore
    /// the events this raises.
    /// </summary>
    private bool _chargementEnCours;
    private const int LargeurFiltre = 300;
    /// <summary>
    /// 300 px field + 10 px gap + 90 px for the Rafraîchir button + 30 px margin = 430 px; the
    /// button's x of 310 is the field width plus the gap.
    /// </summary>
    private const int LargeurZoneFiltre = LargeurFiltre + 10 + 90 + 30;
    private const int CoteFleche = 34;
    /// <summary>
    /// Row pressed with the mouse; the drag only starts on the first move with the left button
    /// held, so a plain click never starts one.
    /// </summary>
    private LigneDocuments? _ligneSaisie;
    /// <summary>
    /// Grid row drawn with the drop outline by SoulignerLaCible; -1 means no row.
    /// </summary>
    private int _rangSurvole = -1;
    /// <summary>
    /// Each dropped note paired with the document it went into; an entry stays until
    /// ConclureLesNotesDeposees reports it done after a save.
    /// </summary>
    private readonly List<(NoteMobile Note, long IdDocument)> _notesDeposees = new();

    public DocumentsGenForm()
    {
        Text = "Documents généraux";
        Width = 1200;
        Height = 760;
        MinimumSize = new Size(900, 600);
        StartPosition = FormStartPosition.CenterScreen;
        // The split is added before the bottom bar: docking lays out controls in reverse z-order,
        // so the bar, added later, takes the bottom strip first and the Fill split gets what
        // remains.
        ConstruirePanneauGauche();
        ConstruirePanneauDroit();
        Controls.Add(_split);
        Controls.Add(ConstruireBarreActions());
        MemoireSeparateur.Suivre(_split, "DocumentsGen.Liste", 360);
        // La largeur du formulaire n'est connue qu'à l'affichage : on n'y
        // accroche le filtre qu'une fois cette largeur définitive.
        Shown += (_, _) => PlacerLeFiltre();
        MenuIa.Poser(_editeur, this);

        Theme.Appliquer(this);
        _titre.Font = Typographie.TitreGrand;

        // Loading waits for Load, so the constructor reads nothing from the repositories.
        Load += (_, _) => Demarrer();
        // Closing the window writes pending edits without asking.
        FormClosing += (_, _) => EnregistrerSiModifie();
        // A note dropped elsewhere on the form becomes a new document in the category of the
        // current grid row.
        ConversionNotes.AccepterLesNotes(this, (note, _) => NouveauDocumentDepuisNote(note, CategorieAffichee()));
    }

    /// <summary>Barre d'actions fixe, hors du formulaire défilant (VM-9 §1.7).</summary>
    private Control ConstruireBarreActions()
    {
        Panel barre = new() { Dock = DockStyle.Bottom, Height = 66, Padding = new Padding(10, 10, 10, 0) };
        _barreActions = barre;
        // A 16 px top margin inside the 10 px bar padding puts the buttons at y 26, the same
        // height as Rafraîchir, which sits at 16 inside the filter zone placed at y 10.
        Padding marge = new(0, 16, 0, 0);
        FlowLayoutPanel ajout = new() { Dock = DockStyle.Left, AutoSize = true, WrapContents = false, Padding = marge };
        BoutonMaterial nouveau = new() { Text = "Nouveau", Variante = VarianteBouton.Rempli };
        BoutonMaterial supprimer = new() { Text = "Supprimer", Variante = VarianteBouton.Contour };
        nouveau.Click += (_, _) => Nouveau();
        supprimer.Click += (_, _) => Supprimer();
        BoutonMaterial monter = BoutonFleche("▲", -1);
        BoutonMaterial descendre = BoutonFleche("▼", +1);
        // Un peu d'air entre Supprimer et Monter :
        // deux boutons trop serrés se lisent comme un seul.
        monter.Margin = new Padding(10, monter.Margin.Top, 0, monter.Margin.Bottom);
        ToolTip aideFleches = new();
        aideFleches.SetToolTip(monter, "Monter dans la liste");
        aideFleches.SetToolTip(descendre, "Descendre dans la liste");
        ajout.Controls.AddRange(new Control[] { nouveau, supprimer, monter, descendre });
        FlowLayoutPanel fin = new() { Dock = DockStyle.Right, AutoSize = true, WrapContents = false, FlowDirection = FlowDirection.RightToLeft, Padding = marge };
        BoutonMaterial fermer = BoutonsEcran.Fermer(this);
        BoutonMaterial enregistrer = new() { Text = "Enregistrer", Variante = VarianteBouton.Teinte };
        enregistrer.Click += async (_, _) => await EnregistrerMaintenantAsync();
        BoutonMaterial outils = new() { Text = "Outils", Variante = VarianteBouton.Contour };
        outils.Click += (_, _) => AfficherOutils(outils);
        aideFleches.SetToolTip(outils, "Outils liés au contenu du document");
        fin.Controls.AddRange(new Control[] { fermer, enregistrer, outils });
        // Escape triggers the close button.
        CancelButton = fermer;
        // The filter zone is not docked; PlacerLeFiltre sets its position by hand.
        _zoneFiltre = new Panel { Height = 50, Width = LargeurZoneFiltre };
        _filtre.SetBounds(0, 0, LargeurFiltre, 50);
        _filtre.ValidationDemandee += (_, _) => AppliquerLeFiltre();
        BoutonMaterial rafraichir = new() { Text = "Rafraîchir", Variante = VarianteBouton.Contour, Location = new Point(310, 16) };
        rafraichir.Click += (_, _) => AppliquerLeFiltre();
        _zoneFiltre.Controls.AddRange(new Control[] { _filtre, rafraichir });
        barre.Controls.Add(_zoneFiltre);
        barre.Controls.Add(ajout);
        barre.Controls.Add(fin);
        // The filter is placed again whenever the splitter moves or the bar changes size.
        _split.SplitterMoved += (_, _) => PlacerLeFiltre();
        barre.SizeChanged += (_, _) => PlacerLeFiltre();
        return barre;
    }

    private void PlacerLeFiltre()
    {
        // SizeChanged can fire while the bar is still being built, before all three panels exist.
        if (_zoneFiltre == null || _barreActions == null || _carteContenu == null)
            return;
        // Without handles, the screen-coordinate conversion below gives meaningless positions.
        if (!_carteContenu.IsHandleCreated || !_barreActions.IsHandleCreated)
            return;
        // Le filtre se cale dans l'espace libre du milieu et suit toute seul
        // les glissements du séparateur et le redimensionnement de la fiche.
        int gaucheMini = _barreActions.PointToClient(_carteContenu.PointToScreen(Point.Empty)).X;
        // First usable x after the left button group plus a 10 px gap, or 10 if there is no such
        // group.
        int finGauche = _barreActions.Controls.OfType<FlowLayoutPanel>()
            .Where(panneau => panneau.Dock == DockStyle.Left)
            .Select(panneau => panneau.Right + 10).DefaultIfEmpty(10).Max();
        // Latest x at which the 430 px zone still ends 10 px before the right button group, or the
        // bar width if there is no such group.
        int debutDroite = _barreActions.Controls.OfType<FlowLayoutPanel>()
            .Where(panneau => panneau.Dock == DockStyle.Right)
            .Select(panneau => panneau.Left - 10 - LargeurZoneFiltre).DefaultIfEmpty(_barreActions.Width).Min();
        // Example: gaucheMini 380, finGauche 300, debutDroite 700 gives 380. When the bar is
        // narrow and debutDroite is 250, Math.Max makes both bounds 300, so Clamp gives 300
        // instead of throwing on a minimum larger than its maximum.
        _zoneFiltre.SetBounds(Math.Clamp(gaucheMini, finGauche, Math.Max(finGauche, debutDroite)), 10, LargeurZoneFiltre, 50);
    }

    private void AppliquerLeFiltre()
    {
        // Recharger reloads the current document into the editors, so unsaved edits must be
        // written first or they would be overwritten.
        EnregistrerSiModifie();
        _filtreApplique = _filtre.Texte.Trim();
        Recharger(_idCourant);
    }

    /// <summary>Déroule le menu des outils sous le bouton.</summary>
    private void AfficherOutils(Control origine)
        => MenuOutils().Show(origine, new Point(0, origine.Height));

    /// <summary>
    /// The menu is built on each opening, and its lambda reads the title when an item uses it
    /// rather than when the menu is built.
    /// </summary>
    private ContextMenuStrip MenuOutils()
        => OutilsDocument.Menu(_editeur, this, () => _titre.Texte);

    private void ConstruirePanneauGauche()
    {
        // The grid is read-only, allows one full-row selection, has no column headers and shows a
        // single column bound to LigneDocuments.Libelle.
        Carte fiche = new() { Titre = "Documents", Dock = DockStyle.Fill, Margin = new Padding(10) };
        _grille.Dock = DockStyle.Fill;
        _grille.ReadOnly = true;
        _grille.AllowUserToAddRows = false;
        _grille.AllowUserToDeleteRows = false;
        _grille.MultiSelect = false;
        _grille.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        _grille.AutoGenerateColumns = false;
        _grille.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        _grille.ColumnHeadersVisible = false;
        _grille.Columns.Add(new DataGridViewTextBoxColumn
        {
            DataPropertyName = "Libelle", FillWeight = 100, SortMode = DataGridViewColumnSortMode.NotSortable,
        });
        HabillerLesRuptures();
        SoulignerLaCible();
        BrancherGlisserDeposer();
        // Le clic sur une rupture la replie ou la déplie.
        _grille.CellClick += (_, e) =>
        {
            // Only header rows react to a click here; document rows are handled through the
            // selection events.
            if (e.RowIndex >= 0 && Ligne(e.RowIndex) is { EstRupture: true } rupture)
                BasculerRupture(rupture.IdDocCategorie);
        };
        // Both events are wired; SurChangementSelection acts only when the id changes, so a second
        // firing for the same row does nothing.
        _grille.SelectionChanged += (_, _) => SurChangementSelection();
        _grille.CurrentCellChanged += (_, _) => SurChangementSelection();
        Panel bandeau = new() { Dock = DockStyle.Bottom, Height = CoteFleche }; // aligne ses 34 px sur les boutons carrés
        _resume.Dock = DockStyle.Fill;
        _resume.AutoSize = false;
        _resume.TextAlign = ContentAlignment.MiddleLeft;
        bandeau.Controls.Add(_resume);
        fiche.Controls.Add(_grille);
        fiche.Controls.Add(bandeau);
        _split.Panel1.Controls.Add(fiche);
        _split.Panel1.Padding = new Padding(10, 10, 10, 10);
    }

    /// <summary>Flèche carrée de déplacement (▲/▼).</summary>
    private BoutonMaterial BoutonFleche(string symbole, int sens)
    {
        // A fixed 34×34 square with AutoSize off, so the arrow glyph cannot widen the button.
        BoutonMaterial bouton = new() { Text = symbole, Variante = VarianteBouton.Contour, AutoSize = false, MinimumSize = new Size(CoteFleche, CoteFleche), Size = new Size(CoteFleche, CoteFleche), Padding = Padding.Empty };
        // sens is -1 for up and +1 for down, added to the document's position in Deplacer.
        bouton.Click += (_, _) => Deplacer(sens);
        return bouton;
    }

    private void ConstruirePanneauDroit()
    {
        Carte fiche = new() { Titre = "Contenu", Dock = DockStyle.Fill };
        _carteContenu = fiche;
        // 110 px tall: the 50 px title at the top and the 50 px category row docked at the bottom.
        Panel entete = new() { Dock = DockStyle.Top, Height = 110 };
        _titre.SetBounds(0, 0, 560, 50);
        FlowLayoutPanel choixCategorie = new() { Dock = DockStyle.Bottom, Height = 50, FlowDirection = FlowDirection.LeftToRight };
        _categorie.Size = new Size(260, 50);
        _categorie.Margin = Padding.Empty;
        BoutonMaterial gererCategories = new() { Text = "Gérer…", Variante = VarianteBouton.Contour, Margin = new Padding(10, 16, 0, 0) };
        gererCategories.Click += (_, _) => GererCategories();
        _rubanComplet.Margin = new Padding(20, 24, 10, 0);
        _fenetreLibre.Margin = new Padding(0, 24, 0, 0);
        choixCategorie.Controls.AddRange(new Control[] { _categorie, gererCategories, _rubanComplet, _fenetreLibre });
        entete.Controls.Add(choixCategorie);
        entete.Controls.Add(_titre);
        _editeur.Dock = DockStyle.Fill;
        Panel ligneBouton = new() { Dock = DockStyle.Bottom, Height = 56 };
        _ouvrirFenetreLibre.Click += (_, _) => OuvrirFenetreLibre();
        ligneBouton.Controls.Add(_ouvrirFenetreLibre);
        // Keeps the button centred horizontally; Math.Max pins it at x 0 when the row is narrower
        // than the button.
        ligneBouton.Resize += (_, _) => _ouvrirFenetreLibre.Location = new Point(Math.Max(0, (ligneBouton.Width - _ouvrirFenetreLibre.Width) / 2), 0);
        _zoneFenetreLibre.Controls.Add(_rappelFenetreLibre);
        _zoneFenetreLibre.Controls.Add(ligneBouton);
        // The editor and the free-window zone both fill the card, and AppliquerFenetreLibre shows
        // only one of them; the header is added last, so it docks first at the top.
        fiche.Controls.Add(_editeur);
        fiche.Controls.Add(_zoneFenetreLibre);
        fiche.Controls.Add(entete);
        // All three editors mark the document as modified, and MarquerModifie ignores changes made
        // during a load.
        _titre.TexteModifie += (_, _) => MarquerModifie();
        _editeur.ContenuModifie += (_, _) => MarquerModifie();
        _categorie.SelectionModifiee += (_, _) => MarquerModifie();
        // The ribbon is switched even during a load; only the modified flag depends on whether a
        // load is running.
        _rubanComplet.CheckedChanged += (_, _) => { AppliquerRuban(); MarquerModifie(); };
        _fenetreLibre.CheckedChanged += (_, _) =>
        {
            // During a load, ChargerDocumentSelectionne calls AppliquerFenetreLibre itself, so the
            // handler stops here.
            if (_chargementEnCours) return;
            MarquerModifie();
            // La fenêtre libre lit le document en base : il faut l'avoir
            // enregistré avant de l'afficher.
            EnregistrerSiModifie();
            // true asks for the window to be opened if the box is now checked.
            AppliquerFenetreLibre(true);
        };
        _split.Panel2.Controls.Add(fiche);
        _split.Panel2.Padding = new Padding(10, 10, 10, 10);
    }

    private void Demarrer()
    {
        // Categories fill the combo before the first reload, because ChargerDocumentSelectionne
        // selects the document's category code in it.
        _depot.AssurerDocumentGeneral();
        ChargerCategories();
        Recharger(0);
    }

    private void ChargerCategories()
    {
        // Code "0" is the no-category entry, matching IdDocCategorie 0; codes use the invariant
        // culture so Enregistrer can parse them back with long.TryParse.
        List<ElementCombo> lignes = new() { new ElementCombo("0", "<aucune>") };
        lignes.AddRange(_depotCategories.ListerTout().Select(categorie =>
            new ElementCombo(categorie.IdDocCategorie.ToString(CultureInfo.InvariantCulture), categorie.Libelle)));
        _categorie.Definir(lignes);
    }

    private void Recharger(long idASelectionner = 0)
    {
        // 0 means keep the current document selected.
        if (idASelectionner == 0)
            idASelectionner = _idCourant;
        // Replacing DataSource and setting CurrentCell raise selection events; the flag mutes them
        // so the document is loaded only once, at the end.
        _chargementEnCours = true;
        List<Document> tout = _depot.ListerTout();
        List<Document> retenus = Retenus(tout);
        List<LigneDocuments> lignes = Regrouper(retenus);
        _grille.DataSource = lignes;
        _resume.ForeColor = Theme.Couleurs.SurSurfaceAttenue;
        _resume.Text = Resume(retenus.Count, tout.Count);
        // Looks only at document rows, because header rows carry IdDocument 0.
        int rang = lignes.FindIndex(ligne => !ligne.EstRupture && ligne.IdDocument == idASelectionner);
        // Le document d'une catégorie repliée n'apparaît pas dans la liste : on
        // retombe alors sur la rupture de sa catégorie plutôt que sur le premier venu.
        if (rang < 0 && idASelectionner > 0)
        {
            if (retenus.Find(document => document.IdDocument == idASelectionner)?.IdDocCategorie is { } categorieCourante)
                rang = lignes.FindIndex(ligne => ligne.EstRupture && ligne.IdDocCategorie == categorieCourante);
        }
        // Last fallback is the first document row; if there is none, rang stays -1 and the current
        // cell is left as the grid set it.
        if (rang < 0 && lignes.Count > 0)
            rang = lignes.FindIndex(ligne => !ligne.EstRupture);
        // Guards against an index the grid does not hold.
        if (rang >= 0 && rang < _grille.Rows.Count)
        {
            _grille.CurrentCell = _grille.Rows[rang].Cells[0];
            _grille.Rows[rang].Selected = true;
        }
        _chargementEnCours = false;
        // If the current row is a header, this returns early and the editors keep showing the
        // previous document.
        ChargerDocumentSelectionne();
    }

    private List<Document> Retenus(List<Document> documents)
    {
        // An empty filter returns the same list unfiltered.
        if (_filtreApplique.Length == 0)
            return documents;
        // Le filtre cherche aussi dans le corps du document, versé en texte
        // plat pour ne pas lire le balisage.
        return documents.Where(document => Contient(document.Titre, _filtreApplique)
            || Contient(Outils.HtmlVersTexte(document.Valeur), _filtreApplique)).ToList();
    }

    // Sans accents ni casse : « eglise » retrouve « Église ».
    private static bool Contient(string texte, string recherche)
        => Normaliser(texte).Contains(Normaliser(recherche), StringComparison.Ordinal);

    /// <summary>
    /// FormD splits "É" into "E" plus a combining accent, which is a NonSpacingMark and is dropped;
    /// lowercasing then gives "eglise". Both sides are also trimmed.
    /// </summary>
    private static string Normaliser(string texte)
    {
        string decompose = texte.Trim().Normalize(System.Text.NormalizationForm.FormD);
        return new string(decompose.Where(caractere =>
            System.Globalization.CharUnicodeInfo.GetUnicodeCategory(caractere) != System.Globalization.UnicodeCategory.NonSpacingMark).ToArray()).ToLowerInvariant();
    }

    private string Resume(int retenus, int total)
    {
        // total only appears when a filter is set. Example with the filter "eglise" matching 3 of
        // 12: "3 documents sur 12 contiennent « eglise »".
        if (_filtreApplique.Length == 0)
            return retenus switch { 0 => "Aucun document.", 1 => "1 document", _ => $"{retenus} documents" };
        return retenus switch
        {
            0 => $"Aucun document ne contient « {_filtreApplique} » (sur {total}).",
            1 => $"1 document sur {total} contient « {_filtreApplique} »",
            _ => $"{retenus} documents sur {total} contiennent « {_filtreApplique} »",
        };
    }

    private void BrancherGlisserDeposer()
    {
        _grille.AllowDrop = true;
        // HitTest returns -1 outside the rows, so Ligne gives null and no drag starts.
        _grille.MouseDown += (_, e) => _ligneSaisie = Ligne(_grille.HitTest(e.X, e.Y).RowIndex);
        _grille.MouseMove += (_, e) =>
        {
            if (_ligneSaisie == null || e.Button != MouseButtons.Left)
                return;
            LigneDocuments saisie = _ligneSaisie;
            // Cleared before DoDragDrop, which blocks until the drop ends, so the moves during the
            // drag cannot start a second one.
            _ligneSaisie = null;
            _grille.DoDragDrop(saisie, DragDropEffects.Move);
        };
        _grille.MouseUp += (_, _) => _ligneSaisie = null;
        _grille.DragOver += (_, e) =>
        {
            LigneDocuments? cible = LigneSousLeCurseur(e);
            // Une note glissée depuis une autre fenêtre devient un nouveau document.
            if (e.Data?.GetDataPresent("MesMissions.NoteMobile") ?? false)
            {
                // Notes dropped in from elsewhere are copied; the row under the cursor is outlined
                // whatever its kind.
                e.Effect = DragDropEffects.Copy;
                SurvolerLigne(RangSousLeCurseur(e));
                return;
            }
            // Grid rows move only where Accepte allows, and the outline shows only for an accepted
            // target.
            e.Effect = cible != null && Accepte(Glissee(e), cible) ? DragDropEffects.Move : DragDropEffects.None;
            SurvolerLigne(e.Effect == DragDropEffects.Move ? RangSousLeCurseur(e) : -1);
        };
        _grille.DragLeave += (_, _) => SurvolerLigne(-1);
        _grille.DragDrop += (_, e) =>
        {
            LigneDocuments? cible = LigneSousLeCurseur(e);
            SurvolerLigne(-1);
            if (ConversionNotes.Note(e.Data) is { } note)
            {
                // A header row or a document row both carry a category id; when the cursor is
                // outside the rows, the category of the current row is used.
                long categorie = cible?.IdDocCategorie ?? CategorieAffichee();
                // BeginInvoke runs the creation after the drop handler has returned.
                BeginInvoke(new Action(() => NouveauDocumentDepuisNote(note, categorie)));
                return;
            }
            if (Glissee(e) is { } glissee && cible != null)
                Deposer(glissee, cible);
        };
    }

    /// <summary>
    /// Gives null when the dragged data is not a grid row, for example a note.
    /// </summary>
    private static LigneDocuments? Glissee(DragEventArgs e)
        => e.Data?.GetData(typeof(LigneDocuments)) as LigneDocuments;

    private int RangSousLeCurseur(DragEventArgs e)
    {
        // DragEventArgs gives screen coordinates; HitTest needs client coordinates.
        Point point = _grille.PointToClient(new Point(e.X, e.Y));
        return _grille.HitTest(point.X, point.Y).RowIndex;
    }

    private LigneDocuments? LigneSousLeCurseur(DragEventArgs e)
        => Ligne(RangSousLeCurseur(e));

    private void SurvolerLigne(int rang)
    {
        // Repaints only when the outlined row changes, not on every DragOver.
        if (_rangSurvole == rang)
            return;
        _rangSurvole = rang;
        _grille.Invalidate();
    }

    /// <summary>
    /// Un document se dépose partout ; une rupture ne se dépose que sur une
    /// autre rupture, et jamais celle des documents sans catégorie.
    /// </summary>
    internal static bool Accepte(LigneDocuments? glissee, LigneDocuments cible)
    {
        // Examples: a document onto any other row is accepted, including a header; header 3 onto
        // header 5 is accepted; a header onto a document row, header 0 as source, or header 0 as
        // target is refused.
        if (glissee == null || ReferenceEquals(glissee, cible))
            return false;
        if (!glissee.EstRupture)
            return true;
        return cible.EstRupture && glissee.IdDocCategorie > 0 && cible.IdDocCategorie > 0;
    }

    private void Deposer(LigneDocuments glissee, LigneDocuments cible)
    {
        if (!Accepte(glissee, cible))
            return;
        // Saves first because the Recharger at the end reloads the editors.
        EnregistrerSiModifie();
        if (glissee.EstRupture)
            DeplacerCategorie(glissee.IdDocCategorie, cible.IdDocCategorie);
        else
            DeplacerDocument(glissee, cible);
        // After a document move the moved document is selected; after a category move the current
        // document stays selected.
        Recharger(glissee.EstRupture ? _idCourant : glissee.IdDocument);
    }

    private void DeplacerCategorie(long idGlissee, long idCible)
    {
        List<DocCategorie> categories = _depotCategories.ListerTout();
        // Works in the same repository order that Regrouper uses for the headers.
        int rangGlissee = categories.FindIndex(categorie => categorie.IdDocCategorie == idGlissee);
        int rangCible = categories.FindIndex(categorie => categorie.IdDocCategorie == idCible);
        if (rangGlissee < 0 || rangCible < 0)
            return;
        DocCategorie deplacee = categories[rangGlissee];
        categories.RemoveAt(rangGlissee);
        // Example: [A,B,C,D] with A dropped on C gives [B,C,A,D], and D dropped on B gives
        // [A,D,B,C]; moving down lands after the target and moving up lands before it.
        categories.Insert(rangCible, deplacee);
        // Every category gets an order from 1 to n, not only the two involved.
        for (int rang = 0; rang < categories.Count; rang++)
            _depotCategories.MettreAJourOrdre(categories[rang].IdDocCategorie, rang + 1);
    }

    /// <summary>
    /// Place le document avant la cible, ou en fin de catégorie s'il tombe sur
    /// une rupture ; changer de catégorie renumérote aussi celle qu'il quitte.
    /// </summary>
    private void DeplacerDocument(LigneDocuments glissee, LigneDocuments cible)
    {
        List<Document> tout = _depot.ListerTout();
        Document? deplace = tout.Find(document => document.IdDocument == glissee.IdDocument);
        if (deplace == null)
            return;
        long categorieCible = cible.IdDocCategorie;
        // Target category's documents without the moved one, so the target's index is counted in
        // the list the document will be inserted into.
        List<Document> dansCible = tout
            .Where(document => document.IdDocCategorie == categorieCible && document.IdDocument != deplace.IdDocument)
            .ToList();
        // Dropped on a header, the document goes to the end; on a document it goes before it.
        // Example: [a,b,c,d] with a dropped on c gives [b,a,c,d]. A target not found gives -1,
        // which becomes 0.
        int position = cible.EstRupture
            ? dansCible.Count
            : Math.Max(0, dansCible.FindIndex(document => document.IdDocument == cible.IdDocument));
        dansCible.Insert(Math.Min(position, dansCible.Count), deplace);
        // A move to another category saves the new category id, then renumbers the category it
        // left from 1 without it.
        if (deplace.IdDocCategorie != categorieCible)
        {
            deplace.IdDocCategorie = categorieCible;
            _depot.Enregistrer(deplace);
            List<Document> dansOrigine = tout
                .Where(document => document.IdDocCategorie == glissee.IdDocCategorie && document.IdDocument != deplace.IdDocument)
                .ToList();
            for (int rang = 0; rang < dansOrigine.Count; rang++)
                _depot.MettreAJourOrdre(dansOrigine[rang].IdDocument, rang + 1);
        }
        for (int rang = 0; rang < dansCible.Count; rang++)
            _depot.MettreAJourOrdre(dansCible[rang].IdDocument, rang + 1);
    }

    private void BasculerRupture(long idCategorie)
    {
        // Remove returns false when the id is absent, so the id is then added; this toggles the
        // header.
        if (!_categoriesRepliees.Remove(idCategorie))
            _categoriesRepliees.Add(idCategorie);
        // If the current document's category was just collapsed, Recharger falls back to that
        // category's header.
        Recharger(_idCourant);
    }

    /// <summary>
    /// Une rupture par catégorie, dans l'ordre des catégories, suivie de ses
    /// documents quand elle est dépliée. Les documents sans catégorie ne
    /// forment une rupture que s'il y en a ; sous un filtre, les catégories
    /// vides sont tues.
    /// </summary>
    private List<LigneDocuments> Regrouper(List<Document> documents)
    {
        List<LigneDocuments> lignes = new();
        Dictionary<long, List<Document>> parCategorie = documents
            .GroupBy(document => document.IdDocCategorie)
            .ToDictionary(groupe => groupe.Key, groupe => groupe.ToList());
        // Category 0 comes first, then the categories in repository order; documents whose
        // category id is not in this list get no rows.
        List<long> categories = new() { 0 };
        categories.AddRange(_depotCategories.ListerTout().Select(categorie => categorie.IdDocCategorie));
        foreach (long idCategorie in categories)
        {
            // A category without retained documents gets an empty list, so it can still show a
            // header with (0).
            List<Document> dansCategorie = parCategorie.GetValueOrDefault(idCategorie, new List<Document>());
            // The uncategorised header appears only when it has documents; with a filter set, any
            // empty category is skipped too.
            if (idCategorie == 0 && dansCategorie.Count == 0)
                continue;
            if (_filtreApplique.Length > 0 && dansCategorie.Count == 0)
                continue;
            bool replie = _categoriesRepliees.Contains(idCategorie);
            lignes.Add(LigneDocuments.Rupture(idCategorie, LibelleCategorie(idCategorie), dansCategorie.Count, replie));
            // A collapsed header still shows its count, but its documents are not added.
            if (!replie)
                lignes.AddRange(dansCategorie.Select(LigneDocuments.Document));
        }
        return lignes;
    }

    private static string LibelleCategorie(long idCategorie)
        => idCategorie > 0 ? Libelles.DocCategorie(idCategorie) : "Sans catégorie";

    /// <summary>
    /// Couleur et retrait des ruptures. Les documents, eux, sont décalés
    /// vers la droite par leur Padding.
    /// </summary>
    private void HabillerLesRuptures()
    {
        _grille.CellFormatting += (_, e) =>
        {
            if (e.RowIndex < 0 || Ligne(e.RowIndex) is not { } ligne)
                return;
            if (ligne.EstRupture)
            {
                // Headers are bold on a raised surface, and their selection colours equal the
                // normal ones, so a selected header does not look highlighted.
                e.CellStyle.Font = new Font(_grille.Font, FontStyle.Bold);
                e.CellStyle.BackColor = Theme.Couleurs.SurfaceHaute;
                e.CellStyle.SelectionBackColor = Theme.Couleurs.SurfaceHaute;
                e.CellStyle.SelectionForeColor = Theme.Couleurs.SurSurface;
                e.CellStyle.Padding = new Padding(10, 0, 10, 0);
            }
            else
            {
                // 30 px of left padding against the headers' 10 px indents documents under their
                // header.
                e.CellStyle.Padding = new Padding(30, 0, 10, 0);
            }
        };
    }

    /// <summary>Surligne la bordure de la rangée actuellement ciblée par un glisser-déposer.</summary>
    private void SoulignerLaCible()
    {
        // Draws a 2 px outline on the target row only; the 1 px inset and width - 3 keep the pen
        // inside the row bounds.
        _grille.RowPostPaint += (_, e) =>
        {
            if (e.RowIndex != _rangSurvole)
                return;
            using Pen stylo = new(Theme.Couleurs.Principale, 2);
            e.Graphics.DrawRectangle(stylo, e.RowBounds.Left + 1, e.RowBounds.Top + 1, e.RowBounds.Width - 3, e.RowBounds.Height - 3);
        };
    }

    private void SurChangementSelection()
    {
        if (_chargementEnCours)
            return;
        // Reacts only to a document row whose id differs from the loaded one; the old document is
        // saved before the new one is loaded.
        if (DocumentSelectionne() is { } ligne && ligne.IdDocument != _idCourant)
        {
            EnregistrerSiModifie();
            ChargerDocumentSelectionne();
        }
    }

    private void ChargerDocumentSelectionne()
    {
        // On a header row the editors keep the previous document and _idCourant stays unchanged,
        // so a later save still targets that document.
        if (_grille.CurrentRow?.DataBoundItem is LigneDocuments { EstRupture: true })
            return;
        _chargementEnCours = true;
        // Kept so that the free window is opened only when the loaded document actually changes.
        long ancienDocument = _idCourant;
        if (DocumentSelectionne() is { } ligne)
        {
            // If the row's document is no longer found, the editors are left as they are.
            if (_depot.TrouveParId(ligne.IdDocument) is { } document)
            {
                _idCourant = document.IdDocument;
                _titre.Texte = document.Titre;
                _editeur.Html = document.Valeur;
                // Picks the category without firing SelectionModifiee; the invariant string
                // matches the combo codes built in ChargerCategories.
                _categorie.SelectionnerSansEvenement(document.IdDocCategorie.ToString(CultureInfo.InvariantCulture));
                _rubanComplet.Checked = document.RubanComplet;
                _fenetreLibre.Checked = document.FenetreLibre;
            }
        }
        else
        {
            // No document row is selected: the editors are cleared and the id is set to 0.
            _idCourant = 0;
            _titre.Texte = "";
            _editeur.Html = "";
            _categorie.Index = 0;
            _rubanComplet.Checked = false;
            _fenetreLibre.Checked = false;
        }
        AppliquerRuban();
        // Reloading the same document does not bring its free window to the front again.
        AppliquerFenetreLibre(ancienDocument != _idCourant);
        _chargementEnCours = false;
        // Whatever the controls raised during the load, the freshly loaded document counts as
        // unmodified.
        _modifie = false;
    }

    /// <summary>
    /// En fenêtre libre, l'éditeur intégré cède sa place au rappel : le document
    /// s'ouvre dans sa propre fenêtre.
    /// </summary>
    private void AppliquerFenetreLibre(bool ouvrir)
    {
        // Free-window mode needs a saved document; with id 0 the embedded editor stays visible.
        bool libre = _fenetreLibre.Checked && _idCourant > 0;
        _editeur.Visible = !libre;
        _zoneFenetreLibre.Visible = libre;
        if (!libre)
        {
            // Leaving free-window mode closes the document's open window, if there is one.
            FermerFenetreLibre();
            return;
        }
        if (ouvrir)
            OuvrirFenetreLibre();
    }

    /// <summary>
    /// Le document s'ouvre dans sa propre fenêtre ou, s'il l'est déjà, on se
    /// contente de la reconduire au premier plan.
    /// </summary>
    private void OuvrirFenetreLibre()
    {
        if (_idCourant <= 0)
            return;
        // The window reads the document from the database, so pending edits are written first.
        EnregistrerSiModifie();
        // An already open window for this id is restored if minimised and activated instead of
        // opening a second one.
        if (FenetreLibreOuverte() is { } ouverte)
        {
            if (ouverte.WindowState == FormWindowState.Minimized)
                ouverte.WindowState = FormWindowState.Normal;
            ouverte.Activate();
            return;
        }
        DocumentDetailForm fenetre = new(_idCourant);
        MemoireFenetre.Suivre(fenetre, nameof(DocumentDetailForm), false);
        // Each time the window raises Enregistre, this list is reloaded so title or category
        // changes made there appear here.
        fenetre.Enregistre += (_, _) => Recharger(_idCourant);
        // Si la fenêtre libre est abandonnée, la case ne vaut plus :
        // on la décoche sans repasser par l'enregistrement.
        fenetre.FenetreLibreAbandonnee += (_, _) =>
        {
            // The flag makes the CheckedChanged handler return early, so nothing is marked
            // modified or saved.
            _chargementEnCours = true;
            _fenetreLibre.Checked = false;
            _chargementEnCours = false;
            Recharger(_idCourant);
        };
        // The MDI container owns the window when there is one; otherwise this form does.
        fenetre.Show(FenetresMdi.Conteneur ?? this);
    }

    /// <summary>
    /// Looks for the window among open forms by document id, so each document has at most one.
    /// </summary>
    private DocumentDetailForm? FenetreLibreOuverte()
        => Application.OpenForms.OfType<DocumentDetailForm>().FirstOrDefault(fenetre => fenetre.IdDocument == _idCourant);

    private void FermerFenetreLibre()
        => FenetreLibreOuverte()?.Close();

    private void AppliquerRuban()
        => _editeur.Ruban = _rubanComplet.Checked ? RubanHtml.Complet : RubanHtml.Simple;

    private void MarquerModifie()
    {
        if (!_chargementEnCours)
            _modifie = true;
    }

    private bool Enregistrer()
    {
        // The stored record is read again and overwritten field by field; with no current
        // document, or one no longer found, nothing is saved and the result is false.
        if (_idCourant <= 0 || _depot.TrouveParId(_idCourant) is not { } document)
            return false;
        document.Titre = _titre.Texte;
        document.Valeur = _editeur.Html;
        document.RubanComplet = _rubanComplet.Checked;
        document.FenetreLibre = _fenetreLibre.Checked;
        // "0" sets the document to no category; a code that does not parse leaves the category
        // unchanged.
        if (long.TryParse(_categorie.Code, out long idCategorie))
            document.IdDocCategorie = idCategorie;
        _depot.Enregistrer(document);
        _modifie = false;
        // Runs after the write, with the HTML just saved, so the pending notes for this document
        // are concluded against the stored body.
        ConclureLesNotesDeposees(document.IdDocument, document.Valeur);
        return true;
    }

    private void EnregistrerSiModifie()
    {
        if (_modifie)
            Enregistrer();
    }

    private async Task EnregistrerMaintenantAsync()
    {
        // Unlike EnregistrerSiModifie, an explicit save with no document warns the user.
        if (_idCourant <= 0)
        {
            MessageBox.Show("Sélectionnez un document.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        if (!Enregistrer())
            return;
        // Reloading shows a renamed title or a changed category in the list.
        Recharger(_idCourant);
        Toast.Afficher(this, "Enregistrement effectué");
        await _editeur.PlacerCurseurAsync();
    }

    private void GererCategories()
    {
        // The dialog can change categories, so the combo and the grid are rebuilt after it closes.
        EnregistrerSiModifie();
        using DocCategorieConfigForm form = new();
        form.ShowDialog(this);
        ChargerCategories();
        Recharger(0);
    }

    private void Nouveau()
    {
        EnregistrerSiModifie();
        Document document = new()
        {
            Titre = "Nouveau document",
            Ordre = _depot.OrdreMax() + 1,
        };
        long id = _depot.Enregistrer(document);
        // Le document de la catégorie repliée apparaît dès l'enregistrement : sans
        // cet oubli, la liste se recharge et revient sur la rupture, comme si le
        // document avait fui.
        _categoriesRepliees.Remove(document.IdDocCategorie);
        Recharger(id);
        _titre.Focus();
    }

    private void Supprimer()
    {
        if (DocumentSelectionne() is not { } ligne)
        {
            MessageBox.Show("Sélectionnez un document.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        if (MessageBox.Show("Confirmez-vous la suppression du document « " + ligne.Libelle + " » ?", Text,
            MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
            return;
        // Cleared before deleting so Recharger neither saves the deleted document nor tries to
        // reselect it; it then falls back to the first document row.
        _modifie = false;
        _idCourant = 0;
        _depot.Supprimer(ligne.IdDocument);
        Recharger();
    }

    /// <summary>Ligne de la grille au rang donné ; null hors de la grille.</summary>
    private LigneDocuments? Ligne(int rang)
        => rang < 0 || rang >= _grille.Rows.Count ? null : _grille.Rows[rang].DataBoundItem as LigneDocuments;

    /// <summary>La sélection, écartée si elle désigne une rupture de catégorie.</summary>
    private LigneDocuments? DocumentSelectionne()
        => _grille.CurrentRow?.DataBoundItem is LigneDocuments { EstRupture: false } ligne ? ligne : null;

    // ————— ICibleTexteNote —————

    /// <summary>Notes encore attendues par <paramref name="idDocument"/>. Voir ICibleTexteNote.</summary>
    public int NotesEnAttenteDEnregistrement(long idDocument)
        => _notesDeposees.Count(depot => depot.IdDocument == idDocument);

    /// <summary>
    /// Note déposée sur l'éditeur intégré. En fenêtre libre, l'éditeur n'est
    /// pas visible et la note n'est pas consommée. Voir ICibleTexteNote.
    /// </summary>
    public bool NoteDeposeeDansLeTexte(Control? sousLeCurseur, NoteMobile note)
    {
        // Consumed only when the editor is visible and the control under the cursor is the editor
        // or one of its children.
        if (!_editeur.Visible || !Contient(_editeur, sousLeCurseur))
            return false;
        if (_idCourant <= 0)
        {
            // With no current document, the editor is emptied and the note becomes a new document
            // instead.
            _editeur.Html = "";
            _modifie = false;
            NouveauDocumentDepuisNote(note, CategorieAffichee());
            return true;
        }
        // Otherwise the note waits for the next save of the current document.
        Retenir(note, _idCourant);
        return true;
    }

    private static bool Contient(Control parent, Control? controle)
    {
        // Walks up the Parent chain from the control; null ends the walk with false.
        for (Control? courant = controle; courant != null; courant = courant.Parent)
            if (ReferenceEquals(courant, parent))
                return true;
        return false;
    }

    private void Retenir(NoteMobile note, long idDocument)
    {
        // A note dropped again replaces its earlier entry, matched by IdNoteMobile, so it is held
        // once, for the latest document.
        _notesDeposees.RemoveAll(depot => depot.Note.IdNoteMobile == note.IdNoteMobile);
        _notesDeposees.Add((note, idDocument));
        // Marks the document modified so the next EnregistrerSiModifie saves it and concludes the
        // note.
        _modifie = true;
    }

    private void ConclureLesNotesDeposees(long idDocument, string html)
    {
        List<NoteMobile> notes = _notesDeposees
            .Where(depot => depot.IdDocument == idDocument)
            .Select(depot => depot.Note)
            .ToList();
        if (notes.Count == 0)
            return;
        // ConversionNotes returns the notes still pending; every other entry for this document is
        // removed. Example: 3 held and 1 returned removes 2.
        List<NoteMobile> restantes = ConversionNotes.ConclureDansDocument(notes, idDocument, html);
        _notesDeposees.RemoveAll(depot => depot.IdDocument == idDocument
            && restantes.All(note => note.IdNoteMobile != depot.Note.IdNoteMobile));
    }

    /// <summary>
    /// Category of the current row, whether header or document; 0 when the grid has no current row.
    /// </summary>
    private long CategorieAffichee()
        => _grille.CurrentRow?.DataBoundItem is LigneDocuments ligne ? ligne.IdDocCategorie : 0;

    /// <summary>Crée un document à partir de la note, puis l'affiche.</summary>
    private void NouveauDocumentDepuisNote(NoteMobile note, long idCategorie)
    {
        EnregistrerSiModifie();
        long id = ConversionNotes.VersNouveauDocument(this, note, idCategorie);
        // An id of 0 or less means no document was created, so the display stays as it is.
        if (id <= 0)
            return;
        MontrerDocument(id);
    }

    /// <summary>Enregistre le document en cours puis affiche celui demandé.</summary>
    public void SelectionnerDocument(long idDocument)
    {
        EnregistrerSiModifie();
        MontrerDocument(idDocument);
    }

    private void MontrerDocument(long idDocument)
    {
        // An unknown id leaves the list and the editors untouched.
        if (_depot.TrouveParId(idDocument) is not { } document)
            return;
        // Sans ce repli, un filtre posé par ailleurs cacherait le document émis.
        if (_filtreApplique.Length > 0)
        {
            // The field and the applied filter are both cleared so they stay consistent.
            _filtre.Texte = "";
            _filtreApplique = "";
        }
        // Expands the document's category so that Recharger can select its row rather than the
        // header.
        _categoriesRepliees.Remove(document.IdDocCategorie);
        Recharger(idDocument);
    }

    /// <summary>Ajoute une note au document indiqué, dans sa fenêtre libre si elle est ouverte.</summary>
    public void AjouterNote(NoteMobile note, long idDocument)
    {
        SelectionnerDocument(idDocument);
        // If the selection did not land on that document, the note is not added.
        if (_idCourant != idDocument)
            return;
        // With the document's free window open, the note goes to that window and nothing is
        // retained here.
        if (_fenetreLibre.Checked && FenetreLibreOuverte() is { } fenetre)
        {
            fenetre.AjouterNote(note);
            return;
        }
        // The note's text is converted to HTML and appended, then held until the next save.
        _editeur.Ajouter(Outils.TexteVersHtml(note.Texte));
        Retenir(note, idDocument);
    }

    /// <summary>Remonte ou descend le document courant d'un cran dans la liste. Sans effet aux bornes.</summary>
    private void Deplacer(int sens)
    {
        if (DocumentSelectionne() is not { } selection)
            return;
        List<Document> tout = _depot.ListerTout();
        // Position in the repository's full list; the neighbour is checked there, not in the
        // visible grid.
        int rangGlobal = tout.FindIndex(document => document.IdDocument == selection.IdDocument);
        int voisin = rangGlobal + sens;
        if (rangGlobal < 0 || voisin < 0 || voisin >= tout.Count)
            return;
        // Toujours dans la catégorie d'origine : on ne traverse jamais la
        // cloison d'une catégorie.
        if (tout[voisin].IdDocCategorie != selection.IdDocCategorie)
            return;
        EnregistrerSiModifie();
        // Positions inside the category: the two documents are swapped, then the whole category is
        // renumbered from 1.
        List<Document> dansCategorie = tout.Where(document => document.IdDocCategorie == selection.IdDocCategorie).ToList();
        int rangLocal = dansCategorie.FindIndex(document => document.IdDocument == selection.IdDocument);
        int voisinLocal = rangLocal + sens;
        (dansCategorie[rangLocal], dansCategorie[voisinLocal]) = (dansCategorie[voisinLocal], dansCategorie[rangLocal]);
        for (int rang = 0; rang < dansCategorie.Count; rang++)
            _depot.MettreAJourOrdre(dansCategorie[rang].IdDocument, rang + 1);
        // The moved document stays selected after the reload.
        Recharger(selection.IdDocument);
    }

    /// <summary>
    /// Une ligne de la liste : soit une rupture de catégorie, soit un document.
    /// Le compteur est porté par la rupture, comme sur le web.
    /// </summary>
    internal sealed class LigneDocuments
    {
        /// <summary>
        /// Rows are built only through Rupture and Document.
        /// </summary>
        private LigneDocuments(long idCategorie, long idDocument, string libelle, bool estRupture)
        {
            IdDocCategorie = idCategorie;
            IdDocument = idDocument;
            Libelle = libelle;
            EstRupture = estRupture;
        }

        public long IdDocCategorie { get; }
        public long IdDocument { get; }
        public string Libelle { get; }
        public bool EstRupture { get; }

        public static LigneDocuments Rupture(long idCategorie, string libelle, int nombre, bool replie)
            => new(idCategorie, 0, $"{(replie ? "▸" : "▾")}  {libelle} ({nombre})", true);

        public static LigneDocuments Document(Document document)
            => new(document.IdDocCategorie, document.IdDocument, document.Titre, false);
    }
}

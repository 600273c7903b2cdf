/*
 * Shows and manages the files attached to one record, identified by an entity name and a numeric
 * id, through the store exposed by Data.Ged. The host calls Definir. Definir reloads the list and
 * hooks the window's activation. Every button, menu item, key, double-click and drop goes through
 * Selection(), then calls the store, then ends in Recharger. Recharger rebuilds the display rows
 * from _fichiers, restores the selection by Guid, refreshes the status line and button states, and
 * raises NombreModifie when the count changed. Utilisable gates every action: the store must be
 * available, the id positive and the entity non-empty. Each return to the window runs
 * VerifierLesCopies so edited copies can be taken back.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using GedFiles;
using MesMissions.Ui;
using MesMissions.Ui.Controls;
using static MesMissions.Ui.Theme;

namespace MesMissions.Forms;

/// <summary>Les fichiers joints d'une fiche, affichés en bas du formulaire.
/// <para>
/// Un panneau par fiche : il connaît l'entité et l'identifiant. Quand GedFiles
/// n'est pas disponible, le panneau l'indique et la fiche reste utilisable.
/// </para>
/// </summary>
public sealed class PanneauFichiers : Panel
{
    public const int HauteurConseillee = 250;
    public const int HauteurCompacte = 210;

    /// <summary>
    /// Zero or negative means the record is not saved yet. Utilisable is then false, and the status
    /// line asks the user to save first.
    /// </summary>
    private long _id;
    /// <summary>
    /// An empty entity also makes Utilisable false, so a panel that Definir has not yet called
    /// stays inert.
    /// </summary>
    private string _entite = "";
    /// <summary>
    /// The list most recently read from the store, replaced whole on each Recharger. Selection maps
    /// grid rows back into it by Id, so this list, not the grid, is what the actions receive.
    /// </summary>
    private List<GedFichier> _fichiers = new();
    /// <summary>
    /// The form whose Activated event is already hooked. Repeated Definir calls on the same form
    /// therefore do not add duplicate handlers.
    /// </summary>
    private Form? _fenetreSuivie;
    /// <summary>
    /// Set for the duration of a check, so that a nested call, such as an Activated event raised
    /// while the first check runs, returns at once.
    /// </summary>
    private bool _verificationEnCours;

    private readonly DataGridView _grille = new();
    private readonly Label _etat = new();
    private readonly BoutonMaterial _ajouter = new() { Text = "Joindre…", Variante = VarianteBouton.Teinte };
    private readonly BoutonMaterial _ouvrir = new() { Text = "Ouvrir", Variante = VarianteBouton.Contour };
    private readonly BoutonMaterial _copier = new() { Text = "Enregistrer sous…", Variante = VarianteBouton.Contour };
    private readonly BoutonMaterial _renommer = new() { Text = "Renommer", Variante = VarianteBouton.Contour };
    private readonly BoutonMaterial _supprimer = new() { Text = "Supprimer", Variante = VarianteBouton.Contour };

    public PanneauFichiers()
    {
        // Docking is laid out from the last added control back, so the bar takes the very bottom,
        // the status label sits just above it, and the grid fills what remains.
        Controls.Add(ConstruireGrille());
        Controls.Add(ConstruireEtat());
        Controls.Add(ConstruireBarre());

        // The grid covers the panel's whole fill area, so both must accept drops; a drop on either
        // goes to Joindre.
        foreach (var controle in new Control[] { this, _grille })
        {
            controle.AllowDrop = true;
            controle.DragEnter += SurEntreeGlisser;
            controle.DragDrop += SurDepot;
        }

        // At this point the entity is empty and the id is zero, so the label shows either the
        // store's unavailability or the request to save the record.
        AfficherEtat();
    }

    /// <summary>Nombre de fichiers joints à la fiche affichée. Sert à savoir
    /// s'il y a quelque chose à voir avant de réserver de la place au panneau.</summary>
    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public int Nombre => _fichiers.Count;

    /// <summary>Le nombre de fichiers vient de changer après un rechargement
    /// du panneau.
    /// <para>
    /// C'est l'hôte qui compare et qui replace le panneau ; ici on ne fait que
    /// signaler.
    /// </para>
    /// </summary>
    public event EventHandler? NombreModifie;

    /// <summary>À appeler dès que la fiche affichée change — une fois la fiche
    /// enregistrée, l'identifiant n'est plus zéro. Le panneau se recharge sans
    /// qu'on le recrée.</summary>
    public void Definir(string entite, long id)
    {
        // The fields must be set before Recharger because Utilisable reads them. SuivreLaFenetre
        // comes last: FindForm returns null until the panel is parented, and the hook is then
        // retried on the next Definir.
        _entite = entite;
        _id = id;
        Recharger();
        SuivreLaFenetre();
    }

    // --------------------------------------------------------------------
    // Construction
    // --------------------------------------------------------------------

    private Control ConstruireBarre()
    {
        var barre = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            Height = 56,
            WrapContents = false,
        };
        barre.Controls.AddRange(new Control[] { _ajouter, _ouvrir, _copier, _renommer, _supprimer });

        // Each handler reads the selection at click time; the actions themselves return on a null
        // selection or when the panel is not usable.
        _ajouter.Click += (_, _) => JoindreDepuisLeDisque();
        _ouvrir.Click += (_, _) => Ouvrir(Selection());
        _copier.Click += (_, _) => EnregistrerSous(Selection());
        _renommer.Click += (_, _) => Renommer(Selection());
        _supprimer.Click += (_, _) => Supprimer(Selection());

        return barre;
    }

    private Control ConstruireGrille()
    {
        _grille.Dock = DockStyle.Fill;
        _grille.ReadOnly = true;
        _grille.AllowUserToAddRows = false;
        _grille.AllowUserToDeleteRows = false;
        _grille.AllowUserToResizeRows = false;
        _grille.MultiSelect = false;
        _grille.RowHeadersVisible = false;
        _grille.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        _grille.AutoGenerateColumns = false;
        _grille.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;

        // Fill weights are relative shares: 50 out of a total of 50+12+14+16 = 92 gives the name
        // column about 54% of the width.
        Colonne("Fichier", nameof(LigneFichier.Titre), 50);
        Colonne("Type", nameof(LigneFichier.Type), 12);
        Colonne("Taille", nameof(LigneFichier.Taille), 14, DataGridViewContentAlignment.MiddleRight);
        Colonne("Joint le", nameof(LigneFichier.JointLe), 16);

        // A RowIndex of -1 is the header row, so double-clicking a header opens nothing.
        _grille.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) Ouvrir(Selection()); };
        _grille.KeyDown += (_, e) =>
        {
            // Delete goes through Supprimer, so it gets the same confirmation as the button.
            if (e.KeyCode == Keys.Enter) { Ouvrir(Selection()); e.Handled = true; }
            else if (e.KeyCode == Keys.Delete) { Supprimer(Selection()); e.Handled = true; }
        };
        _grille.SelectionChanged += (_, _) => AccorderLesBoutons();

        // Clic droit sur une ligne : elle devient la ligne courante.
        _grille.ContextMenuStrip = ConstruireMenu();
        // Making the clicked row current lets Selection, which reads CurrentRow, return that row
        // before the menu's Opening handler runs. A column index of -1 falls back to the first
        // cell.
        _grille.CellMouseDown += (_, e) =>
        {
            if (e.Button == MouseButtons.Right && e.RowIndex >= 0)
                _grille.CurrentCell = _grille.Rows[e.RowIndex].Cells[Math.Max(0, e.ColumnIndex)];
        };

        return _grille;
    }

    private void Colonne(string entete, string propriete, int poids,
        DataGridViewContentAlignment alignement = DataGridViewContentAlignment.MiddleLeft)
    {
        // With AutoGenerateColumns off, each column shows only the LigneFichier property named by
        // DataPropertyName.
        _grille.Columns.Add(new DataGridViewTextBoxColumn
        {
            HeaderText = entete,
            DataPropertyName = propriete,
            FillWeight = poids,
            SortMode = DataGridViewColumnSortMode.NotSortable,
            DefaultCellStyle = { Alignment = alignement },
        });
    }

    private ContextMenuStrip ConstruireMenu()
    {
        var menu = Menus.Contextuel();

        ToolStripItem ouvrir = menu.Items.Add("Ouvrir", null, (_, _) => Ouvrir(Selection()));
        ToolStripItem copier = menu.Items.Add("Enregistrer sous…", null, (_, _) => EnregistrerSous(Selection()));
        menu.Items.Add(new ToolStripSeparator());
        ToolStripItem renommer = menu.Items.Add("Renommer…", null, (_, _) => Renommer(Selection()));
        ToolStripItem remplacer = menu.Items.Add("Remplacer par un autre fichier…", null, (_, _) => Remplacer(Selection()));
        menu.Items.Add(new ToolStripSeparator());
        ToolStripItem supprimer = menu.Items.Add("Supprimer", null, (_, _) => Supprimer(Selection()));

        // Tout ce qui demande un fichier attend qu'il y en ait un.
        menu.Opening += (_, e) =>
        {
            // When nothing is selected, the menu is cancelled rather than shown greyed out. This
            // menu is the only route to Remplacer.
            bool disponible = Selection() != null;
            foreach (ToolStripItem item in new[] { ouvrir, copier, renommer, remplacer, supprimer })
                item.Enabled = disponible;
            e.Cancel = !disponible;
        };

        return menu;
    }

    private Control ConstruireEtat()
    {
        _etat.Dock = DockStyle.Bottom;
        _etat.Height = 26;
        _etat.AutoSize = false;
        _etat.TextAlign = ContentAlignment.MiddleLeft;
        return _etat;
    }

    // --------------------------------------------------------------------
    // Affichage
    // --------------------------------------------------------------------

    private bool Utilisable => Data.Ged.EstDisponible && _id > 0 && _entite.Length > 0;

    private void Recharger(Guid? aSelectionner = null)
    {
        // The current selection must be read before DataSource is replaced, because the new
        // binding moves the current row.
        aSelectionner ??= Selection()?.Id;

        // The count is captured before the list is replaced, so it can be compared afterwards for
        // NombreModifie.
        int avant = _fichiers.Count;
        // When the panel is not usable, the list becomes empty, so the grid clears rather than
        // keeping another record's files.
        _fichiers = Utilisable ? Data.Ged.Store.Lister(_entite, Data.Ged.Id(_id)) : new List<GedFichier>();
        _grille.DataSource = _fichiers.Select(fichier => new LigneFichier(fichier)).ToList();

        if (aSelectionner != null)
        {
            // Par l'identifiant : la liste vient d'être reconstruite.
            foreach (DataGridViewRow ligne in _grille.Rows)
            {
                // If no row carries that Id (the file is gone), the current cell stays wherever
                // the new binding put it.
                if (ligne.DataBoundItem is LigneFichier m && m.Id == aSelectionner)
                {
                    _grille.CurrentCell = ligne.Cells[0];
                    break;
                }
            }
        }

        AfficherEtat();
        AccorderLesBoutons();

        // A rename or replace keeps the count, so it raises nothing. Going from 3 files to 2
        // raises the event once.
        if (_fichiers.Count != avant)
            NombreModifie?.Invoke(this, EventArgs.Empty);
    }

    private void AfficherEtat()
    {
        _etat.ForeColor = Couleurs.SurSurfaceAttenue;

        // The checks run in priority order: store unavailable, then record unsaved, then the file
        // count.
        if (!Data.Ged.EstDisponible)
        {
            _etat.Text = Data.Ged.Indisponibilite.Length > 0
                ? "Fichiers joints indisponibles : " + Data.Ged.Indisponibilite
                : "Fichiers joints indisponibles.";
            return;
        }

        if (_id <= 0)
        {
            _etat.Text = "Enregistrez la fiche pour y joindre des fichiers.";
            return;
        }

        // With two files of 1,000 and 2,000 bytes, the text is "2 fichiers — " followed by
        // Octets.Libelle of 3,000.
        _etat.Text = _fichiers.Count switch
        {
            0 => "Aucun fichier. Joignez-en un, ou glissez-le ici depuis l'Explorateur.",
            1 => "1 fichier — " + Octets.Libelle(_fichiers[0].Taille),
            _ => $"{_fichiers.Count} fichiers — {Octets.Libelle(_fichiers.Sum(fichier => fichier.Taille))}",
        };
    }

    private void AccorderLesBoutons()
    {
        bool disponible = Selection() != null;

        // Attaching needs only a usable panel; the four other buttons also need a current row.
        _ajouter.Enabled = Utilisable;
        foreach (var bouton in new[] { _ouvrir, _copier, _renommer, _supprimer })
            bouton.Enabled = Utilisable && disponible;
    }

    private GedFichier? Selection()
    {
        // Returns the GedFichier from _fichiers rather than the display row. The result is null
        // when no row is current or when its Id is no longer in the list.
        if (_grille.CurrentRow?.DataBoundItem is not LigneFichier ligne)
            return null;
        return _fichiers.FirstOrDefault(fichier => fichier.Id == ligne.Id);
    }

    // --------------------------------------------------------------------
    // Actions
    // --------------------------------------------------------------------

    private void JoindreDepuisLeDisque()
    {
        if (!Utilisable) return;

        using var dialogue = new OpenFileDialog
        {
            Title = "Joindre des fichiers à la fiche",
            Multiselect = true,
            RestoreDirectory = true,
        };
        if (dialogue.ShowDialog(FindForm()) == DialogResult.OK)
            Joindre(dialogue.FileNames);
    }

    /// <summary>Joint des fichiers venus du disque ou d'un glisser-déposer.
    /// Le contenu est copié dans la base : le fichier d'origine reste où il est.
    /// Un fichier illisible ne fait pas avorter les autres — on les dit à la
    /// fin, d'un coup.</summary>
    public void Joindre(IEnumerable<string> chemins)
    {
        // Public so the host can attach paths directly; it does nothing while the record is
        // unsaved or the store is unavailable.
        if (!Utilisable) return;

        var refus = new List<string>();
        // This holds the Id of the last successful attachment, which is selected after the reload.
        // If every path failed it stays null, and Recharger keeps the current selection.
        Guid? dernier = null;

        // Chaque pièce jointe recopie tout son contenu dans la base : on
        // affiche l'attente le temps de l'opération.
        Cursor = Cursors.WaitCursor;
        try
        {
            foreach (string chemin in chemins)
            {
                // A folder is reported by name among the refusals instead of being sent to the
                // store.
                if (Directory.Exists(chemin))
                {
                    refus.Add(Path.GetFileName(chemin) + " : un dossier ne se joint pas.");
                    continue;
                }

                try
                {
                    // Only GedException, IOException and UnauthorizedAccessException are collected
                    // here. Any other exception leaves the loop; the finally block still restores
                    // the cursor, but no reload runs.
                    dernier = Data.Ged.Store.Ajouter(_entite, Data.Ged.Id(_id), chemin).Id;
                }
                catch (Exception exception) when (exception is GedException or IOException or UnauthorizedAccessException)
                {
                    refus.Add(Path.GetFileName(chemin) + " : " + exception.Message);
                }
            }
        }
        finally
        {
            Cursor = Cursors.Default;
        }

        // One reload after all paths, not one per file, so NombreModifie fires at most once for a
        // batch.
        Recharger(dernier);

        if (refus.Count > 0)
        {
            // Every refusal appears in a single warning, with a singular or plural heading
            // depending on the count.
            MessageBox.Show(FindForm(),
                (refus.Count == 1 ? "Un fichier n'a pas été joint :" : "Ces fichiers n'ont pas été joints :") + "\n\n" + string.Join("\n", refus),
                "Fichiers joints", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// Copy is offered only when the panel is usable and the data carries file paths. With None, no
    /// DragDrop follows.
    /// </summary>
    private void SurEntreeGlisser(object? expediteur, DragEventArgs e) =>
        e.Effect = Utilisable && (e.Data?.GetDataPresent(DataFormats.FileDrop) ?? false)
            ? DragDropEffects.Copy
            : DragDropEffects.None;

    private void SurDepot(object? expediteur, DragEventArgs e)
    {
        // Any drop that is not a string array of paths is ignored.
        string[]? chemins = e.Data?.GetData(DataFormats.FileDrop) as string[];
        if (chemins != null) Joindre(chemins);
    }

    private void Ouvrir(GedFichier? fichier)
    {
        if (fichier == null || !Utilisable) return;

        try
        {
            CopiesFichiers.Ouvrir(fichier, true);
        }
        catch (GedFichierIntrouvableException)
        {
            // The store no longer has the file, so the reload drops its stale row.
            Prevenir("Ce fichier n'existe plus dans la fiche.");
            Recharger();
        }
        catch (System.ComponentModel.Win32Exception)
        {
            // A Win32Exception from opening is reported as no application registered for the
            // extension, and the user is pointed to "Enregistrer sous…" instead.
            Prevenir($"Aucune application n'est associée aux fichiers « {fichier.Extension} » sur cet ordinateur. " +
                      "Utilisez « Enregistrer sous… » pour le recopier ailleurs.");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            Prevenir($"« {fichier.Titre} » n'a pas pu être ouvert : {exception.Message}\n\n" +
                      "S'il est déjà ouvert dans son application, fermez-le puis réessayez.");
        }
    }

    private void EnregistrerSous(GedFichier? fichier)
    {
        if (fichier == null || !Utilisable) return;

        // ".pdf" becomes "pdf", which gives the filter "Fichier PDF (*.pdf)|*.pdf" ahead of all
        // files. A file with no extension gets only the all-files filter.
        string extension = fichier.Extension.TrimStart('.');
        using var dialogue = new SaveFileDialog
        {
            Title = "Enregistrer une copie du fichier",
            FileName = fichier.NomOrigine,
            Filter = extension.Length > 0
                ? $"Fichier {extension.ToUpperInvariant()} (*.{extension})|*.{extension}|Tous les fichiers (*.*)|*.*"
                : "Tous les fichiers (*.*)|*.*",
            RestoreDirectory = true,
        };
        if (dialogue.ShowDialog(FindForm()) != DialogResult.OK) return;

        try
        {
            Data.Ged.Store.ExtraireVers(fichier.Id, dialogue.FileName);
            Form? fenetre = FindForm();
            // The toast needs a host form, so it is skipped when the panel is not inside one.
            if (fenetre != null) Toast.Afficher(fenetre, "Copie enregistrée");
        }
        catch (GedFichierIntrouvableException)
        {
            Prevenir("Ce fichier n'existe plus dans la fiche.");
            Recharger();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            Prevenir("La copie n'a pas pu être enregistrée : " + exception.Message);
        }
    }

    private void Renommer(GedFichier? fichier)
    {
        if (fichier == null || !Utilisable) return;

        // The dialog is prefilled with the current title.
        using var saisie = new SaisieValeurForm("Renommer le fichier", "Titre", fichier.Titre, 200);
        if (saisie.ShowDialog(FindForm()) != DialogResult.OK) return;

        try
        {
            Data.Ged.Store.Renommer(fichier.Id, saisie.Valeur);
        }
        catch (GedFichierIntrouvableException)
        {
            Prevenir("Ce fichier n'existe plus dans la fiche.");
        }
        // The reload runs after success and after not-found alike. In the not-found case no row
        // matches the Id, so the vanished file simply disappears from the list.
        Recharger(fichier.Id);
    }

    private void Remplacer(GedFichier? fichier)
    {
        if (fichier == null || !Utilisable) return;

        using var dialogue = new OpenFileDialog
        {
            Title = "Remplacer « " + fichier.Titre + " »",
            RestoreDirectory = true,
        };
        if (dialogue.ShowDialog(FindForm()) != DialogResult.OK) return;

        // Confirmation comes after the file is chosen, so the message can name both the old title
        // and the new file.
        var reponse = MessageBox.Show(FindForm(),
            $"Remplacer le contenu de « {fichier.Titre} » par « {Path.GetFileName(dialogue.FileName)} » ?\n\n" +
            "L'ancien contenu n'est pas conservé.",
            "Fichiers joints", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
        if (reponse != DialogResult.Yes) return;

        try
        {
            Data.Ged.Store.Remplacer(fichier.Id, dialogue.FileName);
        }
        catch (GedFichierIntrouvableException)
        {
            Prevenir("Ce fichier n'existe plus dans la fiche.");
        }
        catch (Exception exception) when (exception is GedException or IOException or UnauthorizedAccessException)
        {
            Prevenir("Le fichier n'a pas pu être remplacé : " + exception.Message);
        }
        // The reload runs whatever the outcome, keeping the same row selected when it still
        // exists.
        Recharger(fichier.Id);
    }

    private void Supprimer(GedFichier? fichier)
    {
        if (fichier == null || !Utilisable) return;

        var reponse = MessageBox.Show(FindForm(),
            $"Supprimer « {fichier.Titre} » de la fiche ?\n\nIl n'est gardé nulle part ailleurs : la suppression est définitive.",
            "Fichiers joints", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
        if (reponse != DialogResult.Yes) return;

        // The store entry is removed first, then any open copy is abandoned, then the list is
        // reloaded. The copy has nothing left to be taken back into.
        Data.Ged.Store.Supprimer(fichier.Id);

        // Une copie ouverte de ce fichier ne correspond plus à rien : on
        // l'abandonne.
        CopiesFichiers.Copie? copie = CopiesFichiers.Trouver(fichier.Id);
        if (copie != null) CopiesFichiers.Abandonner(copie);

        Recharger();
    }

    // --------------------------------------------------------------------
    // Reprendre les copies modifiées
    // --------------------------------------------------------------------

    private void SuivreLaFenetre()
    {
        Form? fenetre = FindForm();
        // Returns when there is no form yet, or when this form is already hooked.
        if (fenetre == null || fenetre == _fenetreSuivie) return;

        _fenetreSuivie = fenetre;

        // Revenir dans l'application, c'est le moment naturel d'avoir fini avec
        // le fichier : on vérifie alors les copies de cette fiche.
        fenetre.Activated += (_, _) => VerifierLesCopies();

        // Fiche ouverte en sous-fenêtre MDI : on écoute aussi la fenêtre
        // principale, et on vérifie quand cette fiche en est l'enfant active.
        Form? principale = fenetre.MdiParent;
        if (principale != null)
        {
            principale.Activated += SurActivationPrincipale;
            // Unhooking when the child closes removes the closed child and its panel from the main
            // window's handler list, which outlives the child.
            fenetre.FormClosed += (_, _) => principale.Activated -= SurActivationPrincipale;

            // A named local function, rather than a lambda, is needed so that the same delegate
            // can be passed to both += and -=.
            void SurActivationPrincipale(object? expediteur, EventArgs e)
            {
                // The main window activates whatever child is in front, so only this child's
                // activation triggers the check.
                if (principale.ActiveMdiChild == fenetre)
                    VerifierLesCopies();
            }
        }
    }

    /// <summary>Reprend les copies de cette fiche dont le contenu a changé.
    /// Appelé au retour dans l'application : sans ce geste, ce que l'utilisateur
    /// vient de modifier dans son application resterait là où il l'a laissé.</summary>
    public void VerifierLesCopies()
    {
        // With no files, there is no copy to take back.
        if (_verificationEnCours || !Utilisable || _fichiers.Count == 0) return;

        Form? fenetre = FindForm();
        if (fenetre == null) return;

        _verificationEnCours = true;
        try
        {
            // A true result means some content was taken back, so the list is reloaded to show the
            // new sizes and values.
            if (CopiesFichiers.ProposerPourLaFiche(fenetre, _fichiers))
                Recharger();
        }
        finally
        {
            _verificationEnCours = false;
        }
    }

    /// <summary>
    /// An informational message owned by the panel's form, shared by every action's error path.
    /// </summary>
    private void Prevenir(string message) =>
        MessageBox.Show(FindForm(), message, "Fichiers joints", MessageBoxButtons.OK, MessageBoxIcon.Information);

    /// <summary>Une ligne de la liste — on n'affiche ni le chemin dans la base
    /// ni les colonnes techniques que GedFiles garde pour lui-même.</summary>
    private sealed class LigneFichier
    {
        /// <summary>
        /// Builds the display-only values: for example ".docx" shows as "DOCX" and the size as
        /// Octets.Libelle text. In the date format, "/" is replaced by the current culture's date
        /// separator.
        /// </summary>
        public LigneFichier(GedFichier fichier)
        {
            Id = fichier.Id;
            Titre = fichier.Titre;
            Type = fichier.Extension.TrimStart('.').ToUpperInvariant();
            Taille = Octets.Libelle(fichier.Taille);
            JointLe = fichier.CreationDh.ToString("dd/MM/yyyy");
        }

        /// <summary>
        /// The Id is kept so that a row can be matched back to its GedFichier in _fichiers and
        /// re-selected after a reload.
        /// </summary>
        public Guid Id { get; }
        public string Titre { get; }
        public string Type { get; }
        public string Taille { get; }
        public string JointLe { get; }
    }
}

/*
 * Gathers three database tasks in one window, one tab each. The Structure tab reads the schema
 * with StructureBdd.Lire, draws it in SchemaBdd and shows table, column and link counts. The
 * Import tab only opens ImportBddForm as its own MDI window. The Export tab takes a root folder
 * and previews the dated subfolder that ExportJson.DossierCible derives from it. It asks for
 * confirmation when that subfolder already holds JSON files, then runs ExportJson.ExporterDossier.
 * The chosen folder is kept in the CONFIG parameters and read back by Charger on each Load.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using MesMissions.Data;
using MesMissions.Ui;
using MesMissions.Ui.Controls;

namespace MesMissions.Forms;

/// <summary>
/// Trois préoccupations distinctes, un onglet chacune : la structure de la base,
/// l'import et l'export de ses données.
/// </summary>
public class BaseDonneesForm : Form
{
    /// <summary>
    /// AfficherOnglet casts an OngletBase value straight to an index of this control, so the enum
    /// values have to follow the tab order set in ConstruireOnglets.
    /// </summary>
    private readonly TabControl _onglets = new();
    private readonly SchemaBdd _schema = new();
    private readonly Label _resumeStructure = new();
    private readonly Label _resumeExport = new();
    private readonly ChampTexte _dossierExport = new() { Libelle = "Dossier d'export" };

    // Le résumé n'a qu'une ligne et peut être tronqué : l'info-bulle donne la destination
    // en entier.
    private readonly ToolTip _bulleDestination = new();

    /// <summary>
    /// The last folder used by a successful export is stored under type CONFIG, key EXPORT_DOSSIER,
    /// and read back when the form loads.
    /// </summary>
    private readonly ParametreRepository _parametres = new();
    private const string TypeConfig = "CONFIG";
    private const string CleDossierExport = "EXPORT_DOSSIER";

    // Code du dialogue de confirmation quand le dossier du jour contient déjà un export.
    public const string CodeDialogueExportDuJour = "EXPORT_DOSSIER_DU_JOUR";

    public BaseDonneesForm()
    {
        Text = "Base de données";
        Width = 1180;
        Height = 820;
        MinimumSize = new Size(780, 540);

        // The Fill control is added before the top bar. WinForms docks from the end of the
        // collection, so the bar takes its strip first and the tabs fill what is left. Swapping
        // the two lines would let the tabs run under the bar.
        Controls.Add(ConstruireOnglets());
        Controls.Add(ConstruireBarreActions());

        Theme.Appliquer(this);
        // The schema and the saved folder are read on Load, once the form is shown, not in the
        // constructor.
        Load += (_, _) => Charger();
    }

    /// <summary>
    /// Ouvre avec l'onglet voulu déjà affiché.
    /// </summary>
    public void AfficherOnglet(OngletBase onglet) => _onglets.SelectedIndex = (int)onglet;

    /// <summary>
    /// Barre du haut : seulement le bouton de fermeture.
    /// </summary>
    private Control ConstruireBarreActions()
    {
        Panel barre = new() { Dock = DockStyle.Top, Height = 56, Padding = new Padding(10, 10, 10, 0) };

        FlowLayoutPanel actions = new()
        {
            Dock = DockStyle.Right,
            AutoSize = true,
            WrapContents = false,
            FlowDirection = FlowDirection.RightToLeft,
        };
        BoutonMaterial fermer = BoutonsEcran.Fermer(this);
        actions.Controls.Add(fermer);

        barre.Controls.Add(actions);
        // With this set, Escape closes the window through the same button.
        CancelButton = fermer;
        return barre;
    }

    /// <summary>
    /// Trois onglets : Structure / Import / Export.
    /// </summary>
    private Control ConstruireOnglets()
    {
        _onglets.Dock = DockStyle.Fill;
        // For a TabControl, Padding is a Point that sets the horizontal and vertical space around
        // each tab's caption.
        _onglets.Padding = new Point(16, 6);

        TabPage pageStructure = new("Structure");
        pageStructure.Controls.Add(ConstruireStructure());

        TabPage pageImport = new("Import");
        pageImport.Controls.Add(ConstruireImport());

        TabPage pageExport = new("Export");
        pageExport.Controls.Add(ConstruireExport());

        // The order here gives each tab's index: Structure 0, Import 1, Export 2.
        _onglets.TabPages.AddRange([pageStructure, pageImport, pageExport]);
        return _onglets;
    }

    private Control ConstruireStructure()
    {
        Panel page = new() { Dock = DockStyle.Fill };

        _schema.Dock = DockStyle.Fill;
        _resumeStructure.Dock = DockStyle.Bottom;
        _resumeStructure.Height = 26;
        _resumeStructure.AutoSize = false;
        _resumeStructure.TextAlign = ContentAlignment.MiddleLeft;
        _resumeStructure.Padding = new Padding(10, 0, 0, 0);

        // The schema fills the page and is added first, so the legend (top) and the summary
        // (bottom) claim their strips before it takes the rest.
        page.Controls.Add(_schema);
        page.Controls.Add(new LegendeSchema { Dock = DockStyle.Top, Height = 34 });
        page.Controls.Add(_resumeStructure);
        return page;
    }

    /// <summary>
    /// Import pleine largeur : l'import lui-même se fait dans sa propre fenêtre.
    /// </summary>
    private Control ConstruireImport()
    {
        Panel page = new() { Dock = DockStyle.Fill, Padding = new Padding(10) };

        Carte carte = new() { Titre = "Import de données (JSON)", Dock = DockStyle.Top, Height = 190 };

        Label description = new()
        {
            Dock = DockStyle.Top,
            Height = 64,
            AutoSize = false,
            Text = "Recharge la base depuis un dossier de fichiers JSON, une table par fichier. " +
                   "Chaque table concernée est vidée puis rechargée : les identifiants d'origine sont " +
                   "conservés, donc les liens entre tables aussi.",
        };

        FlowLayoutPanel actions = new() { Dock = DockStyle.Top, Height = 56 };
        BoutonMaterial importer = new()
        {
            Text = "Importer des données…",
            Variante = VarianteBouton.Contour,
        };
        // The import runs in its own MDI window. This button only opens that window.
        importer.Click += (_, _) => FenetresMdi.Ouvrir<ImportBddForm>();
        actions.Controls.Add(importer);

        carte.Controls.Add(actions);
        carte.Controls.Add(description);

        page.Controls.Add(carte);
        return page;
    }

    private Control ConstruireExport()
    {
        Panel page = new() { Dock = DockStyle.Fill, Padding = new Padding(10) };

        Carte carte = new() { Titre = "Export de données (JSON)", Dock = DockStyle.Top, Height = 260 };

        Label description = new()
        {
            Dock = DockStyle.Top,
            Height = 60,
            AutoSize = false,
            Text = "Écrit un fichier par table, au format que relit l'import : un export se " +
                   "réimporte tel quel. Un sous-dossier daté est créé à chaque fois.",
        };

        Panel ligneDossier = new() { Dock = DockStyle.Top, Height = 60 };
        // The field and the button are placed by coordinates, not docked. The field is 560 wide,
        // so the button at x 576 sits 16 pixels to its right.
        _dossierExport.SetBounds(0, 0, 560, 50);
        _dossierExport.Indication = "Répertoire courant";
        // Every change to the field recomputes the destination preview below it.
        _dossierExport.TexteModifie += (_, _) => AfficherDestination();
        BoutonMaterial parcourir = new()
        {
            Text = "Parcourir…",
            Variante = VarianteBouton.Contour,
            Location = new Point(576, 16),
        };
        parcourir.Click += (_, _) => ChoisirDossier();
        ligneDossier.Controls.AddRange([_dossierExport, parcourir]);

        FlowLayoutPanel actions = new() { Dock = DockStyle.Top, Height = 56 };
        BoutonMaterial exporter = new()
        {
            Text = "Exporter",
            Variante = VarianteBouton.Rempli,
        };
        exporter.Click += (_, _) => Exporter();
        actions.Controls.Add(exporter);

        _resumeExport.Dock = DockStyle.Top;
        _resumeExport.Height = 26;
        _resumeExport.AutoSize = false;
        _resumeExport.TextAlign = ContentAlignment.MiddleLeft;
        _resumeExport.AutoEllipsis = true;
        // The tooltip starts empty. AfficherDestination fills it with the full path each time the
        // destination changes.
        _bulleDestination.SetToolTip(_resumeExport, "");

        carte.Controls.Add(_resumeExport);
        carte.Controls.Add(actions);
        // Top-docked controls stack in reverse order of addition. The description, added last,
        // sits at the top, followed by the folder row, the Export button and the summary.
        carte.Controls.Add(ligneDossier);
        carte.Controls.Add(description);

        page.Controls.Add(carte);
        return page;
    }

    private void Charger()
    {
        List<TableBdd> tables = StructureBdd.Lire();
        _schema.Definir(tables);

        // The counts add up across every table. With 3 tables, 12 columns and 0 links the text
        // reads "3 table(s) — 12 colonne(s)". A zero link count yields an empty string, which the
        // Where drops along with its separator.
        int colonnes = tables.Sum(table => table.Colonnes.Count);
        int liens = tables.Sum(table => table.NbLiens);
        _resumeStructure.ForeColor = Theme.Couleurs.SurSurfaceAttenue;
        _resumeStructure.Text = string.Join(" — ",
            new[] { $"{tables.Count} table(s)", $"{colonnes} colonne(s)", liens > 0 ? $"{liens} lien(s)" : "" }
                .Where(partie => partie.Length > 0));

        // The folder saved by the last successful export is put back in the field, and the preview
        // is refreshed right after to match it.
        _dossierExport.Texte = _parametres.Lire(TypeConfig, CleDossierExport);
        AfficherDestination();
    }

    private void AfficherDestination()
    {
        // Même calcul que l'export.
        string cible = ExportJson.DossierCible(_dossierExport.Texte);
        _resumeExport.ForeColor = Theme.Couleurs.SurSurfaceAttenue;
        _resumeExport.Text = $"Destination : {cible}";
        // The label cuts long paths with an ellipsis, so the tooltip carries the full target path.
        _bulleDestination.SetToolTip(_resumeExport, cible);
    }

    /// <summary>
    /// Le sélecteur part du dossier déjà saisi, s'il existe.
    /// </summary>
    private void ChoisirDossier()
    {
        using FolderBrowserDialog selecteur = new()
        {
            Description = "Dossier de destination de l'export",
            UseDescriptionForTitle = true,
        };
        // The dialog starts from the typed folder only when that folder exists. Otherwise it opens
        // at its default location.
        if (_dossierExport.Texte.Trim().Length > 0 && Directory.Exists(_dossierExport.Texte.Trim()))
        {
            selecteur.SelectedPath = _dossierExport.Texte.Trim();
        }
        if (selecteur.ShowDialog(this) == DialogResult.OK)
        {
            _dossierExport.Texte = selecteur.SelectedPath;
        }
    }

    private void Exporter()
    {
        // The trimmed value is used both to compute the target and to save the parameter, so
        // spaces around the path are never stored.
        string dossier = _dossierExport.Texte.Trim();
        // Le dossier du jour est celui que ExporterDossier va écrire : la confirmation
        // nomme donc exactement le dossier qui sera touché, pas le dossier racine.
        string cible = ExportJson.DossierCible(dossier);

        // Relancer dans le dossier du jour y ajoute des fichiers horodatés : on demande
        // confirmation d'abord.
        if (Directory.Exists(cible) && Directory.EnumerateFiles(cible, "*.json").Any()
            && !DialogueConfirmationForm.Demander(
                this,
                CodeDialogueExportDuJour,
                "Export dans un dossier contenant déjà celui du jour",
                Text,
                $"« {cible} » contient déjà un export du jour." + Environment.NewLine +
                "Les nouveaux fichiers s'y ajouteront, horodatés. Continuer ?"))
        {
            // If the daily folder is missing or holds no .json file, no question is asked. Any()
            // stops at the first file found.
            return;
        }

        // If the user declines, the return above leaves before the wait cursor is set and before
        // anything is written.
        try
        {
            // The finally block below puts the cursor back, whether the export succeeds, fails
            // with a handled error or throws something else.
            Cursor = Cursors.WaitCursor;
            ResultatExport resultat = ExportJson.ExporterDossier(dossier);
            // The folder is saved only after ExporterDossier returns, so a folder that made the
            // export fail is not remembered.
            _parametres.Ecrire(TypeConfig, CleDossierExport, dossier);
            _resumeExport.ForeColor = Theme.Couleurs.SurSurfaceAttenue;
            _resumeExport.Text = ExportJson.Resumer(resultat);
            Toast.Afficher(this, "Export terminé");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Only I/O and access-rights errors are shown here. Any other exception propagates
            // once the cursor has been reset.
            MessageBox.Show("L'export a échoué : " + exception.Message, Text, MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
        }
        finally
        {
            Cursor = Cursors.Default;
        }
    }
}

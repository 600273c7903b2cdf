/*
 * Lets the user pick a folder of JSON files, previews what ImportJson.Analyser finds there in a
 * read-only grid, then, after a confirmation, runs ImportJson.ImporterDossier and marks each
 * previewed row with the count actually imported. The folder is kept in the parameter store under
 * CONFIG/IMPORT_DOSSIER. It is read on Load, which starts a preview when the value is not blank,
 * and it is written back only after a successful import. The grid is bound to the List of
 * LigneImport built by Analyser, and AfficherResultat updates that same list. If no analysis has
 * filled the grid, only the summary line changes. After a success, cached labels, configuration
 * and theme are reloaded so that open windows show the new data.
 */
using MesMissions.Core;
using MesMissions.Data;
using MesMissions.Ui;
using MesMissions.Ui.Controls;

namespace MesMissions.Forms;

/// <summary>Import complet, depuis des fichiers JSON, vers les tables SQLite :
/// choix du dossier, aperçu des fichiers avant import, et résumé du résultat.</summary>
public class ImportBddForm : Form
{
    private readonly ParametreRepository _parametres = new();
    private readonly ChampTexte _dossier = new() { Libelle = "Dossier des fichiers JSON" };
    private readonly DataGridView _grille = new();
    private readonly Label _resume = new();

    /// <summary>Type et code du paramètre retenant le dossier utilisé.</summary>
    private const string TypeConfig = "CONFIG";
    private const string CodeDossier = "IMPORT_DOSSIER";

    public ImportBddForm()
    {
        Text = "Import de données";
        Width = 820;
        Height = 620;
        MinimumSize = new Size(640, 480);
        StartPosition = FormStartPosition.CenterParent;

        // The Fill grid is added first so that the Top and Bottom bars, added after it, claim
        // their edges before the grid takes the remaining space.
        Controls.Add(ConstruireGrille());
        Controls.Add(ConstruireBarreOutils());
        Controls.Add(ConstruireBarreEtat());

        Theme.Appliquer(this);

        // Restores the last folder once the window loads. A blank value skips Analyser, which
        // would otherwise show "Dossier introuvable." on first use.
        Load += (_, _) =>
        {
            _dossier.Texte = _parametres.Lire(TypeConfig, CodeDossier);
            if (_dossier.Texte.Trim().Length > 0)
            {
                Analyser();
            }
        };
    }

    private Control ConstruireBarreOutils()
    {
        Panel haut = new() { Dock = DockStyle.Top, Height = 148, Padding = new Padding(10, 10, 10, 0) };

        Panel ligne = new() { Dock = DockStyle.Top, Height = 50 };
        // Fixed pixel layout: the field spans x 0–520 and is 50 high. The buttons at x 536 and 664
        // start at y 16 with a height of 34, so their bottoms line up with the field at 50.
        _dossier.SetBounds(0, 0, 520, 50);
        _dossier.ValidationDemandee += (_, _) => Analyser();

        BoutonMaterial parcourir = new() { Text = "Parcourir…", Variante = VarianteBouton.Contour };
        parcourir.SetBounds(536, 16, 120, 34);
        parcourir.Click += (_, _) => Parcourir();

        BoutonMaterial analyser = new() { Text = "Analyser", Variante = VarianteBouton.Teinte };
        analyser.SetBounds(664, 16, 110, 34);
        analyser.Click += (_, _) => Analyser();

        // The close button sits in a right-docked flow panel so it stays at the right edge. Its
        // top margin of 16 matches the y offset of the other buttons.
        BoutonMaterial fermer = BoutonsEcran.Fermer(this);
        fermer.Margin = new Padding(0, 16, 0, 0);

        FlowLayoutPanel droite = new() { Dock = DockStyle.Right, AutoSize = true };
        droite.Controls.Add(fermer);

        ligne.Controls.AddRange([_dossier, parcourir, analyser, droite]);

        Label astuce = new()
        {
            Dock = DockStyle.Top,
            Height = 44,
            AutoSize = false,
            Padding = new Padding(0, 10, 0, 0),
            Text = "Import complet pour initialiser la base : les tables concernées sont "
                   + "entièrement remplacées par le contenu des fichiers."
        };

        // Both panels are docked Top; ligne is added last, so it is docked first and appears above
        // the hint.
        haut.Controls.Add(astuce);
        haut.Controls.Add(ligne);
        return haut;
    }

    private Control ConstruireGrille()
    {
        Panel corps = new() { Dock = DockStyle.Fill, Padding = new Padding(10, 10, 10, 10) };

        _grille.Dock = DockStyle.Fill;
        _grille.ReadOnly = true;
        _grille.AllowUserToAddRows = false;
        _grille.AllowUserToDeleteRows = false;
        _grille.MultiSelect = false;
        _grille.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        _grille.AutoGenerateColumns = false;
        _grille.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        // The weights 34+40+12+14 add up to 100, so in Fill mode each is the column's share of the
        // grid width.
        Colonne("Table", nameof(LigneImport.Table), 34);
        Colonne("Fichier", nameof(LigneImport.Fichier), 40);
        Colonne("Lignes", nameof(LigneImport.Lignes), 12, DataGridViewContentAlignment.MiddleRight);
        Colonne("Statut", nameof(LigneImport.Statut), 14);

        corps.Controls.Add(_grille);
        return corps;
    }

    /// <summary>
    /// Columns bind to LigneImport properties by name. With AutoGenerateColumns off, only these
    /// four columns are shown.
    /// </summary>
    private void Colonne(string entete, string propriete, int poids,
        DataGridViewContentAlignment alignement = DataGridViewContentAlignment.MiddleLeft)
    {
        _grille.Columns.Add(new DataGridViewTextBoxColumn
        {
            HeaderText = entete,
            DataPropertyName = propriete,
            FillWeight = poids,
            SortMode = DataGridViewColumnSortMode.NotSortable,
            DefaultCellStyle = { Alignment = alignement }
        });
    }

    private Control ConstruireBarreEtat()
    {
        Panel bas = new() { Dock = DockStyle.Bottom, Height = 64 };

        _resume.Dock = DockStyle.Fill;
        _resume.AutoSize = false;
        _resume.Padding = new Padding(10, 0, 0, 0);
        _resume.TextAlign = ContentAlignment.MiddleLeft;

        FlowLayoutPanel droite = new()
        {
            Dock = DockStyle.Right,
            Width = 360,
            FlowDirection = FlowDirection.RightToLeft,
            Padding = new Padding(0, 10, 10, 10)
        };
        BoutonMaterial importer = new() { Text = "Importer tout", Variante = VarianteBouton.Rempli };
        importer.Click += (_, _) => Importer();
        droite.Controls.Add(importer);

        bas.Controls.Add(_resume);
        bas.Controls.Add(droite);
        return bas;
    }

    private void Parcourir()
    {
        using FolderBrowserDialog dialogue = new() { Description = "Dossier des fichiers JSON à importer" };
        // An existing folder is preselected; otherwise the dialog opens at its own default
        // location.
        if (Directory.Exists(_dossier.Texte))
        {
            dialogue.SelectedPath = _dossier.Texte;
        }
        if (dialogue.ShowDialog(this) == DialogResult.OK)
        {
            _dossier.Texte = dialogue.SelectedPath;
            Analyser();
        }
    }

    private void Analyser()
    {
        string dossier = _dossier.Texte.Trim();
        // A blank or missing folder binds an empty list, so rows from a previously analysed folder
        // disappear.
        if (!Directory.Exists(dossier))
        {
            _grille.DataSource = new List<LigneImport>();
            AfficherResume("Dossier introuvable.", Theme.Couleurs.Erreur);
            return;
        }

        List<FichierImport> fichiers = ImportJson.Analyser(dossier);
        _grille.DataSource = fichiers.Select(f => new LigneImport(f)).ToList();

        // NbLignes is negative for unreadable files, which LigneImport shows as "illisible", so
        // those files are left out of the total. For example, files with 10, -1 and 5 lines give
        // "3 fichier(s), 15 ligne(s)".
        int lignes = fichiers.Where(f => f.NbLignes > 0).Sum(f => f.NbLignes);
        AfficherResume($"{fichiers.Count} fichier(s), {lignes} ligne(s) à importer.",
            Theme.Couleurs.SurSurfaceAttenue);
    }

    private void Importer()
    {
        string dossier = _dossier.Texte.Trim();
        if (!Directory.Exists(dossier))
        {
            MessageBox.Show("Sélectionnez un dossier valide.", Text,
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        DialogResult confirmation = MessageBox.Show(
            "L'import remplace intégralement les données des tables concernées.\n\nContinuer ?",
            Text, MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
        if (confirmation != DialogResult.Yes)
        {
            return;
        }

        ResultatImport resultat;
        // The previous cursor is restored in finally, so an exception from ImporterDossier does
        // not leave the wait cursor on. Without a catch, that exception still propagates, and
        // resultat is read only after a normal return.
        Cursor curseur = Cursor;
        Cursor = Cursors.WaitCursor;
        try
        {
            resultat = ImportJson.ImporterDossier(dossier);
        }
        finally
        {
            Cursor = curseur;
        }

        // On failure the stored folder is left unchanged and the grid rows keep an empty status.
        if (!resultat.Succes)
        {
            AfficherResume("Échec de l'import : rien n'a été modifié.", Theme.Couleurs.Erreur);
            MessageBox.Show("L'import a échoué :\n\n" + resultat.Erreur
                + "\n\nAucune donnée n'a été modifiée.", Text,
                MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        // The folder is saved only after a successful import, so the next opening preselects a
        // folder that worked.
        _parametres.Ecrire(TypeConfig, CodeDossier, dossier);
        AfficherResultat(resultat);

        // Les listes en cache (paramètres, champs libres…) sont rechargées
        // après l'import.
        Libelles.ViderTout();
        // Theme.RafraichirFenetresOuvertes runs after Theme.Charger so that open windows are
        // repainted with the reloaded values.
        Configuration.Charger();
        Theme.Charger();
        Theme.RafraichirFenetresOuvertes();

        MessageBox.Show($"Import terminé : {resultat.TotalLignes} ligne(s) chargée(s).\n\n"
            + "Il est conseillé de redémarrer l'application pour recharger toutes les listes.",
            Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>Complète le tableau avec les quantités effectivement importées,
    /// table par table.</summary>
    private void AfficherResultat(ResultatImport resultat)
    {
        // Keyed by table name so each previewed row can look up its imported count. Rows for
        // tables with no entry show a dash.
        Dictionary<string, int> importes = resultat.Importes.ToDictionary(i => i.Table, i => i.Lignes);
        // If the grid is not bound to a List of LigneImport, the cast yields null and an empty
        // list is used, so no row is updated.
        List<LigneImport> lignes = _grille.DataSource as List<LigneImport> ?? [];
        foreach (LigneImport ligne in lignes)
        {
            ligne.Statut = importes.TryGetValue(ligne.Table, out int nb) ? $"Importé ({nb})" : "—";
        }
        // A plain List raises no change notifications, so the source is set to null and back to
        // make the grid re-read the new Statut values.
        _grille.DataSource = null;
        _grille.DataSource = lignes;

        AfficherResume($"Import terminé : {resultat.TotalLignes} ligne(s).", Theme.Couleurs.Succes);
    }

    private void AfficherResume(string texte, Color couleur)
    {
        _resume.ForeColor = couleur;
        _resume.Text = texte;
    }

    /// <summary>Un fichier JSON dans le tableau d'aperçu.</summary>
    private sealed class LigneImport
    {
        public LigneImport(FichierImport fichier)
        {
            Table = fichier.Table;
            Fichier = fichier.Fichier;
            // A count of -1 becomes "illisible" and 12 becomes "12". Statut starts empty and is
            // filled by AfficherResultat.
            Lignes = fichier.NbLignes < 0 ? "illisible" : fichier.NbLignes.ToString();
            Statut = "";
        }

        public string Table { get; }
        public string Fichier { get; }
        public string Lignes { get; }
        public string Statut { get; set; }
    }
}

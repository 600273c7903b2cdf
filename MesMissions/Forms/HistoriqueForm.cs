using System.ComponentModel;
using System.Globalization;
using System.Windows.Forms;
using MesMissions.Core;
using MesMissions.Data;
using MesMissions.Ui;
using MesMissions.Ui.Controls;

namespace MesMissions.Forms;

/// <summary>
/// Historique des changements d'un champ donné de la base.
///
/// <para>Toutes les fenêtres d'historique partagent <c>TABLE_HISTO</c> : le tri enregistré sert
/// donc quelle que soit la colonne consultée.</para>
/// </summary>
public class HistoriqueForm : Form
{
    // « Quand » affiche la date formatée mais trie sur la date réelle, pour rester
    // chronologique quelle que soit la direction choisie. La valeur trie sur le texte
    // affiché.
    private static readonly Dictionary<string, Func<LigneHistoriqueAffichee, IComparable>> ClesTri = new()
    {
        ["QuandLibelle"] = ligne => ligne.Quand,
        ["Valeur"] = ligne => ligne.Valeur,
    };

    /// <summary>Clé stable de la fenêtre : même table, colonne d'identifiant, identifiant et colonne observée.</summary>
    public string Cle { get; }

    private readonly HistoriqueRepository _depot = new();
    private readonly DataGridView _lignes = new();
    private readonly Label _resume = new();
    private readonly string _table;
    private readonly string _colonneId;
    private readonly long _valeurId;
    private readonly string _colonne;
    /// <summary>
    /// Column widths and the sort are both remembered under this shared name, so every history
    /// window uses the same layout.
    /// </summary>
    private const string TableTri = "TABLE_HISTO";
    private GestionnaireTri<LigneHistoriqueAffichee> _tri = null!;

    public HistoriqueForm(string table, string colonneId, long valeurId, string colonne)
    {
        _table = table;
        _colonneId = colonneId;
        _valeurId = valeurId;
        _colonne = colonne;
        // This must match the key built in Ouvrir, for example "MISSION.ID=42#STATUT", so that an
        // open window is found and activated instead of duplicated.
        Cle = ComposerCle(table, colonneId, valeurId, colonne);

        Text = $"Historique {table}.{colonneId} = {valeurId} pour « {colonne} »";
        Width = 800;
        Height = 520;
        MinimumSize = new Size(520, 360);
        StartPosition = FormStartPosition.CenterParent;

        // The Fill body is added first, so the toolbar and status bar added after it take their
        // edges, and the body gets only the space that is left.
        Controls.Add(ConstruireCorps());
        Controls.Add(ConstruireBarreOutils());
        Controls.Add(BarreEtat());

        Theme.Appliquer(this);
        // The columns already exist at this point, so their widths can be tracked and the sort
        // manager can find their keys.
        MemoireColonnes.Suivre(_lignes, TableTri);
        _tri = new GestionnaireTri<LigneHistoriqueAffichee>(
            _lignes, ClesTri, TableTri, new NiveauTri("QuandLibelle", false));
        _tri.TriModifie += Charger;
        // The stored sort is loaded before the first Charger, so the first display already uses
        // it. Every later sort change reloads the rows from the repository.
        Load += (_, _) => { _tri.Charger(); Charger(); };
    }

    /// <summary>Clé de la fenêtre pour une table, une colonne d'identifiant, un identifiant et une colonne donnés.</summary>
    public static string ComposerCle(string table, string colonneId, long valeurId, string colonne)
        => $"{table}.{colonneId}={valeurId}#{colonne}";

    /// <summary>
    /// Ouvre l'historique du champ demandé dans une fenêtre fille MDI, ou l'active si elle
    /// est déjà ouverte.
    /// </summary>
    public static void Ouvrir(string table, string colonneId, long valeurId, string colonne,
        IWin32Window? proprietaire = null)
    {
        var cle = ComposerCle(table, colonneId, valeurId, colonne);
        // When no MDI window is opened or activated, the history opens as a modal dialog instead.
        if (FenetresMdi.OuvrirOuActiver(() => new HistoriqueForm(table, colonneId, valeurId, colonne),
                existante => existante.Cle == cle) != null)
            return; // fenêtre MDI

        OuvrirModale(table, colonneId, valeurId, colonne, proprietaire);
    }

    /// <summary>
    /// Variante modale, pour ouvrir l'historique au-dessus d'une autre fenêtre (la saisie
    /// d'une mission, par exemple) sans changer l'affichage MDI.
    /// </summary>
    public static void OuvrirModale(string table, string colonneId, long valeurId, string colonne,
        IWin32Window? proprietaire = null)
    {
        using var dialogue = new HistoriqueForm(table, colonneId, valeurId, colonne);
        dialogue.ShowDialog(proprietaire);
    }

    private Control ConstruireCorps()
    {
        var corps = new Panel { Dock = DockStyle.Fill, Padding = new Padding(10) };
        var carte = new Carte { Titre = "Historique", Dock = DockStyle.Fill, EcartBas = 0 };

        _lignes.Dock = DockStyle.Fill;
        _lignes.ReadOnly = true;
        _lignes.AllowUserToAddRows = false;
        _lignes.AllowUserToDeleteRows = false;
        _lignes.MultiSelect = false;
        _lignes.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        _lignes.AutoGenerateColumns = false;
        _lignes.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;

        Colonne("Date et heure", "QuandLibelle", 30);
        Colonne("Valeur", "Valeur", 70);

        carte.Controls.Add(_lignes);
        corps.Controls.Add(carte);
        return corps;
    }

    private void Colonne(string entete, string propriete, int poids) => _lignes.Columns.Add(
        new DataGridViewTextBoxColumn
        {
            HeaderText = entete,
            DataPropertyName = propriete,
            FillWeight = poids,
            // Le tri est piloté par le gestionnaire de tri, pas par la grille elle-même.
            SortMode = DataGridViewColumnSortMode.Programmatic,
        });

    private Control ConstruireBarreOutils()
    {
        var barre = new Panel { Dock = DockStyle.Top, Height = 54, Padding = new Padding(10, 10, 10, 0) };

        // Seul le tri figure à gauche de la barre.
        var actions = new FlowLayoutPanel { Dock = DockStyle.Left, AutoSize = true, WrapContents = false };
        var tri = new BoutonMaterial { Text = "Tri", Variante = VarianteBouton.Contour };
        tri.Click += (_, _) => _tri.OuvrirPopup(this);
        tri.Margin = Padding.Empty;
        actions.Controls.Add(tri);
        BoutonsEcran.AjouterADroite(barre, this);

        barre.Controls.Add(actions);
        return barre;
    }

    private Control BarreEtat()
    {
        _resume.Dock = DockStyle.Bottom;
        _resume.Height = 30;
        _resume.AutoSize = false;
        _resume.Padding = new Padding(10, 5, 0, 0);
        return _resume;
    }

    private void Charger()
    {
        var lignes = _depot.Lister(_table, _colonneId, _valeurId, _colonne)
            .Select(ligne => new LigneHistoriqueAffichee(ligne, Afficher(ligne.Valeur)))
            .ToList();
        // The columns sort programmatically, so the rows are ordered here, before they are bound
        // to the grid.
        lignes = _tri.Appliquer(lignes);

        _lignes.DataSource = lignes;
        // The triangles are set again after binding, which also covers the first load.
        _tri.MettreAJourGlyphes();

        _resume.ForeColor = Theme.Couleurs.SurSurfaceAttenue;
        // An empty history shows a message rather than "0 changements".
        _resume.Text = lignes.Count switch
        {
            0 => "Aucun changement enregistré.",
            1 => "1 changement",
            _ => $"{lignes.Count} changements",
        };
    }

    // Les statuts sont stockés sous forme de code : l'historique les montre tels que
    // l'utilisateur les voit, en libellé.
    private string Afficher(string valeur)
    {
        // Only MISSION.STATUT values are turned into labels. A code with no label is shown as it
        // is stored.
        if (_table != "MISSION" || _colonne != "STATUT") return valeur;
        var libelle = MissionStatuts.Instance.Libelle(valeur);
        return libelle.Length > 0 ? libelle : valeur;
    }

    // Tri d'une <see cref="LigneHistoriqueAffichee"/> : la date effective pour rester
    // chronologique quelle que soit la direction choisie, et la valeur telle qu'affichée
    // (libellé pour les statuts, code stocké sinon).
    private sealed class LigneHistoriqueAffichee
    {
        public LigneHistoriqueAffichee(LigneHistorique ligne, string valeur)
        {
            IdHistorique = ligne.IdHistorique;
            Quand = ligne.Quand;
            // A fixed format and culture keep the display the same on every machine. The text puts
            // the day first, so it does not sort by time; sorting uses Quand instead.
            QuandLibelle = ligne.Quand.ToString("dd/MM/yyyy HH:mm", CultureInfo.GetCultureInfo("fr-FR"));
            Valeur = valeur;
        }

        public long IdHistorique { get; }
        public DateTime Quand { get; }
        public string QuandLibelle { get; }
        public string Valeur { get; }
    }
}

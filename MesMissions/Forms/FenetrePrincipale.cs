using MesMissions.Core;
using MesMissions.Ui;

namespace MesMissions.Forms;

/// <summary>
/// La fenêtre principale : le conteneur MDI des écrans, sa barre de menus et, en tête, le tableau
/// de bord. Chaque domaine branche ses menus, ses tuiles et ses minuteries dans sa partie
/// (<c>FenetrePrincipale.*.cs</c>).
/// </summary>
public sealed partial class FenetrePrincipale : Form
{
    private readonly MenuStrip _barre = new() { Renderer = new RenduMenu() };
    private readonly ToolStripMenuItem _menuMissions = new("Missions");
    private readonly ToolStripMenuItem _menuSuivi = new("Suivi");
    private readonly ToolStripMenuItem _menuContacts = new("Contacts");
    private readonly ToolStripMenuItem _menuDocuments = new("Documents");
    private readonly ToolStripMenuItem _menuParametrage = new("Paramétrage");
    private readonly ToolStripMenuItem _menuOutils = new("Outils");
    private readonly ToolStripMenuItem _menuFenetres = new("Fenêtres");

    /// <summary>Les écrans que <see cref="Configuration.PremiereFenetre"/> peut ouvrir au démarrage.</summary>
    private readonly Dictionary<string, Action> _premieresFenetres = new();

    public FenetrePrincipale()
    {
        Text = "Mes Missions";
        IsMdiContainer = true;
        // Sans gestionnaire de fenêtres (Xvfb), l'agrandissement est sans effet : l'écran entier d'abord.
        Bounds = Screen.PrimaryScreen.WorkingArea;
        WindowState = FormWindowState.Maximized;
        MinimumSize = new Size(1000, 700);
        _barre.Items.AddRange([_menuMissions, _menuSuivi, _menuContacts, _menuDocuments,
            _menuParametrage, _menuOutils, _menuFenetres]);
        // The Fenêtres menu is filled at run time with the open MDI screens.
        _barre.MdiWindowListItem = _menuFenetres;
        MainMenuStrip = _barre;
        Controls.Add(_barre);
        FenetresMdi.Enregistrer(this);

        // Each side panel added later takes the bar's index, so docking runs: bar, Notes panel, IA
        // panel, then the dashboard between them. Parametrage runs before IA and Notes, which add
        // their own Outils entries.
        BrancherAccueil();
        BrancherParametrage();
        BrancherMissions();
        BrancherSuivi();
        BrancherBusinessPlan();
        BrancherTodo();
        BrancherDocuments();
        BrancherIa();
        BrancherNotes();
        // This runs after every Brancher call, so each menu's entries are final. Empty menus are
        // hidden, except Fenêtres, whose list fills while the application runs.
        foreach (var menu in _barre.Items.OfType<ToolStripMenuItem>().Where(m => m != _menuFenetres).ToList())
            menu.Visible = menu.DropDownItems.Count > 0;

        Theme.Appliquer(this);
        Shown += (_, _) =>
        {
            CopiesFichiers.ProposerTout(this, auDemarrage: true);
            // An unknown PremiereFenetre key opens nothing.
            if (_premieresFenetres.TryGetValue(Configuration.PremiereFenetre, out var ouvrir)) ouvrir();
        };
        // The copies are offered on every closing attempt, including one cancelled later.
        FormClosing += (_, _) => CopiesFichiers.ProposerTout(this, auDemarrage: false);
    }

    partial void BrancherAccueil();
    partial void BrancherMissions();
    partial void BrancherSuivi();
    partial void BrancherBusinessPlan();
    partial void BrancherTodo();
    partial void BrancherDocuments();
    partial void BrancherIa();
    partial void BrancherNotes();
    partial void BrancherParametrage();

    /// <summary>Ajoute une entrée à un menu.</summary>
    private static ToolStripMenuItem Entree(ToolStripMenuItem menu, string texte, Action action)
    {
        var entree = new ToolStripMenuItem(texte);
        entree.Click += (_, _) => action();
        menu.DropDownItems.Add(entree);
        return entree;
    }

    /// <summary>Ouvre un écran dans le conteneur, ou l'active s'il y est déjà.</summary>
    private static T? Ouvrir<T>() where T : Form, new() =>
        FenetresMdi.OuvrirOuActiver(() => new T(), _ => true);
}

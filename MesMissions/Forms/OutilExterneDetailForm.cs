/*
 * Edits one external tool record (program or script path, arguments, working folder, active and
 * confirm flags) in a dialog and saves it through OutilExterneRepository. The constructor builds
 * three stacked cards and an action bar. On Load, ChargerOutil fills the fields from the
 * repository, or with new-tool defaults, and only then hooks change tracking, so
 * _modificationEnCours starts false. Every edit recomputes the launch preview from Saisie, which
 * snapshots the trimmed fields into an OutilExterne. Tester launches that snapshot without saving,
 * while Appliquer validates and saves it. FormClosing offers to save pending edits.
 */
using MesMissions.Core;
using MesMissions.Data;
using MesMissions.Models;
using MesMissions.Ui;
using MesMissions.Ui.Controls;

namespace MesMissions.Forms;

// Détail d'un outil externe : un programme ou un script, avec les arguments utilisés
// au lancement. Les jetons ne sont pas des libellés à compléter : ils se glissent au curseur
// dans le champ choisi, et prennent la valeur du jour du déclenchement.
public class OutilExterneDetailForm : Form
{
    /// <summary>
    /// Id returned by the repository on the last successful Appliquer; it stays 0 until then. The
    /// closing handler uses it to return OK to the caller when nothing is pending, even if the
    /// window is closed without Valider.
    /// </summary>
    public long IdOutilEnregistre { get; private set; }

    private readonly OutilExterneRepository _depot = new();
    private readonly ChampTexte _libelle = new ChampTexte { Libelle = "Libellé" };
    private readonly ChampTexte _chemin = new ChampTexte { Libelle = "Programme ou script" };
    private readonly ChampTexte _arguments = new ChampTexte { Libelle = "Arguments" };
    private readonly ChampTexte _dossier = new ChampTexte { Libelle = "Dossier de travail", Indication = "Celui du programme" };
    private readonly CheckBox _actif = new CheckBox { Text = "Actif", AutoSize = true, Checked = true };
    private readonly CheckBox _confirmer = new CheckBox { Text = "Demander confirmation avant de lancer", AutoSize = true };
    private readonly Label _apercu = new Label();
    private readonly ToolTip _bulleApercu = new ToolTip();

    // L'aperçu s'écrit sur trois lignes, pour un chemin et des arguments longs.
    private static readonly int HauteurApercu = 3 * Typographie.Libelle.Height + 4;

    // Le champ où entre le curseur : c'est là que les jetons se glissent.
    private ChampTexte _champJetons;
    /// <summary>
    /// 0 means a new tool. After a save it holds the id returned by the repository, and Saisie
    /// carries it, so later saves from the same window send that id instead of 0.
    /// </summary>
    private long _idOutil;
    /// <summary>
    /// Set by any text change, checkbox change or token insertion once loading is done; cleared on
    /// load and on each successful save. FormClosing relies on it to decide whether to ask about
    /// saving.
    /// </summary>
    private bool _modificationEnCours;

    private const int HauteurLigne = 60;
    private const int HauteurJetons = 122;
    private const int HauteurBarreActions = 54;

    public OutilExterneDetailForm(long idOutil = 0)
    {
        _idOutil = idOutil;
        // Until the user enters Chemin, Arguments or Dossier, token buttons insert into Arguments.
        _champJetons = _arguments;

        Text = idOutil > 0 ? "Détail d'un outil" : "Nouvel outil";
        Width = 920;
        // Les cartes font chacune leur hauteur ; la barre d'actions reste visible dès l'ouverture.
        ClientSize = new Size(ClientSize.Width, HauteurNecessaire());
        // The minimum height is the computed full height, so the window cannot be shrunk below the
        // point where the action bar is visible.
        MinimumSize = new Size(880, Height);
        StartPosition = FormStartPosition.CenterParent;

        Controls.Add(ConstruireCorps());
        Controls.Add(ConstruireBarreActions());
        Theme.Appliquer(this);

        Load += (_, _) => ChargerOutil();
        FormClosing += OutilExterneDetailForm_FormClosing;
    }

    // Les blocs, de haut en bas, avançant en Dock.Top les uns sous les autres.

    private Control ConstruireCorps() => new Panel
    {
        Dock = DockStyle.Fill,
        Padding = new Padding(10),
        Controls = { ConstruireJetons(), ConstruireOptions(), ConstruireCommande() }
    };

    private Control ConstruireCommande()
    {
        // 180 covers the three 60-pixel field rows; the preview row adds its own three-line height
        // plus 10 of spacing, matching ligneApercu. This total must match the first term of
        // HauteurNecessaire.
        Carte carte = NouvelleCarte("Commande", 180 + HauteurApercu + 10);

        Panel ligneLibelle = new Panel { Dock = DockStyle.Top, Height = HauteurLigne };
        _libelle.SetBounds(0, 0, 400, 50);
        ligneLibelle.Controls.Add(_libelle);

        Panel ligneChemin = new Panel { Dock = DockStyle.Top, Height = HauteurLigne };
        _chemin.SetBounds(0, 0, 660, 50);
        BoutonMaterial parcourir = new BoutonMaterial { Text = "Parcourir…", Variante = VarianteBouton.Contour, Location = new Point(676, 16) };
        parcourir.Click += (_, _) => ChoisirLeProgramme();
        ligneChemin.Controls.AddRange(new Control[] { _chemin, parcourir });

        Panel ligneArguments = new Panel { Dock = DockStyle.Top, Height = HauteurLigne };
        _arguments.SetBounds(0, 0, 810, 50);
        ligneArguments.Controls.Add(_arguments);

        Panel ligneApercu = new Panel { Dock = DockStyle.Top, Height = HauteurApercu + 10 };
        _apercu.SetBounds(0, 0, 810, HauteurApercu);
        _apercu.AutoSize = false;
        _apercu.TextAlign = ContentAlignment.TopLeft;
        _apercu.Font = Typographie.Libelle;
        _apercu.ForeColor = Theme.Couleurs.SurSurfaceAttenue;
        _apercu.UseMnemonic = false;
        _apercu.AutoEllipsis = true;
        ligneApercu.Controls.Add(_apercu);

        // La dernière déclarée de Dock.Top s'écrit en premier.
        carte.Controls.Add(ligneApercu);
        carte.Controls.Add(ligneArguments);
        carte.Controls.Add(ligneChemin);
        carte.Controls.Add(ligneLibelle);
        return carte;
    }

    private Control ConstruireOptions()
    {
        // 94 is the 60-pixel folder row plus the 34-pixel checkbox row; it is repeated in
        // HauteurNecessaire.
        Carte carte = NouvelleCarte("Options", 94);

        Panel ligneDossier = new Panel { Dock = DockStyle.Top, Height = HauteurLigne };
        _dossier.SetBounds(0, 0, 660, 50);
        BoutonMaterial parcourir = new BoutonMaterial { Text = "Parcourir…", Variante = VarianteBouton.Contour, Location = new Point(676, 16) };
        parcourir.Click += (_, _) => ChoisirLeDossier();
        ligneDossier.Controls.AddRange(new Control[] { _dossier, parcourir });

        Panel ligneCases = new Panel { Dock = DockStyle.Top, Height = 34 };
        _actif.Location = new Point(0, 6);
        _confirmer.Location = new Point(120, 6);
        ligneCases.Controls.AddRange(new Control[] { _actif, _confirmer });

        carte.Controls.Add(ligneCases);
        carte.Controls.Add(ligneDossier);
        return carte;
    }

    private Control ConstruireJetons()
    {
        // The rules label takes 68 pixels at the bottom; the token buttons share what remains and
        // scroll when they wrap past it.
        Carte carte = NouvelleCarte("Jetons disponibles", HauteurJetons);

        FlowLayoutPanel liste = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            AutoScroll = true,
            WrapContents = true,
            FlowDirection = FlowDirection.LeftToRight
        };
        foreach ((string jeton, string libelle) in LanceurOutil.Jetons)
        {
            BoutonMaterial bouton = new BoutonMaterial { Text = jeton, Variante = VarianteBouton.Teinte, Width = 190 };
            // The value is resolved once, when the form is built, so the tooltip shows what the
            // token gives at that moment. An empty resolution leaves only the description.
            string valeur = LanceurOutil.Resoudre(jeton);
            new ToolTip().SetToolTip(bouton, libelle + (valeur.Length > 0 ? Environment.NewLine + valeur : ""));
            // jeton is the loop variable, so each button's handler inserts its own token.
            bouton.Click += (_, _) => InsererLeJeton(jeton);
            liste.Controls.Add(bouton);
        }

        Label regles = new Label
        {
            Dock = DockStyle.Bottom,
            Height = 68,
            Padding = new Padding(0, 10, 0, 0),
            AutoSize = false,
            Text = "Un jeton est remplacé au lancement. Les arguments se séparent par des espaces ; "
                   + "ceux qui en contiennent se protègent par des guillemets. La ligne n'est pas "
                   + "passée à un interpréteur de commandes : pour un enchaînement ou une "
                   + "redirection, écrivez un script .bat."
        };

        // The Fill list is added before the Bottom label, so the label is docked first and the
        // list gets only the space left above it.
        carte.Controls.Add(liste);
        carte.Controls.Add(regles);
        return carte;
    }

    private static Carte NouvelleCarte(string titre, int hauteurContenu) => new Carte
    {
        Titre = titre,
        Dock = DockStyle.Top,
        Height = Carte.Hauteur(titre, hauteurContenu)
    };

    /// <summary>
    /// Must stay in step with the heights given to NouvelleCarte in the three builders. The 20 is
    /// the body panel's 10-pixel padding at the top and at the bottom.
    /// </summary>
    private static int HauteurNecessaire() =>
        Carte.Hauteur("Commande", 180 + HauteurApercu + 10)
        + Carte.Hauteur("Options", 94)
        + Carte.Hauteur("Jetons disponibles", HauteurJetons)
        + 20 + HauteurBarreActions;

    private Control ConstruireBarreActions()
    {
        BoutonMaterial valider = new BoutonMaterial { Text = "Valider", Variante = VarianteBouton.Rempli };
        BoutonMaterial appliquer = new BoutonMaterial { Text = "Appliquer", Variante = VarianteBouton.Teinte };
        BoutonMaterial tester = new BoutonMaterial { Text = "Tester", Variante = VarianteBouton.Contour };
        valider.Click += (_, _) => ValiderEtFermer();
        // Appliquer's success flag goes to the toast, and the window stays open either way.
        appliquer.Click += (_, _) => Toast.Enregistrement(this, Appliquer());
        tester.Click += (_, _) => Tester();

        return BoutonsEcran.BarreFiche(this, valider, appliquer, null, tester);
    }

    // Données

    private void ChargerOutil()
    {
        // An id of 0, or an id the repository does not return, leaves every field at its new-tool
        // default: empty texts, active, no confirmation.
        OutilExterne? outil = _idOutil > 0 ? _depot.TrouveParId(_idOutil) : null;
        _libelle.Texte = outil?.Libelle ?? "";
        _chemin.Texte = outil?.Chemin ?? "";
        _arguments.Texte = outil?.Arguments ?? "";
        _dossier.Texte = outil?.DossierTravail ?? "";
        _actif.Checked = outil?.Actif ?? true;
        _confirmer.Checked = outil?.Confirmer ?? false;
        AfficherLApercu();

        // L'abonnement se pose après le remplissage, pour ne pas marquer l'enregistrement
        // modifié par sa propre recopie.
        SuivreLesModifications();
        _modificationEnCours = false;
    }

    private void SuivreLesModifications()
    {
        // Called once per load. Calling it again would attach every handler a second time.
        foreach (ChampTexte champ in new[] { _libelle, _chemin, _arguments, _dossier })
            champ.TexteModifie += (_, _) => { AfficherLApercu(); _modificationEnCours = true; };

        // Le jeton se glisse dans le champ où l'on vient d'entrer : celui où le curseur est.
        foreach (ChampTexte champ in new[] { _chemin, _arguments, _dossier })
        { ChampTexte vise = champ; vise.Enter += (_, _) => _champJetons = vise; }

        _actif.CheckedChanged += (_, _) => _modificationEnCours = true;
        _confirmer.CheckedChanged += (_, _) => _modificationEnCours = true;
    }

    // La ligne exacte, guillemets compris : c'est ce qui se lance.
    private void AfficherLApercu()
    {
        // The preview is built from the same trimmed snapshot that Tester launches. A blank result
        // clears the label instead of showing the prefix alone.
        string apercu = LanceurOutil.Apercu(Saisie());
        _apercu.Text = apercu.Trim().Length > 0 ? "Lancera : " + apercu : "";
        // The tooltip repeats the full text, which AutoEllipsis may cut after three lines.
        _bulleApercu.SetToolTip(_apercu, _apercu.Text);
    }

    // Le jeton se glisse au curseur du champ choisi.
    private void InsererLeJeton(string jeton)
    {
        _champJetons.InsererAuCurseur(jeton);
        AfficherLApercu();
        _modificationEnCours = true;
    }

    // Choix du programme ou du script : un .bat, un .cmd comme un .exe. Le Libellé se propose
    // du nom du fichier, tant qu'il n'est pas rempli.
    private void ChoisirLeProgramme()
    {
        using OpenFileDialog dialogue = new OpenFileDialog();
        dialogue.RestoreDirectory = true;
        dialogue.Title = "Programme à lancer";
        dialogue.Filter = "Programmes et scripts (*.exe;*.bat;*.cmd)|*.exe;*.bat;*.cmd|Tous les fichiers (*.*)|*.*";
        dialogue.CheckFileExists = true;
        if (dialogue.ShowDialog(this) != DialogResult.OK)
            return;

        _chemin.Texte = dialogue.FileName;
        if (_libelle.Texte.Trim().Length == 0)
            _libelle.Texte = System.IO.Path.GetFileNameWithoutExtension(dialogue.FileName);
    }

    private void ChoisirLeDossier()
    {
        using FolderBrowserDialog dialogue = new FolderBrowserDialog { Description = "Dossier de travail" };
        if (dialogue.ShowDialog(this) == DialogResult.OK)
            _dossier.Texte = dialogue.SelectedPath;
    }

    private void Tester()
    {
        // Runs the current, unsaved and unvalidated field values. Lancer returns an empty string
        // on success; any other string is the message shown.
        OutilExterne outil = Saisie();
        string erreur = LanceurOutil.Lancer(outil);
        if (erreur.Length > 0)
            MessageBox.Show(erreur, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        else
            Toast.Afficher(this, "« " + outil.Libelle + " » lancé");
    }

    private OutilExterne Saisie() => new OutilExterne
    {
        IdOutilExterne = _idOutil,
        Libelle = _libelle.Texte.Trim(),
        Chemin = _chemin.Texte.Trim(),
        Arguments = _arguments.Texte.Trim(),
        DossierTravail = _dossier.Texte.Trim(),
        Actif = _actif.Checked,
        Confirmer = _confirmer.Checked
    };

    private bool Appliquer()
    {
        OutilExterne outil = Saisie();
        // An empty string means the tool is acceptable; otherwise it is the message shown, and
        // nothing is saved.
        string erreur = outil.Valider();
        if (erreur.Length > 0)
        {
            MessageBox.Show(erreur, "Erreur de saisie", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
        // After a save the id is kept for later saves, the record counts as unmodified, and the
        // title switches to the existing-tool one.
        _idOutil = _depot.Enregistrer(outil);
        IdOutilEnregistre = _idOutil;
        _modificationEnCours = false;
        Text = "Détail d'un outil";
        return true;
    }

    private void ValiderEtFermer()
    {
        if (!Appliquer()) return;
        // Setting OK before Close makes FormClosing skip the save prompt.
        DialogResult = DialogResult.OK;
        Close();
    }

    private void OutilExterneDetailForm_FormClosing(object? sender, FormClosingEventArgs e)
    {
        // No pending change, or closing through Valider: no prompt is shown. A window saved with
        // Appliquer and then closed unchanged still reports OK.
        if (!_modificationEnCours || DialogResult == DialogResult.OK)
        {
            if (IdOutilEnregistre > 0) DialogResult = DialogResult.OK;
            return;
        }
        DialogResult confirmation = MessageBox.Show(
            "Voulez-vous enregistrer les modifications effectuées ?",
            Text,
            MessageBoxButtons.YesNoCancel,
            MessageBoxIcon.Question);

        // Cancel keeps the window open; No closes it without saving.
        if (confirmation == DialogResult.Cancel) { e.Cancel = true; return; }
        // Si l'enregistrement échoue, la fenêtre reste ouverte.
        if (confirmation == DialogResult.Yes && !Appliquer()) e.Cancel = true;
    }
}

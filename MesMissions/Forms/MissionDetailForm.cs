/*
 * Edits one mission in a window of tabs: description fields, a rich-text detail, events,
 * forecasts, monthly recaps with pointages, and files. The constructor builds every tab and the
 * header, then the Load handler fills the dropdown lists and reads the mission, or sets defaults
 * for a new one. Field handlers all go through MarquerModifie, which raises the unsaved flag only
 * outside loading, and FormClosing offers to save while that flag is set. Appliquer gathers the
 * fields into a Mission, validates it and saves it, keeping the returned id so later saves update
 * the same row. Events and forecasts can only be added once that id exists.
 */
using MesMissions.Controls;
using MesMissions.Core;
using MesMissions.Core.Ia;
using MesMissions.Data;
using MesMissions.Models;
using MesMissions.Ui;
using MesMissions.Ui.Controls;

namespace MesMissions.Forms;

public class MissionDetailForm : Form
{
    /// <summary>
    /// Each repository is created with the form and reused for all its reads and writes. _depot
    /// loads the mission on opening, re-reads it for the title and saves it. The others serve the
    /// events tab, the forecasts tab, the third-party list with its delays, and the contact list.
    /// </summary>
    private readonly MissionRepository _depot = new();
    private readonly EvenementRepository _depotEvenements = new();
    private readonly PrevisionRepository _depotPrevisions = new();
    private readonly TiersRepository _depotTiers = new();
    private readonly ContactRepository _depotContacts = new();
    /// <summary>
    /// Read for the starting comment of a new mission (CONFIG / MISSION_CMT) and for the
    /// code-to-label maps of forecast types and statuses.
    /// </summary>
    private readonly ParametreRepository _parametres = new();

    // Hauteur d'une rangée de champs.
    private const int HauteurLigne = 60;

    // ----- en-tête : saisie de base de la mission -----
    private readonly ChampTexte _libelle = new() { Libelle = "Libellé du poste" };
    /// <summary>
    /// Status codes come from MissionStatuts. The selected code also gates the recaps tab, which
    /// opens only for S_Démarré and S_Terminé, read live from this list rather than from the saved
    /// mission.
    /// </summary>
    private readonly ChampListe _statut = new() { Libelle = "Statut" };
    private readonly ChampTexte _reference = new() { Libelle = "Référence" };
    private readonly NoteEtoiles _interet = new();
    private readonly ChampDate _dateSaisie = new() { Libelle = "Date de saisie" };

    // Démarrage
    private readonly ChampDate _dateDemarrage = new() { Libelle = "Démarrage prévu" };
    /// <summary>
    /// When checked, the start date field is disabled and Appliquer saves a null start date,
    /// whatever the date field still shows.
    /// </summary>
    private readonly CheckBox _demarrageAsap = new() { Text = "Démarrage ASAP", AutoSize = true };

    // Durée
    private readonly ChampTexte _dureeNombre = new() { Libelle = "Durée initiale", AligneADroite = true };
    /// <summary>
    /// Filled in ChargerListes with the three fixed codes JOUR, MOIS and ANNEE; Appliquer stores
    /// MOIS when no code is selected.
    /// </summary>
    private readonly ChampListe _dureePeriode = new() { Libelle = "Période" };

    // Télétravail
    private readonly ChampTexte _lieu = new() { Libelle = "Lieu principal" };
    private readonly ChampTexte _remoteTaux = new() { Libelle = "% Télétravail", AligneADroite = true };
    /// <summary>
    /// Checking it disables the rate field, yet Appliquer still saves the rate text alongside this
    /// flag.
    /// </summary>
    private readonly CheckBox _remoteNonDefini = new() { Text = "Inconnu", AutoSize = true };

    // ----- rattachement -----
    private readonly ChampListe _origine = new() { Libelle = "Origine" };
    /// <summary>
    /// Item codes are third-party ids written in invariant culture, with "0" for none. A user
    /// change reloads the contacts and may take over the payment delay of the new third party.
    /// </summary>
    private readonly ChampListe _tiers = new() { Libelle = "Client / ESN" };
    /// <summary>
    /// Lists only the contacts of the selected third party, plus "0" for none. Opening it is
    /// replaced by the directory picker set up in ChargerListes.
    /// </summary>
    private readonly ChampListe _contact = new() { Libelle = "Contact" };
    private readonly ChampListe _activite = new() { Libelle = "Domaine d'activité" };
    private readonly ChampListe _typeContrat = new() { Libelle = "Type de contrat" };
    private readonly ChampDelaiReglement _delaiReglement = new();
    /// <summary>
    /// Its own Valider runs before the mission's in Appliquer, and a non-empty error stops the
    /// save.
    /// </summary>
    private readonly BlocPointage _pointage = new() { AvecSpecifique = true };

    /// <summary>
    /// Délai du tiers rattaché, sous sa forme composée.
    ///
    /// Il sert à deux choses. À remplir le délai quand la mission n'en a pas encore.
    /// Et à détecter qu'on a changé de client, pour ne pas laisser l'ancien délai sur
    /// la mission.
    /// </summary>
    private string _delaiDuTiers = "";

    // ----- rémunération -----
    private readonly ChampTexte _tjmDonne = new() { Libelle = "TJM proposé", AligneADroite = true };
    private readonly ChampTexte _tjmValide = new() { Libelle = "TJM validé", AligneADroite = true };
    private readonly ChampTexte _nbJours = new() { Libelle = "Jours travaillés / mois", AligneADroite = true };
    /// <summary>
    /// Text rebuilt by RecalculerSimulation each time one of the three pay fields changes, and once
    /// at loading.
    /// </summary>
    private readonly Label _simulation = new();

    // ----- commentaires -----
    private readonly HtmlEditor _commentaires = new();
    /// <summary>
    /// Holds the free mission text that the AI analysis reads as plain text; its content is saved
    /// as HTML in DetailMission.
    /// </summary>
    private readonly HtmlEditor _detailMission = new();

    // onglet Évènements
    private readonly MesMissions.Ui.Controls.ListeCartes<Evenement> _listeEvenements;
    private readonly Label _resumeEvenements = new();

    // onglet Prévision
    private readonly DataGridView _grillePrevisions = new();
    private readonly Label _resumePrevisions = new();
    private readonly ChampDate _prevDebut = new() { Libelle = "Date de début" };
    private readonly ChampDate _prevFin = new() { Libelle = "Date de fin" };
    private readonly ChampListe _prevType = new() { Libelle = "Type" };
    private readonly ChampListe _prevStatut = new() { Libelle = "Statut" };
    private readonly ChampTexte _prevCommentaire = new() { Libelle = "Commentaire", MultiLignes = true };
    /// <summary>
    /// Id of the forecast shown in the entry fields. 0 means the next Enregistrer creates a new
    /// forecast; otherwise that forecast is updated.
    /// </summary>
    private long _idPrevisionEnCours;
    /// <summary>
    /// Code-to-label maps for forecast types and statuses, rebuilt in ChargerListes and whenever
    /// those lists are edited through their parametrage. RechargerPrevisions uses them to turn
    /// stored codes into grid labels.
    /// </summary>
    private Dictionary<string, string> _prevTypes = new();
    private Dictionary<string, string> _prevStatuts = new();
    /// <summary>
    /// Set on the first ChargerListes call so each list's parametrage callback is attached only
    /// once, even if the lists are loaded again.
    /// </summary>
    private bool _parametragesBranches;

    // ----- onglets -----
    private readonly TabControl _onglets = new();

    // ----- corps défilant de la description -----
    private readonly Panel _corpsDescription = new();

    // ----- fichiers -----
    private readonly PanneauFichiers _fichiers = new() { Dock = DockStyle.Fill };

    // ----- description : champs à gauche, commentaires à droite -----
    private readonly SeparateurMaterial _separateur = new();

    // ----- récapitulatifs et temps passé -----
    private readonly ListeRecaps _recapsMission = new();
    private readonly ListePointages _pointagesMission = new();
    private readonly Label _resumeRecaps = new();
    private readonly Label _resumePointages = new();

    // ----- analyse par IA -----
    private readonly BoutonMaterial _analyserIa = new() { Text = "Analyser via l'IA", Variante = VarianteBouton.Teinte };
    /// <summary>
    /// Lookup maps refreshed on every RechargerEvenements and read by the card factory. An event
    /// with no entry in the file counts gets 0 through GetValueOrDefault.
    /// </summary>
    private Dictionary<long, Contact> _contactsDesEvenements = new();
    private Dictionary<long, int> _fichiersDesEvenements = new();

    /// <summary>
    /// Set only after a successful save, to the id the repository returned; stays 0 if nothing was
    /// saved in this window.
    /// </summary>
    public long IdMissionEnregistree { get; private set; }

    /// <summary>Identifiant de la mission ouverte, enregistrée ou non : 0 quand c'est
    /// une mission en création qu'on n'a pas encore validée.</summary>
    public long IdMissionOuverte => _idMission;
    // Quand l'utilisateur valide, l'identifiant reçu sert pour modifier la mission
    // existante au lieu d'en créer une nouvelle chaque fois qu'on rappuie sur « Valider ».
    private long _idMission;
    /// <summary>
    /// Unsaved-change flag. It is raised through MarquerModifie and cleared at the end of
    /// ChargerMission and after each successful save. FormClosing prompts only while it is set.
    /// </summary>
    private bool _modificationEnCours;
    /// <summary>
    /// True only while ChargerMission runs, so field handlers firing as the saved values are filled
    /// in do not raise the unsaved-change flag.
    /// </summary>
    private bool _chargementEnCours;
    /// <summary>
    /// Lets FormClosing close without the save prompt. It is set after a validated save, after a
    /// Yes answer that saved, and when the mission to open does not exist.
    /// </summary>
    private bool _fermetureApresValidation;

    /// <summary>
    /// Raised after every successful save, whether from Valider, Appliquer or the closing prompt,
    /// once the id, title and tabs are up to date.
    /// </summary>
    public event EventHandler? Enregistree;

    // On peut ouvrir la fiche directement sur un onglet, ou y déposer directement
    // un évènement.
    public void AfficherOnglet(OngletMission onglet) => _onglets.SelectedIndex = (int)onglet;

    public void AjouterUnEvenement()
    {
        // Control.BeginInvoke needs a window handle, so before the form is shown the call waits
        // for Shown. In both cases the event editor opens from the message queue, after the tab
        // switch and the current handler have finished.
        AfficherOnglet(OngletMission.Evenements);
        if (IsHandleCreated)
            BeginInvoke((Action)(() => OuvrirEvenement(null)));
        else
            Shown += (_, _) => BeginInvoke((Action)(() => OuvrirEvenement(null)));
    }

    /// <summary>
    /// An id of 0 opens an empty mission for creation. A positive id is loaded in the Load handler,
    /// not here, so every control exists before being filled.
    /// </summary>
    public MissionDetailForm(long idMission = 0)
    {
        _idMission = idMission;
        _listeEvenements = new MesMissions.Ui.Controls.ListeCartes<Evenement>(evenement =>
            new CarteEvenement(evenement, ContactsDeLEvenement(evenement),
                _fichiersDesEvenements.GetValueOrDefault(evenement.IdEventx)));

        Text = idMission > 0 ? "Détail mission" : "Nouvelle mission";
        Width = 1180;
        Height = 900;
        MinimumSize = new Size(960, 700);
        // Onglets puis en-tête : le bas d'abord, pour que l'en-tête s'ancre au sommet.
        Controls.Add(ConstruireOnglets());
        Controls.Add(ConstruireEntete());

        // Le partage champs | commentaires est mémorisé.
        MesMissions.Ui.MemoireSeparateur.Suivre(_separateur, "MissionDetail.Description", 440);

        Theme.Appliquer(this);
        MenuIa.Poser(_detailMission, this);
        MenuIa.Poser(_commentaires, this);

        Load += (_, _) =>
        {
            // The lists are filled first because ChargerMission selects codes inside them. The
            // files are bound last, to the id in force after loading; for a new mission that is 0
            // until Appliquer binds them again.
            ChargerListes();
            ChargerMission();
            _recapsMission.ChargerTri();
            ChargerRecapitulatifs();
            _fichiers.Definir("MISSION", _idMission);
        };
        // Description affichée depuis le haut, une fois la fenêtre visible.
        Shown += (_, _) => _corpsDescription.AutoScrollPosition = Point.Empty;
        FormClosing += MissionDetailForm_FormClosing;
    }

    // ---------- en-tête : intérêt et validation ----------

    /// <summary>
    /// En-tête : boutons de validation à gauche, intérêt de la mission centré,
    /// bouton de fermeture à droite.
    /// </summary>
    private Control ConstruireEntete()
    {
        // Header layout: Valider and Appliquer on the left, the interest stars centred, and the
        // closing button added on the right by BoutonsEcran.
        Panel entete = new()
        {
            Dock = DockStyle.Top,
            Height = 56,
            Padding = new Padding(10, 10, 10, 0)
        };

        FlowLayoutPanel colonneGauche = new()
        {
            Dock = DockStyle.Left,
            AutoSize = true,
            WrapContents = false
        };
        BoutonMaterial valider = new() { Text = "Valider", Variante = VarianteBouton.Rempli };
        BoutonMaterial appliquer = new() { Text = "Appliquer", Variante = VarianteBouton.Teinte };
        valider.Click += (_, _) => ValiderEtFermer();
        // Saves without closing; the true or false result of Appliquer is passed to
        // Toast.Enregistrement.
        appliquer.Click += (_, _) => Toast.Enregistrement(this, Appliquer());
        colonneGauche.Controls.AddRange(new Control[] { valider, appliquer });

        Label etiquetteInteret = new()
        {
            Text = "Intérêt de la mission",
            AutoSize = false,
            TextAlign = ContentAlignment.MiddleRight,
            Bounds = new Rectangle(0, 2, 150, 28)
        };
        _interet.Location = new Point(158, 2);
        // A change of the stars counts as an edit, like any other field.
        _interet.NoteModifiee += (_, _) => MarquerModifie();
        // The label spans 0 to 150 and the stars start at 158, so 158 plus the star width is the
        // block's full width, which the centring below needs.
        Panel blocInteret = new()
        {
            // Largeur fixe, d'après la taille des étoiles, pour pouvoir centrer le bloc.
            Height = 32,
            Width = 158 + _interet.Width,
            Top = 5
        };
        blocInteret.Controls.AddRange(new Control[] { etiquetteInteret, _interet });
        entete.Controls.Add(blocInteret);
        // Recentred on each resize. With a header 1160 px wide and a block 258 px wide, Left is
        // (1160 - 258) / 2 = 451. A header narrower than the block would give a negative value,
        // which is clamped to 0.
        entete.Resize += (_, _) => blocInteret.Left =
            Math.Max(0, (entete.ClientSize.Width - blocInteret.Width) / 2);

        // Added after the centred block so the left column docks against the left edge; the block
        // itself is not docked and keeps its computed Left.
        entete.Controls.Add(colonneGauche);
        // The button returned by BoutonsEcran becomes the CancelButton below, so Escape triggers
        // it, while Enter runs the Valider button.
        var non = BoutonsEcran.AjouterADroite(entete, this);

        AcceptButton = valider;
        CancelButton = non;
        return entete;
    }

    // ---------- onglets ----------

    private Control ConstruireOnglets()
    {
        _onglets.Dock = DockStyle.Fill;
        // TabControl.Padding is a Point: 16 px of horizontal and 6 px of vertical padding around
        // each tab title.
        _onglets.Padding = new Point(16, 6);

        var onglet = new TabPage("Description");
        onglet.Controls.Add(ConstruireDescription());

        var ongletDetail = new TabPage("Détail de la mission");
        ongletDetail.Controls.Add(ConstruireDetail());

        var ongletEvenements = new TabPage("Évènements");
        ongletEvenements.Controls.Add(ConstruireEvenements());

        var ongletPrevision = new TabPage("Prévision");
        ongletPrevision.Controls.Add(ConstruirePrevisions());

        var ongletRecaps = new TabPage("Récap. mensuels");
        ongletRecaps.Controls.Add(ConstruireRecapitulatifs());

        var ongletFichiers = new TabPage("Fichiers");
        var panneauFichiers = new Panel { Dock = DockStyle.Fill, Padding = new Padding(10) };
        var carteFichiers = new Carte { Titre = "Fichiers de la mission", Dock = DockStyle.Fill };
        carteFichiers.Controls.Add(_fichiers);
        panneauFichiers.Controls.Add(carteFichiers);
        ongletFichiers.Controls.Add(panneauFichiers);
        // The Fichiers tab title shows the count, for example "Fichiers (3)", and drops back to
        // the bare title at 0.
        _fichiers.NombreModifie += (_, _) => ongletFichiers.Text = _fichiers.Nombre > 0
            ? $"Fichiers ({_fichiers.Nombre})"
            : "Fichiers";

        // The page order must match the OngletMission values, since AfficherOnglet casts the enum
        // straight to SelectedIndex.
        _onglets.TabPages.AddRange(new[] { onglet, ongletDetail, ongletEvenements, ongletPrevision, ongletRecaps, ongletFichiers });

        // Les récapitulatifs ne valent que pour une mission déjà démarrée ou terminée.
        _onglets.Selecting += (_, e) =>
        {
            // Cancelling Selecting keeps the current tab. The test runs on each attempt, so for a
            // saved mission, choosing a started or finished status in the list opens the tab at
            // once, before any save.
            if (e.TabPage == ongletRecaps && !RecapitulatifsPossibles())
                e.Cancel = true;
        };

        return _onglets;
    }

    /// <summary>
    /// Onglet des récapitulatifs mensuels et des pointages de la mission.
    /// </summary>
    private Control ConstruireRecapitulatifs()
    {
        Panel onglet = new() { Dock = DockStyle.Fill, Padding = new Padding(10) };
        // Deux panneaux à hauteur réglable : les récaps mensuels en haut,
        // les pointages en bas.
        SplitContainer sr = new()
        {
            Dock = DockStyle.Fill,
            Orientation = Orientation.Horizontal,
            SplitterWidth = 6,
            FixedPanel = FixedPanel.Panel1
        };
        // FixedPanel.Panel1 keeps the top panel at its height when the window is resized, so only
        // the pointages panel grows or shrinks.
        Separateurs.DefinirMinimums(sr, 120, 120);

        _recapsMission.Preparer(false);
        // Opening a recap row or a pointage row opens its editor as a dialog. Both reload the two
        // lists only when the dialog returns OK.
        _recapsMission.Ouvrir += (_, ligne) => OuvrirRecap(ligne.IdRecap);
        // A new sort order triggers a full reload of both lists.
        _recapsMission.TriModifie += (_, _) => ChargerRecapitulatifs();

        _pointagesMission.Preparer(false, false);
        _pointagesMission.Ouvrir += (_, ligne) => OuvrirPointage(ligne.IdPointage);

        sr.Panel1.Controls.Add(Bloc("Récapitulatifs mensuels", _recapsMission, _resumeRecaps));
        sr.Panel2.Controls.Add(Bloc("Pointages", _pointagesMission, _resumePointages));
        MesMissions.Ui.MemoireSeparateur.Suivre(sr, "MissionDetail.Recaps", 240);

        onglet.Controls.Add(sr);
        return onglet;
    }

    /// <summary>Carte avec liste pleine hauteur et résumé en pied, comme les évènements.</summary>
    private static Control Bloc(string titre, Control liste, Label resume)
    {
        // The list (Fill) is added before the summary (Bottom). WinForms docks the last added
        // control first, so the summary takes the bottom 26 px and the list fills what remains.
        Carte carte = new() { Titre = titre, Dock = DockStyle.Fill, EcartBas = 0 };
        liste.Dock = DockStyle.Fill;
        resume.Dock = DockStyle.Bottom;
        resume.Height = 26;
        resume.AutoSize = false;
        resume.TextAlign = ContentAlignment.MiddleLeft;
        carte.Controls.Add(liste);
        carte.Controls.Add(resume);
        return carte;
    }

    private bool RecapitulatifsPossibles()
    {
        // Requires both a saved mission and a selected status code of S_Démarré or S_Terminé. The
        // status is read from the list, so an unsaved status change already counts.
        return _idMission > 0 && Combos.CodeSelectionne(_statut) is "S_Démarré" or "S_Terminé";
    }

    private void ChargerRecapitulatifs()
    {
        // An unsaved mission has no recaps or pointages, so nothing is loaded. Called at load,
        // after an OK in either editor, and when the recap sort changes.
        if (_idMission <= 0) return;

        _recapsMission.Charger(0, _idMission, FiltreValidation.Tous);
        _pointagesMission.Charger(_idMission, FiltreValidation.Tous);

        _resumeRecaps.ForeColor = Theme.Couleurs.SurSurfaceAttenue;
        // Both summaries are read from the lists after their Charger calls, so they describe the
        // rows just loaded.
        _resumeRecaps.Text = _recapsMission.Resume;
        _resumePointages.ForeColor = Theme.Couleurs.SurSurfaceAttenue;
        _resumePointages.Text = _pointagesMission.Resume;
    }

    private void OuvrirRecap(long idRecap)
    {
        // A row without a positive id opens nothing.
        if (idRecap <= 0) return;

        using RecapDetailForm form = new(idRecap);
        if (form.ShowDialog(this) == DialogResult.OK)
            ChargerRecapitulatifs();
    }

    private void OuvrirPointage(long idPointage)
    {
        if (idPointage <= 0) return;

        using PointageDetailForm form = new(idPointage);
        if (form.ShowDialog(this) == DialogResult.OK)
            ChargerRecapitulatifs();
    }

    // ---------- mise en page ----------

    /// <summary>
    /// Carte ancrée en haut, à la hauteur de son contenu.
    /// </summary>
    private static Carte NouvelleCarte(string titre, int hauteurContenu)
        => new() { Titre = titre, Dock = DockStyle.Top, Height = Carte.Hauteur(titre, hauteurContenu) };

    /// <summary>
    /// Une rangée de champs posés côte à côte, chacun à sa largeur, séparés de 10 px.
    /// </summary>
    private static Control Ligne(int hauteur, params (Control champ, int largeur)[] champs)
    {
        // Fields are laid left to right, each at its width with a 10 px gap, and 10 px shorter
        // than the row. With height 60, (_reference, 260) and (_dateSaisie, 180) get bounds (0, 0,
        // 260, 50) and (270, 0, 180, 50).
        Panel ligne = new() { Dock = DockStyle.Top, Height = hauteur };
        int x = 0;
        foreach (var (champ, largeur) in champs)
        {
            champ.SetBounds(x, 0, largeur, hauteur - 10);
            ligne.Controls.Add(champ);
            x += largeur + 10;
        }
        return ligne;
    }

    private static Control Etiquette(string libelle, Control controle, int largeur)
    {
        Panel bloc = new() { Width = largeur, Height = 50 };
        controle.Dock = DockStyle.Top;
        controle.Height = 34;
        bloc.Controls.Add(controle);
        bloc.Controls.Add(new Label
        {
            Text = libelle,
            Dock = DockStyle.Top,
            Height = 16,
            AutoSize = false,
            Font = Typographie.CorpsPetit
        });
        return bloc;
    }

    // ---------- Description : champs à gauche, commentaires à droite ----------

    private Control ConstruireDescription()
    {
        Panel onglet = new() { Dock = DockStyle.Fill, Padding = new Padding(10) };

        _separateur.Dock = DockStyle.Fill;
        // Minimum widths of the two sides: 360 px for the fields and 260 px for the comments.
        _separateur.Panel1MinSize = 360;
        _separateur.Panel2MinSize = 260;

        // Panneau défilant : la barre n'apparaît que lorsque la fenêtre est trop
        // petite pour contenir toute la description.
        Panel corps = _corpsDescription;
        corps.Dock = DockStyle.Fill;
        corps.AutoScroll = true;
        // Largeur minimale sous laquelle le défilement horizontal apparaît.
        corps.AutoScrollMinSize = new Size(840, 0);

        // Every card docks at the top and the last one added docks first. The cards therefore
        // read, top to bottom, Poste, Conditions, Rattachement, Rémunération, Pointage: the
        // reverse of these calls.
        corps.Controls.Add(ConstruirePointage());
        corps.Controls.Add(ConstruireSimulation());
        corps.Controls.Add(ConstruireRattachement());
        corps.Controls.Add(ConstruireConditions());
        corps.Controls.Add(ConstruirePoste());
        _separateur.Panel1.Controls.Add(corps);

        Carte cmt = ConstruireCommentaires();
        // The comments card fills the whole right side, unlike the fixed-height cards on the left.
        cmt.Dock = DockStyle.Fill;
        _separateur.Panel2.Controls.Add(cmt);

        onglet.Controls.Add(_separateur);
        return onglet;
    }

    private Control ConstruirePoste()
    {
        Carte carte = NouvelleCarte("Poste", 120);

        // This row is added first, so it ends up lowest in the card; the title and status row
        // added next docks above it.
        carte.Controls.Add(Ligne(HauteurLigne, (_reference, 260), (_dateSaisie, 180)));

        Panel statut = new() { Dock = DockStyle.Top, Height = HauteurLigne };
        // Title field from 0 to 460, status from 476 to 756, and the history button at 768, which
        // is 476 + 280 + 12.
        _libelle.SetBounds(0, 0, 460, 50);
        _statut.SetBounds(476, 0, 280, 50);
        // L'historique des changements de statut de la mission.
        BoutonMaterial btnHistorique = new() { Variante = VarianteBouton.Contour, Icone = MesMissions.Ui.Icone.Historique, Location = new Point(768, 16) };
        btnHistorique.Click += (_, _) => AfficherHistoriqueStatut();
        new ToolTip().SetToolTip(btnHistorique, "Historique du statut");
        statut.Controls.AddRange(new Control[] { _libelle, _statut, btnHistorique });

        carte.Controls.Add(statut);
        return carte;
    }

    private Control ConstruireConditions()
    {
        Carte carte = NouvelleCarte("Conditions", 180);

        // Place row coordinates: place 0 to 300, map button at 316, route button at 420, remote
        // rate from 540 to 690, and the unknown box at 706.
        Panel lieu = new() { Dock = DockStyle.Top, Height = HauteurLigne };
        _lieu.SetBounds(0, 0, 300, 50);
        BoutonMaterial carte2 = new() { Text = "Carte", Variante = VarianteBouton.Contour, Location = new Point(316, 16) };
        carte2.Click += (_, _) => OuvrirCarte();
        // Trajet à partir de l'adresse de la configuration générale (section Cartographie),
        // et non d'une saisie ad hoc : le point de départ ne varie pas d'une mission à l'autre.
        BoutonMaterial trajet = new() { Text = "Trajet", Variante = VarianteBouton.Contour, Location = new Point(420, 16) };
        trajet.Click += (_, _) => OuvrirTrajet();
        _remoteTaux.SetBounds(540, 0, 150, 50);
        // Taux inconnu : le champ du taux est désactivé.
        _remoteNonDefini.Location = new Point(706, 24);
        // The handler also runs when ChargerMission sets Checked to a new value; MarquerModifie
        // ignores it then because the loading flag is up.
        _remoteNonDefini.CheckedChanged += (_, _) =>
        {
            _remoteTaux.Enabled = !_remoteNonDefini.Checked;
            MarquerModifie();
        };
        lieu.Controls.AddRange(new Control[] { _lieu, carte2, trajet, _remoteTaux, _remoteNonDefini });

        Panel demarrage = new() { Dock = DockStyle.Top, Height = HauteurLigne };
        _dateDemarrage.SetBounds(0, 0, 180, 50);
        _demarrageAsap.Location = new Point(200, 24);
        _demarrageAsap.CheckedChanged += (_, _) =>
        {
            _dateDemarrage.Enabled = !_demarrageAsap.Checked;
            MarquerModifie();
        };
        demarrage.Controls.AddRange(new Control[] { _dateDemarrage, _demarrageAsap });

        // Added top-docked in this order, the rows read, top to bottom, duration row, start row,
        // place row.
        carte.Controls.Add(lieu);
        carte.Controls.Add(demarrage);
        carte.Controls.Add(Ligne(HauteurLigne, (_dureeNombre, 160), (_dureePeriode, 180), (_typeContrat, 240)));
        return carte;
    }

    private Control ConstruireRattachement()
    {
        Carte carte = NouvelleCarte("Rattachement", 120);
        carte.Controls.Add(Ligne(HauteurLigne, (_origine, 260), (_activite, 280)));
        carte.Controls.Add(Ligne(HauteurLigne, (_tiers, 340), (_contact, 300)));
        return carte;
    }

    private Control ConstruireSimulation()
    {
        Carte carte = NouvelleCarte("Rémunération", 150);

        _simulation.Dock = DockStyle.Bottom;
        _simulation.Height = 26;
        _simulation.AutoSize = false;

        // Each pay field recalculates the simulation on every text change. RecalculerSimulation
        // marks the form itself, so these fields need no separate MarquerModifie handler.
        foreach (var champ in new[] { _tjmDonne, _tjmValide, _nbJours })
            champ.TexteModifie += (_, _) => RecalculerSimulation();
        // The payment delay has no part in the simulation and only marks the form.
        _delaiReglement.Modifie += (_, _) => MarquerModifie();

        // The simulation line (Bottom) goes in first and the rows after it. The last Top row docks
        // first, so the TJM row sits above the delay row and the simulation line stays at the
        // card's bottom.
        carte.Controls.Add(_simulation);
        carte.Controls.Add(Ligne(HauteurLigne, (_delaiReglement, 530)));
        carte.Controls.Add(Ligne(HauteurLigne, (_tjmDonne, 180), (_tjmValide, 180), (_nbJours, 220)));
        return carte;
    }

    /// <summary>
    /// Carte des commentaires, à droite de la description.
    /// </summary>
    private Carte ConstruireCommentaires()
    {
        Carte carte = new() { Titre = "Commentaires" };
        _commentaires.Dock = DockStyle.Fill;
        // Edits in the comment editor count as changes. AppliquerInfosIa also appends to this
        // editor and marks the change itself.
        _commentaires.ContenuModifie += (_, _) => MarquerModifie();
        carte.Controls.Add(_commentaires);
        return carte;
    }

    /// <summary>
    /// Carte du pointage de la mission, avec son interrupteur en accessoire.
    /// </summary>
    private Control ConstruirePointage()
    {
        Carte carte = NouvelleCarte("Pointage", 146);

        _pointage.Dock = DockStyle.Top;
        _pointage.Modifie += (_, _) => MarquerModifie();
        carte.Controls.Add(_pointage);
        // The pointage block's Interrupteur is shown as the card's accessory rather than among the
        // block's rows.
        carte.Accessoire = _pointage.Interrupteur;
        return carte;
    }

    // ---------- Détail de la mission : éditeur HTML WYSIWYG ----------

    /// <summary>
    /// Éditeur du détail de la mission, avec la barre d'analyse par IA.
    /// </summary>
    private Control ConstruireDetail()
    {
        // Éditeur seul : l'onglet est dominé par la zone de saisie.
        Panel onglet = new() { Dock = DockStyle.Fill, Padding = new Padding(10) };
        Carte carte = new() { Titre = "Détail de la mission", Dock = DockStyle.Fill };
        // The editor card fills the tab and the AI bar is added after it, so the bar docks at the
        // top first and the editor takes the rest.
        _detailMission.Dock = DockStyle.Fill;
        _detailMission.ContenuModifie += (_, _) => MarquerModifie();
        carte.Controls.Add(_detailMission);

        onglet.Controls.Add(carte);
        onglet.Controls.Add(ConstruireBarreIa());
        return onglet;
    }

    /// <summary>
    /// Barre d'analyse par IA, au-dessus de l'éditeur.
    /// </summary>
    private Control ConstruireBarreIa()
    {
        // A RightToLeft flow puts the single button against the right edge of the bar.
        FlowLayoutPanel bande = new() { Dock = DockStyle.Top, Height = 44, FlowDirection = FlowDirection.RightToLeft };

        _analyserIa.Click += (_, _) => AnalyserDetailParIa();
        new ToolTip().SetToolTip(_analyserIa, "Utiliser le détail de mission pour récupérer automatiquement les informations de mission via l'IA");

        bande.Controls.Add(_analyserIa);
        return bande;
    }

    /// <summary>
    /// Envoie le détail de la mission au fournisseur d'IA configuré, puis traite la réponse.
    /// </summary>
    private async void AnalyserDetailParIa()
    {
        // Texte brut plutôt que le HTML de l'éditeur : les balises ne seraient que du bruit.
        string texte = AnalyseMissionIa.Nettoyer(Outils.HtmlVersTexteLignes(_detailMission.Html, int.MaxValue));
        // Three checks stop the analysis with a warning, in this order: no text left after
        // Nettoyer, an inactive AI configuration, and AgentIa.Disponible being false.
        // HtmlVersTexteLignes gets int.MaxValue so the whole text is kept, unlike the limit of 3
        // used for forecast comments.
        if (texte.Length == 0)
        {
            MessageBox.Show("Aucun texte à traiter !", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        ConfigurationIa configuration = ConfigurationIa.Charger();
        if (!configuration.Active)
        {
            MessageBox.Show("Aucun fournisseur n'est défini !", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        if (!AgentIa.Disponible)
        {
            MessageBox.Show("Le dialogue avec le fournisseur n'est pas encore branché : les réglages sont en place, mais le client d'envoi reste à écrire.",
                Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // The button is disabled and the wait cursor shown for the whole request, so a second
        // click cannot start a parallel one. The finally block restores both after success or
        // failure.
        _analyserIa.Enabled = false;
        UseWaitCursor = true;
        try
        {
            // The await resumes on the UI thread, which the dialogs and field updates in
            // RecevoirReponseIa need. Any exception from the call or from handling the reply ends
            // in the warning below.
            RecevoirReponseIa(await AgentIa.EnvoyerAsync(configuration, AnalyseMissionIa.ConstruirePrompt(texte)));
        }
        catch (Exception ex)
        {
            MessageBox.Show("L'analyse a échoué : " + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally
        {
            UseWaitCursor = false;
            _analyserIa.Enabled = true;
        }
    }

    /// <summary>
    /// Réponse de l'IA : aperçu des informations extraites, puis application de
    /// ce qui est retenu.
    /// </summary>
    internal void RecevoirReponseIa(string reponse)
    {
        // The description tab is brought forward first, so the fields about to change sit behind
        // the preview. Nothing is applied unless the preview closes with OK, and then only its
        // Retenu part is applied.
        AfficherOnglet(OngletMission.Description);
        using JsonAfficheForm apercu = new(AnalyseMissionIa.Lire(reponse), reponse);
        if (apercu.ShowDialog(this) != DialogResult.OK) return;

        AppliquerInfosIa(apercu.Retenu);
    }

    /// <summary>
    /// Critères connus appliqués au formulaire courant, à l'instar d'un remplissage
    /// à la main, puis les commentaires ajoutés à la suite. Rien n'est enregistré.
    /// </summary>
    internal void AppliquerInfosIa(InfosMissionIa infos)
    {
        // Values are trimmed before dispatch, and labels that match no case in AppliquerRubriqueIa
        // are ignored. The comment text is appended after the existing HTML instead of replacing
        // it.
        foreach (InformationIa information in infos.Informations)
            AppliquerRubriqueIa(information.Code, information.Valeur.Trim());

        if (infos.Commentaires.Trim().Length > 0)
        {
            _commentaires.Html += Outils.TexteVersHtml(infos.Commentaires);
            MarquerModifie();
        }
    }

    private void AppliquerRubriqueIa(string rubrique, string valeur)
    {
        // The rubric label is matched after trimming and must equal one of the five labels
        // exactly; anything else changes nothing.
        switch (rubrique.Trim())
        {
            case "Libellé du poste":
                Remplacer(_libelle, valeur);
                break;
            case "Lieu de travail":
                Remplacer(_lieu, valeur);
                break;
            case "Date de démarrage":
                AppliquerDemarrage(valeur);
                break;
            case "Durée en mois":
                AppliquerDuree(valeur);
                break;
            case "Type de contrat":
                AppliquerTypeContrat(valeur);
                break;
        }
    }

    /// <summary>
    /// Écrase en signalant l'ancienne valeur.
    /// </summary>
    private void Remplacer(ChampTexte champ, string valeur)
    {
        // An empty value, or one equal to the current text once trimmed, leaves the field alone. A
        // current " Développeur " against "Développeur" gives no change, no highlight and no
        // tooltip.
        if (valeur.Length == 0 || champ.Texte.Trim() == valeur) return;

        // The old text goes into the tooltip before being overwritten.
        MarquerIa(champ, champ.Texte);
        champ.Texte = valeur;
        MarquerModifie();
    }

    private void AppliquerDemarrage(string valeur)
    {
        // A value equal to ASAP in any case, or containing "dès que possible", takes the ASAP
        // branch. Anything else must parse as a date through OutilsDate.Analyser, or it is
        // ignored.
        if (valeur.Length == 0) return;

        // ASAP : on coche la case et on efface la date, en la signalant.
        if (valeur.Equals("ASAP", StringComparison.OrdinalIgnoreCase)
            || valeur.Contains("dès que possible", StringComparison.OrdinalIgnoreCase))
        {
            if (!_demarrageAsap.Checked)
            {
                // Setting Checked raises CheckedChanged, which also disables the date field.
                _demarrageAsap.Checked = true;
                MarquerModifie();
            }

            if (_dateDemarrage.Date is not null)
            {
                MarquerIa(_dateDemarrage, OutilsDate.VersChaine(_dateDemarrage.Date));
                // DefinirSansEvenement raises no change event, so the change is marked explicitly
                // on the next line.
                _dateDemarrage.DefinirSansEvenement(null);
                MarquerModifie();
            }
            return;
        }

        if (OutilsDate.Analyser(valeur) is not DateTime date) return;

        if (_dateDemarrage.Date != date)
        {
            // The old date, possibly empty, goes to the tooltip before the new date is set
            // silently.
            MarquerIa(_dateDemarrage, OutilsDate.VersChaine(_dateDemarrage.Date));
            _dateDemarrage.DefinirSansEvenement(date);
            MarquerModifie();
        }

        if (_demarrageAsap.Checked)
        {
            // Unchecking ASAP re-enables the date field through the CheckedChanged handler.
            _demarrageAsap.Checked = false;
            MarquerModifie();
        }
    }

    private void AppliquerDuree(string valeur)
    {
        // The value is cast to int, so a fractional count is truncated: 6.9 becomes 6. A zero or
        // negative result leaves the duration untouched.
        int mois = (int)OutilsNombre.Valeur(valeur);
        if (mois <= 0) return;
        // A field holding "6" with MOIS selected, against an AI value of 6, means no change and no
        // highlight.
        if (Nombre(_dureeNombre.Texte) == mois && _dureePeriode.Code == "MOIS") return;

        // The tooltip holds the old number and the old period label together, since both may
        // change.
        MarquerIa(_dureeNombre, Libelles.Assembler(" ", _dureeNombre.Texte, _dureePeriode.LibelleSelectionne));
        _dureeNombre.Texte = mois.ToString(System.Globalization.CultureInfo.InvariantCulture);
        _dureePeriode.SelectionnerSansEvenement("MOIS");
        // La période change aussi : elle est signalée.
        _dureePeriode.CouleurFond = Theme.Couleurs.ConteneurErreur;
        MarquerModifie();
    }

    private void AppliquerTypeContrat(string valeur)
    {
        if (valeur.Length == 0) return;

        // The AI gives a label. It is mapped to a CONTRAT parameter code, and a label with no
        // matching code is dropped.
        string code = new ParametreRepository().ChercherParValeur("CONTRAT", valeur);
        if (code.Length == 0 || _typeContrat.Code == code) return;

        MarquerIa(_typeContrat, _typeContrat.LibelleSelectionne);
        _typeContrat.SelectionnerSansEvenement(code);
        MarquerModifie();
    }

    /// <summary>
    /// L'ancienne valeur d'un champ rempli par l'IA, en infobulle.
    /// </summary>
    private readonly ToolTip _bullesIa = new();

    /// <summary>
    /// The tooltip text is set per control and replaces any earlier one, so after two AI passes it
    /// shows the value from before the second pass. Only the three field types are coloured; any
    /// other control gets just the tooltip.
    /// </summary>
    private void MarquerIa(Control champ, string ancienne)
    {
        _bullesIa.SetToolTip(champ, "Ancienne valeur : " + ancienne);
        switch (champ)
        {
            case ChampTexte texte: texte.CouleurFond = Theme.Couleurs.ConteneurErreur; break;
            case ChampListe liste: liste.CouleurFond = Theme.Couleurs.ConteneurErreur; break;
            case ChampDate date: date.CouleurFond = Theme.Couleurs.ConteneurErreur; break;
        }
    }

    // ---------- Onglet Évènements : construction ----------

    /// <summary>
    /// Liste des évènements de la mission, avec ses boutons ; les notes déposées
    /// sur l'onglet deviennent des évènements.
    /// </summary>
    private Control ConstruireEvenements()
    {
        Panel onglet = new() { Dock = DockStyle.Fill, Padding = new Padding(10) };
        Carte carte = new() { Titre = "Évènements de la mission", Dock = DockStyle.Fill };

        _listeEvenements.Dock = DockStyle.Fill;
        _listeEvenements.TexteListeVide = "Aucun évènement.";
        // Activating a card, like the Modifier button, opens the selected event. With no
        // selection, OuvrirEvenement receives null and opens a new event.
        _listeEvenements.ElementActive += (_, _) => OuvrirEvenement(EvenementSelectionne());

        FlowLayoutPanel boutons = new() { Dock = DockStyle.Bottom, Height = 56 };
        BoutonMaterial nouveau = new() { Text = "Nouveau", Variante = VarianteBouton.Teinte };
        BoutonMaterial modifier = new() { Text = "Modifier", Variante = VarianteBouton.Contour };
        BoutonMaterial supprimer = new() { Text = "Supprimer", Variante = VarianteBouton.Contour };
        nouveau.Click += (_, _) => OuvrirEvenement(null);
        modifier.Click += (_, _) => OuvrirEvenement(EvenementSelectionne());
        supprimer.Click += (_, _) => SupprimerEvenement(EvenementSelectionne());
        boutons.Controls.AddRange(new Control[] { nouveau, modifier, supprimer });

        _resumeEvenements.Dock = DockStyle.Bottom;
        _resumeEvenements.Height = 26;
        _resumeEvenements.AutoSize = false;

        // Docking order: the buttons, added last, take the bottom edge first, the summary docks
        // above them, and the list fills the rest.
        carte.Controls.Add(_listeEvenements);
        carte.Controls.Add(_resumeEvenements);
        carte.Controls.Add(boutons);
        onglet.Controls.Add(carte);

        ConversionNotes.AccepterLesNotes(onglet, (note, _) => ConvertirNote(note));
        // Conversions made anywhere raise ConversionNotes.Convertie. The handler is removed on
        // FormClosed so the shared event no longer calls into this closed form.
        ConversionNotes.Convertie += SurNoteConvertie;
        FormClosed += (_, _) => ConversionNotes.Convertie -= SurNoteConvertie;

        return onglet;
    }

    // ---------- Onglet Prévision ----------

    /// <summary>
    /// Grille des prévisions de la mission, et leur saisie en dessous.
    /// </summary>
    private Control ConstruirePrevisions()
    {
        Panel onglet = new() { Dock = DockStyle.Fill, Padding = new Padding(10) };
        Carte carte = new() { Titre = "Prévisions de la mission", Dock = DockStyle.Fill };

        _grillePrevisions.Dock = DockStyle.Fill;
        _grillePrevisions.ReadOnly = true;
        _grillePrevisions.AllowUserToAddRows = false;
        _grillePrevisions.AllowUserToDeleteRows = false;
        _grillePrevisions.MultiSelect = false;
        _grillePrevisions.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        // Only the six declared columns are bound. IdPrevision has no column and is read back from
        // the bound PrevisionAffiche.
        _grillePrevisions.AutoGenerateColumns = false;
        _grillePrevisions.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;

        // The fill weights add up to 108, so the comment column gets about 30 / 108 ≈ 28 % of the
        // width and each date column about 13 %.
        ColonnePrevision("Début", nameof(PrevisionAffiche.Debut), 14);
        ColonnePrevision("Fin", nameof(PrevisionAffiche.Fin), 14);
        ColonnePrevision("Durée", nameof(PrevisionAffiche.Duree), 12);
        ColonnePrevision("Type", nameof(PrevisionAffiche.TypeLibelle), 20);
        ColonnePrevision("Statut", nameof(PrevisionAffiche.StatutLibelle), 18);
        ColonnePrevision("Commentaire", nameof(PrevisionAffiche.Commentaire), 30);
        // Commentaire affiché sur plusieurs lignes.
        Theme.StylerColonneMultiLignes(_grillePrevisions, nameof(PrevisionAffiche.Commentaire), 3);
        // Moving the selection loads that forecast into the entry fields below.
        _grillePrevisions.SelectionChanged += (_, _) => ChargerPrevisionSelectionnee();

        _resumePrevisions.Dock = DockStyle.Bottom;
        _resumePrevisions.Height = 26;
        _resumePrevisions.AutoSize = false;

        carte.Controls.Add(_grillePrevisions);
        carte.Controls.Add(_resumePrevisions);
        // Added last, the entry block docks at the very bottom first, the summary above it, and
        // the grid fills the rest.
        carte.Controls.Add(ConstruireSaisiePrevision());

        onglet.Controls.Add(carte);
        return onglet;
    }

    private void ColonnePrevision(string entete, string propriete, int poids)
    {
        // Columns are not sortable, so rows stay in the order ListerParMission returned.
        _grillePrevisions.Columns.Add(new DataGridViewTextBoxColumn
        {
            HeaderText = entete,
            DataPropertyName = propriete,
            FillWeight = poids,
            SortMode = DataGridViewColumnSortMode.NotSortable
        });
    }

    private Control ConstruireSaisiePrevision()
    {
        // Top to bottom, the 210 px block holds the 50 px row of dates and lists, the comment
        // filling the middle, and the 56 px button bar. The comment is added first so it fills
        // only what the docked row and bar leave.
        Panel bloc = new() { Dock = DockStyle.Bottom, Height = 210, Padding = new Padding(0, 10, 0, 0) };

        FlowLayoutPanel boutons = new() { Dock = DockStyle.Bottom, Height = 56 };
        BoutonMaterial nouveau = new() { Text = "Nouveau", Variante = VarianteBouton.Teinte };
        BoutonMaterial enregistrer = new() { Text = "Enregistrer", Variante = VarianteBouton.Rempli };
        BoutonMaterial supprimer = new() { Text = "Supprimer", Variante = VarianteBouton.Contour };
        nouveau.Click += (_, _) => RazPrevision();
        enregistrer.Click += (_, _) => EnregistrerPrevision();
        supprimer.Click += (_, _) => SupprimerPrevision();
        boutons.Controls.AddRange(new Control[] { nouveau, enregistrer, supprimer });

        Panel rangee = new() { Dock = DockStyle.Top, Height = 50 };
        // Left edges 0, 176, 352 and 588 leave 16 px between fields: 0 + 160 + 16 = 176, 176 + 160
        // + 16 = 352, 352 + 220 + 16 = 588.
        _prevDebut.SetBounds(0, 0, 160, 50);
        _prevFin.SetBounds(176, 0, 160, 50);
        _prevType.SetBounds(352, 0, 220, 50);
        _prevStatut.SetBounds(588, 0, 220, 50);
        rangee.Controls.AddRange(new Control[] { _prevDebut, _prevFin, _prevType, _prevStatut });

        _prevCommentaire.Dock = DockStyle.Fill;

        bloc.Controls.Add(_prevCommentaire);
        bloc.Controls.Add(rangee);
        bloc.Controls.Add(boutons);
        return bloc;
    }

    private void ChargerListes()
    {
        Combos.ChargerEnumeration(_statut, MissionStatuts.Instance);
        Combos.ChargerParam(_origine, "ORIGINE", "<Aucune>");
        Combos.ChargerParam(_activite, "ACTIVITE", "<Aucun>");
        Combos.ChargerParam(_typeContrat, "CONTRAT", "<Aucun>");
        Combos.ChargerParam(_prevType, "PREV_TYPE", "<Aucun>");
        Combos.ChargerParam(_prevStatut, "PREV_STT", "<Aucun>");
        // The label maps are rebuilt from the same parameter types the lists were just filled
        // from. LibellesParam groups by code first, so a duplicated code keeps its first value
        // instead of failing in ToDictionary.
        _prevTypes = LibellesParam("PREV_TYPE");
        _prevStatuts = LibellesParam("PREV_STT");

        // Le paramétrage des listes n'est branché qu'une fois.
        if (!_parametragesBranches)
        {
            _parametragesBranches = true;
            // Each callback refills its list after the parametrage is edited. For forecast types
            // and statuses it also rebuilds the label map used by the grid.
            ParametrageCombo.Brancher(_origine, "ORIGINE", "Origines",
                () => Combos.ChargerParam(_origine, "ORIGINE", "<Aucune>"));
            ParametrageCombo.Brancher(_activite, "ACTIVITE", "Domaines d'activité",
                () => Combos.ChargerParam(_activite, "ACTIVITE", "<Aucun>"));
            ParametrageCombo.Brancher(_typeContrat, "CONTRAT", "Types de contrat",
                () => Combos.ChargerParam(_typeContrat, "CONTRAT", "<Aucun>"));
            ParametrageCombo.Brancher(_prevType, "PREV_TYPE", "Types de prévision",
                () =>
                {
                    Combos.ChargerParam(_prevType, "PREV_TYPE", "<Aucun>");
                    _prevTypes = LibellesParam("PREV_TYPE");
                });
            ParametrageCombo.Brancher(_prevStatut, "PREV_STT", "Statuts de prévision",
                () =>
                {
                    Combos.ChargerParam(_prevStatut, "PREV_STT", "<Aucun>");
                    _prevStatuts = LibellesParam("PREV_STT");
                });
        }

        _dureePeriode.Definir(new List<ElementCombo>
        {
            new ElementCombo("JOUR", "Jours"),
            new ElementCombo("MOIS", "Mois"),
            new ElementCombo("ANNEE", "Années")
        });

        // Liste des tiers, avec <aucun> pour laisser le champ vide si on le souhaite.
        var entrees = new List<ElementCombo> { new("0", "<aucun>") };
        // The "0" item lets the field stay empty, and Appliquer parses it back to IdTiers 0. Each
        // label is the third party's label followed by its type in square brackets when it has
        // one.
        entrees.AddRange(_depotTiers.ListerTout().Select(t => new ElementCombo(
            t.IdTiers.ToString(System.Globalization.CultureInfo.InvariantCulture),
            Libelles.Assembler(" ", t.Libelle, t.TypeLibelle.Length > 0 ? "[" + t.TypeLibelle + "]" : ""))));
        _tiers.Definir(entrees);

        // Contacts are reloaded before the delay is taken over, then the form is marked.
        // ChargerMission selects the third party without an event, so this handler does not run
        // there, and ChargerMission reloads the contacts itself.
        _tiers.SelectionModifiee += (_, _) =>
        {
            ChargerContacts();
            ReprendreDelaiDuTiers();
            MarquerModifie();
        };

        // Ouvrir la liste choisit le contact dans l'annuaire ; le bouton d'action
        // ouvre le menu du contact.
        _contact.OuvertureRemplacee = ChoisirContact;
        _contact.IconeAction = Icone.Contact;
        _contact.InfoBulleAction = "Actions sur le contact";
        // The menu receives a function rather than a value, so the contact id is read when needed;
        // a code that is not a number gives 0.
        _contact.ActionDemandee += (_, _) => MenuContextuelContact.Afficher(_contact,
            () => long.TryParse(_contact.Code, out long code) ? code : 0);

        ChargerContacts();
    }

    /// <summary>
    /// Reprend le délai du client retenu si le champ est encore vide ou porte encore
    /// le délai du client précédent.
    ///
    /// Ce qui est saisi sur la mission l'emporte : changer de client ou d'ESN ne
    /// réécrit pas un délai saisi à la main.
    /// </summary>
    private void ReprendreDelaiDuTiers()
    {
        // A code that does not parse leaves idTiers at 0, meaning no third party and an empty
        // delay. A third party the repository no longer finds also gives an empty delay.
        long.TryParse(_tiers.Code, out long idTiers);

        DelaiReglement delai = idTiers > 0
            ? _depotTiers.TrouveParId(idTiers)?.DelaiReglement ?? DelaiReglement.Vide
            : DelaiReglement.Vide;

        // On n'écrase ni une saisie, ni le délai du client précédemment retenu.
        string actuel = _delaiReglement.ValeurStockee;
        // Suppose the field holds client A's delay and _delaiDuTiers equals it: picking client B
        // replaces it with B's delay. If the user had typed another delay, it stays, but
        // _delaiDuTiers still becomes B's, so a later switch compares against B.
        if (actuel.Length == 0 || actuel == _delaiDuTiers)
            _delaiReglement.Definir(delai);

        // Mémorisé même sans reprise : la comparaison suivante doit repartir du délai
        // du client en place.
        _delaiDuTiers = delai.Composer();
    }

    private void ChargerContacts()
    {
        long.TryParse(_tiers.Code, out long idTiers);
        // The current contact code is captured before Definir replaces the items.
        string precedent = _contact.Code;

        var entrees = new List<ElementCombo> { new("0", "<aucun>") };
        if (idTiers > 0)
        {
            entrees.AddRange(_depotContacts.ListerParTiers(idTiers).Select(contact => new ElementCombo(
                contact.IdContact.ToString(System.Globalization.CultureInfo.InvariantCulture),
                contact.NomComplet)));
        }

        // The "0" item is always present, so an earlier choice of none is always restored. A
        // contact of another third party is not in the new list and is not restored.
        _contact.Definir(entrees);

        // Le contact précédent reste choisi s'il figure encore dans la liste.
        if (entrees.Any(element => element.Code == precedent))
            _contact.SelectionnerSansEvenement(precedent);
    }

    private void ChoisirContact()
    {
        // Ids that do not parse become 0. The third-party id is captured now, so AppliquerContact
        // compares against the third party shown when the picker opened.
        long.TryParse(_tiers.Code, out long idTiers);
        long.TryParse(_contact.Code, out long idContact);
        ContactSelectForm.Afficher(_contact, "TIERS", idTiers, idTiers, idContact,
            retenu => AppliquerContact(retenu, idTiers));
    }

    /// <summary>
    /// Contact pris dans l'annuaire : le tiers de la fiche suit le rattachement du
    /// contact. -1 vide le contact.
    /// </summary>
    private void AppliquerContact(long idRetenu, long idTiers)
    {
        // -1 from the picker clears the contact: the code goes back to "0" and the third party is
        // left as it is.
        if (idRetenu == -1)
        {
            _contact.Code = "0";
            return;
        }

        Contact? contact = _depotContacts.TrouveParId(idRetenu);
        // An id the repository no longer finds changes nothing.
        if (contact is null) return;

        // A contact linked to another third party moves the form to that third party: a contact
        // linked to 12 while 5 is shown sets the third party to "12". A link of 0 or the same id
        // keeps the current one. The third party is set before the contact code.
        if (contact.IdLiaison != idTiers && contact.IdLiaison > 0)
            _tiers.Code = contact.IdLiaison.ToString(System.Globalization.CultureInfo.InvariantCulture);

        _contact.Code = idRetenu.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    private void ChargerMission()
    {
        // La prise en compte des valeurs à l'ouverture n'est pas une saisie.
        _chargementEnCours = true;

        if (_idMission > 0)
        {
            Mission? mission = _depot.TrouveParId(_idMission);
            // An unknown id shows a warning and closes the form. The closing flag is raised first
            // so FormClosing skips the save prompt.
            if (mission is null)
            {
                MessageBox.Show($"Mission ID {_idMission} inconnue !", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                _fermetureApresValidation = true;
                Close();
                return;
            }

            _libelle.Texte = mission.Libelle;
            // Values go through the silent setters where they exist, so selection handlers
            // attached earlier, such as the third-party one, do not run during loading.
            _statut.SelectionnerSansEvenement(mission.Statut);
            _reference.Texte = mission.Reference;
            _interet.DefinirSansEvenement(mission.Interessant);
            _dateSaisie.DefinirSansEvenement(mission.DateSaisie);

            _dateDemarrage.DefinirSansEvenement(mission.DateDemarrage);
            _demarrageAsap.Checked = mission.DemarrageAsap;

            _dureeNombre.Texte = mission.DureeNombre.ToString();
            _dureePeriode.SelectionnerSansEvenement(mission.DureePeriode);

            _lieu.Texte = mission.LieuPrincipal;
            _remoteTaux.Texte = mission.RemoteTaux.ToString();
            _remoteNonDefini.Checked = mission.RemoteNonDefini;

            _origine.SelectionnerSansEvenement(mission.OrigineCode);
            _activite.SelectionnerSansEvenement(mission.DomaineActivite);
            _typeContrat.SelectionnerSansEvenement(mission.TypeContrat);

            // The third party is set silently, so its contacts are reloaded by hand before the
            // saved contact can be found and selected in the list.
            _tiers.SelectionnerSansEvenement(mission.IdTiers.ToString(System.Globalization.CultureInfo.InvariantCulture));
            ChargerContacts();
            _contact.SelectionnerSansEvenement(mission.IdContact.ToString(System.Globalization.CultureInfo.InvariantCulture));

            // Délai du tiers à l'ouverture, pour reconnaître plus tard un délai non retouché.
            _delaiReglement.Definir(mission.DelaiReglement);
            // Computed from the third party's current delay, not the mission's. If the mission
            // still carries that delay, a later client change replaces it; if not, it is treated
            // as entered by hand and kept.
            _delaiDuTiers = (mission.IdTiers > 0
                ? _depotTiers.TrouveParId(mission.IdTiers)?.DelaiReglement ?? DelaiReglement.Vide
                : DelaiReglement.Vide).Composer();
            _pointage.Specifique = mission.PointageSpecifique;
            _pointage.Definir(mission.PointageReglages);

            _tjmDonne.Texte = mission.TjmDonne.ToString();
            _tjmValide.Texte = mission.TjmValide.ToString();
            _nbJours.Texte = mission.NbJoursTravailles.ToString();

            _commentaires.Html = mission.Commentaire;
            _detailMission.Html = mission.DetailMission;
        }
        else
        {
            // Defaults for a new mission: today's entry date, contract NON_DEFINI, 0 months, 0 %
            // remote, the configured default TJM, no validated TJM and 20 working days a month.
            _dateSaisie.DefinirSansEvenement(DateTime.Today);
            _typeContrat.SelectionnerSansEvenement("NON_DEFINI");

            _dureeNombre.Texte = "0";
            _dureePeriode.SelectionnerSansEvenement("MOIS");
            _remoteTaux.Texte = "0";

            _tjmDonne.Texte = Configuration.TjmParDefaut.ToString();
            _tjmValide.Texte = "0";
            _nbJours.Texte = "20";

            // The starting comment is the text stored under CONFIG / MISSION_CMT.
            _commentaires.Html = _parametres.Lire("CONFIG", "MISSION_CMT");
        }

        // Set explicitly because CheckedChanged runs only when the value actually changes. For a
        // new mission, or a saved one with both boxes unchecked, the handlers never fire during
        // loading.
        _remoteTaux.Enabled = !_remoteNonDefini.Checked;
        _dateDemarrage.Enabled = !_demarrageAsap.Checked;
        // The simulation is built from the loaded pay fields; its own MarquerModifie call is
        // ignored while loading.
        RecalculerSimulation();
        RechargerEvenements();
        RechargerPrevisions();
        // Change tracking is attached only now, after the fields hold the loaded values.
        // ChargerMission runs only from Load, so the handlers are attached once.
        SuivreLesModifications();
        RafraichirTitre();

        _chargementEnCours = false;
        // Both flags are lowered so a freshly opened form closes without a prompt.
        _modificationEnCours = false;
    }

    private void RafraichirTitre()
    {
        if (_idMission <= 0)
            Text = "Nouvelle mission";
        else
        {
            // The title comes from the stored mission, re-read here, so unsaved edits do not show
            // in it until Appliquer saves and calls this again. An empty composed title falls back
            // to "Détail mission".
            Mission? mission = _depot.TrouveParId(_idMission);
            string titre = mission is null ? "" : TitreMission.Composer(mission).Trim();
            Text = titre.Length > 0 ? "Mission '" + titre + "'" : "Détail mission";
        }
    }

    private void SuivreLesModifications()
    {
        // Text fields and lists mark the form on each change. The pay fields are covered by
        // RecalculerSimulation, and the checkboxes, stars, delay, pointage and editors by their
        // own handlers.
        foreach (var champ in new[] { _libelle, _reference, _lieu, _dureeNombre, _remoteTaux })
            champ.TexteModifie += (_, _) => MarquerModifie();
        foreach (var champ in new[] { _statut, _origine, _activite, _typeContrat, _contact, _dureePeriode })
            champ.SelectionModifiee += (_, _) => MarquerModifie();

        _dateSaisie.DateModifiee += (_, _) => MarquerModifie();
        _dateDemarrage.DateModifiee += (_, _) => MarquerModifie();
    }

    private void MarquerModifie()
    {
        // Outside loading, every call raises the flag. Only the end of loading and a successful
        // save lower it.
        if (!_chargementEnCours)
            _modificationEnCours = true;
    }

    // ---------- Onglet Évènements ----------

    private string ContactsDeLEvenement(Evenement evenement)
        => CarteEvenement.ComposerContacts(evenement,
            long.TryParse(_tiers.Code, out long idTiers) ? idTiers : 0, _contactsDesEvenements);

    /// <summary>
    /// 0 means keep the event currently selected. A positive id selects that event after the
    /// reload, for example the one just saved or converted.
    /// </summary>
    private void RechargerEvenements(long idASelectionner = 0)
    {
        if (_idMission <= 0)
        {
            _listeEvenements.Definir(Array.Empty<Evenement>());
            _resumeEvenements.ForeColor = Theme.Couleurs.SurSurfaceAttenue;
            _resumeEvenements.Text = "Enregistrez la mission pour pouvoir lui ajouter des évènements.";
            return;
        }

        // La recharge conserve la sélection courante.
        if (idASelectionner == 0)
            idASelectionner = EvenementSelectionne()?.IdEventx ?? 0;

        // The contact and file-count maps are refreshed before Definir so the cards built for this
        // list read current values.
        List<Evenement> evenements = _depotEvenements.Lister("", PorteeEvenement.Tous, _idMission);
        _contactsDesEvenements = CarteEvenement.ContactsParId();
        _fichiersDesEvenements = Ged.CompterParFiche("EVENTX");
        _listeEvenements.Definir(evenements);
        if (idASelectionner > 0)
            _listeEvenements.Selectionner(evenement => evenement.IdEventx == idASelectionner);

        _resumeEvenements.ForeColor = Theme.Couleurs.SurSurfaceAttenue;
        _resumeEvenements.Text = evenements.Count switch
        {
            0 => "Aucun évènement.",
            1 => "1 évènement",
            _ => $"{evenements.Count} évènements"
        };
    }

    private Evenement? EvenementSelectionne() => _listeEvenements.Selection;

    /// <summary>Code → libellé pour un type de paramètre (PREV_TYPE, PREV_STT).</summary>
    private Dictionary<string, string> LibellesParam(string type)
        => _parametres.Lister(type).GroupBy(parametre => parametre.Code)
            .ToDictionary(groupe => groupe.Key, groupe => groupe.First().Valeur);

    private void RechargerPrevisions()
    {
        // An unsaved mission shows an empty grid, a prompt to save first, and a cleared entry
        // form.
        if (_idMission <= 0)
        {
            _grillePrevisions.DataSource = new List<PrevisionAffiche>();
            _resumePrevisions.ForeColor = Theme.Couleurs.SurSurfaceAttenue;
            _resumePrevisions.Text = "Enregistrez la mission pour pouvoir lui ajouter des prévisions.";
            RazPrevision();
            return;
        }

        // Stored codes are shown through the label maps; LibelleParam decides what a code with no
        // label shows.
        List<PrevisionAffiche> previsions = _depotPrevisions.ListerParMission(_idMission)
            .Select(prevision => new PrevisionAffiche(prevision,
                LibelleParam(_prevTypes, prevision.Type), LibelleParam(_prevStatuts, prevision.Statut)))
            .ToList();
        _grillePrevisions.DataSource = previsions;
        _resumePrevisions.ForeColor = Theme.Couleurs.SurSurfaceAttenue;
        _resumePrevisions.Text = previsions.Count switch
        {
            0 => "Aucune prévision.",
            1 => "1 prévision",
            _ => $"{previsions.Count} prévisions"
        };
    }

    /// <summary>
    /// An empty code gives an empty label, and a code missing from the map is shown as the code
    /// itself: "X" with no entry shows "X".
    /// </summary>
    private static string LibelleParam(Dictionary<string, string> libelles, string code)
        => code.Length > 0 && libelles.TryGetValue(code, out string? libelle) ? libelle : code;

    /// <summary>
    /// Null when the grid has no current row or its item is not a PrevisionAffiche.
    /// </summary>
    private PrevisionAffiche? PrevisionSelectionnee()
        => _grillePrevisions.CurrentRow?.DataBoundItem as PrevisionAffiche;

    private void ChargerPrevisionSelectionnee()
    {
        if (PrevisionSelectionnee() is not { } affichee) return;
        // The forecast is read again from the repository because the grid item holds only display
        // text. A forecast deleted meanwhile leaves the entry fields unchanged.
        Prevision? prevision = _depotPrevisions.TrouveParId(affichee.IdPrevision);
        if (prevision is null) return;

        _idPrevisionEnCours = prevision.IdPrevision;
        _prevDebut.DefinirSansEvenement(prevision.DateDebut);
        _prevFin.DefinirSansEvenement(prevision.DateFin);
        // An empty type or status selects "-", the same code RazPrevision uses for none.
        _prevType.SelectionnerSansEvenement(prevision.Type.Length > 0 ? prevision.Type : "-");
        _prevStatut.SelectionnerSansEvenement(prevision.Statut.Length > 0 ? prevision.Statut : "-");
        _prevCommentaire.Texte = prevision.Commentaire;
    }

    private void RazPrevision()
    {
        // With the id at 0, the next Enregistrer creates a new forecast.
        _idPrevisionEnCours = 0;
        _prevDebut.DefinirSansEvenement(null);
        _prevFin.DefinirSansEvenement(null);
        _prevType.SelectionnerSansEvenement("-");
        _prevStatut.SelectionnerSansEvenement("-");
        _prevCommentaire.Texte = "";
    }

    private void EnregistrerPrevision()
    {
        // Checks run in order: saved mission, valid date entries, then date order. Either date may
        // be empty; the order check applies only when both are set, so an end on the start day
        // passes.
        if (_idMission <= 0)
        {
            MessageBox.Show("Enregistrez d'abord la mission.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        if (!_prevDebut.SaisieValide || !_prevFin.SaisieValide)
        {
            MessageBox.Show("Les dates de la prévision ne sont pas valides.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        if (_prevDebut.Date is { } debut && _prevFin.Date is { } fin && fin < debut)
        {
            MessageBox.Show("La date de fin précède la date de début.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // The entry is written onto the forecast found for the current id, or onto a new Prevision
        // when none is found.
        Prevision prevision = _depotPrevisions.TrouveParId(_idPrevisionEnCours) ?? new Prevision();
        prevision.IdMission = _idMission;
        prevision.DateDebut = _prevDebut.Date;
        prevision.DateFin = _prevFin.Date;
        prevision.Type = Combos.CodeSelectionne(_prevType);
        prevision.Statut = Combos.CodeSelectionne(_prevStatut);
        prevision.Commentaire = _prevCommentaire.Texte;

        // The returned id is kept, so pressing Enregistrer again updates the same forecast, and
        // after the reload its row is selected again.
        _idPrevisionEnCours = _depotPrevisions.Enregistrer(prevision);
        RechargerPrevisions();
        SelectionnerPrevision(_idPrevisionEnCours);
    }

    private void SupprimerPrevision()
    {
        // Deletion follows the grid selection, not the id loaded in the entry fields.
        if (PrevisionSelectionnee() is not { } affichee)
        {
            MessageBox.Show("Sélectionnez une prévision.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        if (MessageBox.Show("Confirmez-vous la suppression de cette prévision ?\n\n" + affichee.Debut + " → " + affichee.Fin,
                Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;

        _depotPrevisions.Supprimer(affichee.IdPrevision);
        // The entry form is cleared before the reload so it does not keep the deleted forecast's
        // id.
        RazPrevision();
        RechargerPrevisions();
    }

    private void SelectionnerPrevision(long idPrevision)
    {
        // Setting CurrentCell makes the matching row current; no match leaves the selection as it
        // is.
        foreach (DataGridViewRow ligne in _grillePrevisions.Rows)
        {
            if (ligne.DataBoundItem is PrevisionAffiche affichee && affichee.IdPrevision == idPrevision)
            {
                ligne.Selected = true;
                _grillePrevisions.CurrentCell = ligne.Cells[0];
                return;
            }
        }
    }

    // ---------- simulation : CA mensuel et revenu ----------

    /// <summary>
    /// Revenu indicatif : CA et revenu mensuels, et taux d'occupation sur 20 jours.
    /// Appelé à chaque changement d'un des trois champs de la simulation comme à l'ouverture.
    /// </summary>
    private void RecalculerSimulation()
    {
        // Covers the marking for all three pay fields; it does nothing while loading.
        MarquerModifie();

        (decimal ca, decimal revenu) = ReglesMetier.SimulerRevenus(Nombre(_tjmDonne.Texte), Nombre(_tjmValide.Texte), (int)Nombre(_nbJours.Texte));
        // Occupation is working days over 20 as a percentage, rounded with the banker's rounding
        // of Math.Round: 15 days give 75 %, 22 give 110 %, and 20.5 gives 102.5, rounded to 102.
        // The revenue call receives the day count cast to int, so 20.5 counts as 20 there.
        decimal occupation = Math.Round(Nombre(_nbJours.Texte) / 20m * 100m, 0);

        _simulation.ForeColor = Theme.Couleurs.SurSurfaceAttenue;
        _simulation.Text = $"C.A. mensuel : {Configuration.FormateMontant(ca)}   •   Revenu mensuel : {Configuration.FormateMontant(revenu)}   •   Occupation : {occupation:0} %";
    }

    /// <summary>
    /// Commas become dots before parsing, so "450,50" reads as 450.50. Text that still fails, such
    /// as "1 200", "1,234.5" (which becomes "1.234.5") or an empty field, gives 0.
    /// </summary>
    private static decimal Nombre(string texte)
    {
        // NumberStyles Number et non Float : décimales permises, mais pas d'exotisme.
        return decimal.TryParse(texte.Replace(',', '.'), System.Globalization.NumberStyles.Number,
            System.Globalization.CultureInfo.InvariantCulture, out decimal valeur)
            ? valeur
            : 0m;
    }

    /// <summary>
    /// Le lieu de la mission sur une carte, dans le navigateur.
    /// </summary>
    private void OuvrirCarte()
    {
        try
        {
            // Only ArgumentException is caught, and its message is shown as information.
            Outils.OuvreGoogleMaps(_lieu.Texte);
        }
        catch (ArgumentException ex)
        {
            MessageBox.Show(ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }

    /// <summary>
    /// Trajet entre l'adresse configurée (Configuration générale ▸ Cartographie) et le lieu
    /// de la mission — l'origine vit dans la configuration, pas dans la fiche.
    /// </summary>
    private void OuvrirTrajet()
    {
        // A blank configured address stops here, before any route is requested.
        if (Configuration.MonAdresse.Trim().Length == 0)
        {
            MessageBox.Show("Renseignez d'abord votre adresse dans la configuration générale, section Cartographie.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        try
        {
            Outils.OuvreGoogleMapsTrajet(Configuration.MonAdresse, _lieu.Texte);
        }
        catch (ArgumentException ex)
        {
            MessageBox.Show(ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }

    // ---------- Évènements : saisie ----------

    private void OuvrirEvenement(Evenement? evenement)
    {
        // Events need a saved mission. The editor opens on the given event, or with id 0 for null,
        // and afterwards the list reloads on the saved event's id, else on the opened event's id.
        if (_idMission <= 0)
        {
            MessageBox.Show("Enregistrez d'abord la mission.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        using EvenementDetailForm form = new(evenement?.IdEventx ?? 0, _idMission);
        // Rechargé aussi quand seules les pièces jointes ont changé.
        if (form.ShowDialog(this) == DialogResult.OK || form.FichiersModifies)
            RechargerEvenements(form.IdEvenementEnregistre > 0 ? form.IdEvenementEnregistre : evenement?.IdEventx ?? 0);
    }

    /// <summary>
    /// Note déposée sur l'onglet : convertie en évènement de la mission.
    /// </summary>
    private void ConvertirNote(NoteMobile note)
    {
        // A note dropped on an unsaved mission is refused with a message and left as it is.
        if (_idMission <= 0)
        {
            MessageBox.Show(this,
                "Enregistrez d'abord la mission : la note pourra ensuite y être déposée.",
                Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // VersEvenement returns the new event id; 0 or less means nothing was created and the list
        // is not reloaded.
        long idNouveau = ConversionNotes.VersEvenement(this, note, _idMission);
        if (idNouveau > 0) RechargerEvenements(idNouveau);
    }

    private void SurNoteConvertie(object? expediteur, NoteMobile note)
    {
        // A conversion may be signalled after this form is disposed, or while the mission is
        // unsaved; both cases stop here.
        if (IsDisposed || _idMission <= 0) return;

        // La conversion peut venir d'ailleurs : on ne recharge que pour un évènement
        // de cette mission.
        var rafraichie = new NoteMobileRepository().TrouveParId(note.IdNoteMobile);
        // The note is read again to find its target. The list reloads only when that target is an
        // EVENTX row whose event belongs to this mission.
        if (rafraichie?.CibleTable == "EVENTX"
            && _depotEvenements.TrouveParId(rafraichie.CibleId)?.IdMission == _idMission)
            RechargerEvenements(rafraichie.CibleId);
    }

    private void SupprimerEvenement(Evenement? evenement)
    {
        if (evenement is null)
        {
            MessageBox.Show("Sélectionnez un évènement.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // The confirmation shows the event's date and action label.
        if (MessageBox.Show("Confirmez-vous la suppression de cet évènement ?\n\n" + OutilsDate.VersChaine(evenement.EventDate) + " — " + evenement.ActionLibelle,
                Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;

        _depotEvenements.Supprimer(evenement.IdEventx);
        Libelles.Vider("EVENTX", evenement.IdEventx);
        // Reloading with 0 keeps the current selection if it still exists.
        RechargerEvenements();
    }

    private void AfficherHistoriqueStatut()
    {
        // Mission non encore enregistrée : il ne peut pas y avoir d'historique.
        if (_idMission <= 0)
        {
            MessageBox.Show("Cette mission n'est pas encore enregistrée.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // The history is read for the STATUT column of the MISSION row with this id.
        HistoriqueForm.Ouvrir("MISSION", "IDMISSION", _idMission, "STATUT", this);
    }

    // ---------- Enregistrement ----------

    /// <summary>
    /// Enregistre la mission courante (création ou mise à jour). Retourne false si
    /// la saisie est invalide, auquel cas rien n'est enregistré.
    /// </summary>
    private bool Appliquer()
    {
        // The mission is built from the fields first. DateDemarrage is null when ASAP is checked,
        // and unparsable numbers become 0 through Nombre before the int cast. Pointage errors are
        // reported before mission errors, and nothing is written unless both checks pass.
        Mission mission = new()
        {
            IdMission = _idMission,
            Libelle = _libelle.Texte,
            Statut = Combos.CodeSelectionne(_statut),
            Reference = _reference.Texte,
            Interessant = _interet.Note,
            DateSaisie = _dateSaisie.Date,
            DateDemarrage = _demarrageAsap.Checked ? null : _dateDemarrage.Date,
            DemarrageAsap = _demarrageAsap.Checked,
            DureeNombre = (int)Nombre(_dureeNombre.Texte),
            DureePeriode = _dureePeriode.Code.Length > 0 ? _dureePeriode.Code : "MOIS",
            LieuPrincipal = _lieu.Texte,
            RemoteTaux = (int)Nombre(_remoteTaux.Texte),
            RemoteNonDefini = _remoteNonDefini.Checked,
            OrigineCode = Combos.CodeSelectionne(_origine),
            DomaineActivite = Combos.CodeSelectionne(_activite),
            TypeContrat = Combos.CodeSelectionne(_typeContrat),
            IdTiers = long.TryParse(_tiers.Code, out long idTiers) ? idTiers : 0,
            IdContact = long.TryParse(_contact.Code, out long idContact) ? idContact : 0,
            TjmDonne = (int)Nombre(_tjmDonne.Texte),
            TjmValide = (int)Nombre(_tjmValide.Texte),
            NbJoursTravailles = (int)Nombre(_nbJours.Texte),
            DelaiReglement = _delaiReglement.Valeur,
            PointageSpecifique = _pointage.Specifique,
            PointageReglages = _pointage.Valeur,
            Commentaire = _commentaires.Html,
            DetailMission = _detailMission.Html,
        };

        // L'erreur du pointage tient le rôle d'un message de validation comme un autre :
        // l'onglet descriptif s'affiche pour montrer le champ à corriger.
        string erreurPointage = _pointage.Valider();
        // A pointage error switches to the description tab, where the pointage block sits, before
        // showing the message.
        if (erreurPointage.Length > 0)
        {
            AfficherOnglet(OngletMission.Description);
            MessageBox.Show(erreurPointage, "Erreur de saisie", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }

        string message = mission.Valider();
        if (message != "")
        {
            // Any mission validation message is shown on the title field and focus moves there; a
            // successful validation clears that error.
            _libelle.Erreur = message;
            _libelle.Invalidate();
            MessageBox.Show(message, "Erreur de saisie", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            _libelle.Focus();
            return false;
        }
        _libelle.Erreur = "";
        _libelle.Invalidate();

        // Creation is detected before the id is overwritten by the one Enregistrer returns. That
        // id is used for every later save, so a second save updates instead of inserting.
        bool creation = _idMission <= 0;
        _idMission = _depot.Enregistrer(mission);
        IdMissionEnregistree = _idMission;
        _modificationEnCours = false;
        // A new mission binds the files panel to its new id and replaces the save-first messages
        // of the events and forecasts tabs with their real contents.
        if (creation) _fichiers.Definir("MISSION", _idMission);
        Libelles.Vider("MISSION", _idMission);
        RafraichirTitre();
        if (creation)
        {
            RechargerEvenements();
            RechargerPrevisions();
        }
        Enregistree?.Invoke(this, EventArgs.Empty);
        return true;
    }

    private void ValiderEtFermer()
    {
        if (!Appliquer()) return;
        // The flag is raised before Close so FormClosing does not ask again; a failed save keeps
        // the window open.
        _fermetureApresValidation = true;
        Close();
    }

    /// <summary>
    /// Yes saves and closes, or cancels the closing when the save fails. No closes without saving.
    /// Cancel keeps the form open.
    /// </summary>
    private void MissionDetailForm_FormClosing(object? sender, FormClosingEventArgs e)
    {
        // Rien à demander sans modification, ni après validation.
        if (!_modificationEnCours || _fermetureApresValidation)
            return;

        DialogResult reponse = MessageBox.Show("Voulez-vous enregistrer les modifications effectuées ?",
            Text, MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);

        switch (reponse)
        {
            case DialogResult.Yes:
                if (Appliquer())
                {
                    _fermetureApresValidation = true;
                }
                else
                {
                    e.Cancel = true;
                }
                break;
            case DialogResult.Cancel:
                e.Cancel = true;
                break;
        }
    }

    /// <summary>Une prévision prête à être affichée dans la grille.</summary>
    private sealed class PrevisionAffiche
    {
        /// <summary>
        /// Formats one forecast for the grid: dates through OutilsDate, the working-day count as "5
        /// j" for 5, labels already resolved by the caller, and the comment turned into plain text
        /// with the limit 3, the same count as the column's three-line style.
        /// </summary>
        public PrevisionAffiche(Prevision prevision, string typeLibelle, string statutLibelle)
        {
            IdPrevision = prevision.IdPrevision;
            Debut = OutilsDate.VersChaine(prevision.DateDebut);
            Fin = OutilsDate.VersChaine(prevision.DateFin);
            Duree = $"{prevision.DureeJoursOuvres} j";
            TypeLibelle = typeLibelle;
            StatutLibelle = statutLibelle;
            Commentaire = Outils.HtmlVersTexteLignes(prevision.Commentaire, 3);
        }

        /// <summary>
        /// IdPrevision has no column; it lets the form find the stored forecast behind a row for
        /// loading, deleting and reselecting.
        /// </summary>
        public long IdPrevision { get; }
        public string Debut { get; }
        public string Fin { get; }
        public string Duree { get; }
        public string TypeLibelle { get; }
        public string StatutLibelle { get; }
        public string Commentaire { get; }
    }
}

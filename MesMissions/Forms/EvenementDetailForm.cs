using System.Globalization;
using MesMissions.Controls;
using MesMissions.Core;
using MesMissions.Ui;
using MesMissions.Ui.Controls;

namespace MesMissions.Forms;

/// <summary>
/// Détail d'une action : date, heure, type, contacts rattachés, fichiers et compte rendu mis en forme.
/// </summary>
public class EvenementDetailForm : Form
{
    long _idEvent;
    bool _modificationEnCours;
    long _idMission;
    Carte? _carteRattachement;
    int _fichiersALOuverture;
    private readonly Data.EvenementRepository _depot = new();
    private readonly Data.MissionRepository _depotMissions = new();
    private readonly Data.ContactRepository _depotContacts = new();

    /// <summary>Clé du document auquel sont rattachés les fichiers de l'action, avec la clé de l'évènement pour id.</summary>
    private const string DocumentCompteRendu = "EVENTX";

    readonly ChampDate _date = new() { Libelle = "Date" };
    readonly ChampHeure _heure = new() { Libelle = "Heure (HH:MM)" };
    readonly ChampListe _action = new() { Libelle = "Action" };

    readonly Label _libelleMission = new()
    {
        AutoSize = true,
        TextAlign = System.Drawing.ContentAlignment.MiddleRight
    };

    /// <summary>Les lignes de contacts rattachés (index 0 = le contact principal).</summary>
    readonly List<LigneContact> _contacts = [];

    /// <summary>Une ligne de rattachement — chaque ligne saisit un contact de plus.</summary>
    private sealed record LigneContact(ChampListe Champ, BoutonMaterial Ajouter, BoutonMaterial Retirer);

    /// <summary>
    /// Le contact principal, celui qui sert au mail. <b>Garanti présent</b> : toujours créé, jamais retiré.
    /// </summary>
    ChampListe _contact => _contacts[0].Champ;

    /// <summary>Identifiant de l'action après le dernier enregistrement, 0 tant qu'elle ne l'a pas été.</summary>
    public long IdEvenementEnregistre { get; private set; }

    /// <summary>Vrai si le nombre de fichiers rattachés a changé depuis l'ouverture.</summary>
    public bool FichiersModifies => _fichiers.Nombre != _fichiersALOuverture;

    /// <summary>Hauteur minimale du compte rendu, en lignes de texte.</summary>
    private const int LignesCompteRendu = 3;

    private const int LargeurEnvoyer = 130;
    private const int LargeurContact = 600;
    private const int CoteBoutonContact = 36;
    private const char SeparateurContacts = ';';
    private const string TitreCompteRendu = "Compte rendu";

    readonly HtmlEditor _detail = new();
    readonly BoutonMaterial _envoyerMail = new();

    /// <summary>Compte rendu proposé à la création d'une action.</summary>
    [System.ComponentModel.DesignerSerializationVisibility(
        System.ComponentModel.DesignerSerializationVisibility.Hidden)]
    [System.ComponentModel.Browsable(false)]
    public string CompteRenduPrerempli { get; init; } = "";

    readonly CorpsDefilant _corps = new() { Dock = DockStyle.Fill };
    readonly PanneauFichiers _fichiers = new() { Dock = DockStyle.Fill };
    private const int ContactsMaxi = 4;

    /// <param name="idMissionParDefaut">
    /// Pré-rempli quand l'action est ajoutée depuis une mission. Ignoré en modification.
    /// </param>
    public EvenementDetailForm(long idEvent = 0L, long idMissionParDefaut = 0L)
    {
        _idEvent = idEvent;
        // _idMissionParDefaut is a readonly field declared further down. It is read only when
        // _idEvent is 0.
        _idMissionParDefaut = idMissionParDefaut;
        Text = idEvent > 0L ? "Détail d'un évènement" : "Nouvel évènement";

        Width = 800;
        Height = 960;
        MinimumSize = new System.Drawing.Size(700, 720);
        StartPosition = FormStartPosition.CenterParent;
        TailleEcran.Contenir(this);

        // The Fill body goes in before the bottom bar, so the bar keeps its edge.
        Controls.Add(ConstruireCorps());
        Controls.Add(ConstruireBarreActions());
        Theme.Appliquer(this);
        MenuIa.Poser(_detail, this);

        Load += (_, _) =>
        {
            // The lists load first, because loading the event selects items by code and checks
            // secondary ids against the contact list.
            ChargerListes();
            ChargerEvenement();
            // For a new action _idEvent is still 0 here. Appliquer defines the files again once
            // the key exists.
            _fichiers.Definir(DocumentCompteRendu, _idEvent);
            // The count is taken after Definir, so it reflects the files already stored.
            _fichiersALOuverture = _fichiers.Nombre;
        };
        FormClosing += EvenementDetailForm_FormClosing;
    }

    /// <summary>Le corps défilant : compte rendu, fichiers, rattachement et date de l'action.</summary>
    Control ConstruireCorps()
    {
        var corps = _corps.Contenu;
        corps.Padding = new Padding(10);
        // The last added control docks first, so the visual order is Quand at the very top, then
        // Rattachement, Fichiers at the bottom, and the report filling the middle.
        corps.Controls.Add(ConstruireDetail());
        corps.Controls.Add(ConstruireFichiers());
        corps.Controls.Add(ConstruireRattachement());
        corps.Controls.Add(ConstruireQuand());
        _detail.HauteurMinimaleModifiee += (_, _) => AjusterHauteurMinimale();
        AjusterHauteurMinimale();
        return _corps;
    }

    /// <summary>Le corps se cale sur le contenu réel : les cartes de hauteur fixe plus le minimum du compte rendu.</summary>
    private void AjusterHauteurMinimale()
    {
        var contenu = _corps.Contenu;
        var prise = contenu.Controls.OfType<Carte>()
            .Where(carte => carte.Dock != DockStyle.Fill)
            .Sum(carte => carte.Height);
        // Example: a padding of 10 gives 20, fixed cards of 90, 150 and 250 add 490, and a
        // three-line report card of 130 makes a minimum of 640.
        _corps.HauteurMinimale = contenu.Padding.Vertical + prise
            + Carte.Hauteur(TitreCompteRendu, _detail.HauteurPourLignes(LignesCompteRendu));
    }

    /// <summary>La carte du compte rendu, qui prend la place restante.</summary>
    Control ConstruireDetail()
    {
        var carte = new Carte { Titre = TitreCompteRendu, Dock = DockStyle.Fill };
        _detail.Dock = DockStyle.Fill;
        carte.Controls.Add(_detail);
        return carte;
    }

    /// <summary>La carte des fichiers rattachés à l'action.</summary>
    Control ConstruireFichiers()
    {
        var carte = NouvelleCarte("Fichiers", 210);
        carte.Dock = DockStyle.Bottom;
        carte.Controls.Add(_fichiers);
        return carte;
    }

    /// <summary>Une carte titrée, ancrée en haut, à la hauteur de son contenu.</summary>
    private static Carte NouvelleCarte(string titre, int hauteurContenu)
    {
        return new Carte
        {
            Titre = titre,
            Dock = DockStyle.Top,
            Height = Carte.Hauteur(titre, hauteurContenu),
        };
    }

    /// <summary>Les champs d'une ligne posés de gauche à droite, chacun à sa largeur.</summary>
    private static Control Ligne(int hauteur, params (Control Champ, int Largeur)[] champs)
    {
        var panneau = new Panel { Dock = DockStyle.Top, Height = hauteur };
        var x = 0;
        foreach (var (champ, largeur) in champs)
        {
            // Each field is 10 px shorter than the row and is followed by a 10 px gap. For Quand,
            // date covers 0–180, heure 190–330 and action 340–600.
            champ.SetBounds(x, 0, largeur, hauteur - 10);
            panneau.Controls.Add(champ);
            x += largeur + 10;
        }

        return panneau;
    }

    /// <summary>Hauteur d'une ligne de champs.</summary>
    private const int HauteurLigne = 60;

    /// <summary>Date, heure et type de l'action, avec le bouton d'envoi du mail.</summary>
    Control ConstruireQuand()
    {
        var carte = NouvelleCarte("Quand", HauteurLigne);
        _envoyerMail.Text = "Envoyer…";
        _envoyerMail.Variante = VarianteBouton.Contour;
        _envoyerMail.Click += (_, _) => EnvoyerUnMail();
        var ligne = Ligne(HauteurLigne, (_date, 180), (_heure, 140), (_action, 260));
        // This must run after Ligne has placed the action field. Its Right of 600 puts the button
        // at 610, ending at 740.
        _envoyerMail.SetBounds(_action.Right + 10, 16, LargeurEnvoyer, 34);
        ligne.Controls.Add(_envoyerMail);
        new ToolTip().SetToolTip(_envoyerMail, "Écrire un mail au contact, avec le compte rendu pour texte");
        carte.Controls.Add(ligne);
        return carte;
    }

    /// <summary>
    /// Ouvre un mail au contact principal, les contacts secondaires en copie, le compte rendu pour corps et
    /// le libellé de la mission pour sujet. Une fois le mail envoyé, l'action passe en mail envoyé.
    /// </summary>
    void EnvoyerUnMail()
    {
        var message = new MessageMail { Sujet = SujetDuMail(), Html = _detail.Html };
        var adresse = AdresseDuContact();
        // With no address, the mail still opens, with no recipient.
        if (adresse.Length > 0)
        {
            message.Destinataires.Add(adresse);
        }

        // The principal address is passed so that it is not repeated in copy.
        message.Copie.AddRange(AdressesDesContactsSecondaires(adresse));

        using var envoi = new MailDetailForm(message, "", "");
        envoi.ShowDialog(this);
        if (!envoi.Envoye)
        {
            return;
        }

        // The text may have been edited in the mail window, so the sent version replaces the
        // report.
        if (_detail.Html != envoi.HtmlEnvoye)
        {
            _detail.Html = envoi.HtmlEnvoye;
        }

        if (_action.Code != "A_Mail_Vers")
        {
            _action.Code = "A_Mail_Vers";
        }

        // Nothing is saved here. The action is only marked modified, so closing asks whether to
        // save it.
        _modificationEnCours = true;
    }

    /// <summary>L'adresse du contact principal — vide s'il est inconnu ou n'en a pas.</summary>
    string AdresseDuContact() => AdresseDe(_contacts[0]);

    /// <summary>Les adresses des contacts secondaires, dans l'ordre du rattachement et sans doublon.</summary>
    List<string> AdressesDesContactsSecondaires(string principale)
    {
        // adresses holds every address already used, the principal included; secondaires holds
        // only those returned. The comparison ignores case: principal a@x with lines A@X, b@y, b@y
        // and an empty one gives [b@y].
        var adresses = new List<string>();
        var secondaires = new List<string>();
        if (principale.Length > 0)
        {
            adresses.Add(principale);
        }

        foreach (var ligne in _contacts.Skip(1))
        {
            var adresse = AdresseDe(ligne);
            if (adresse.Length == 0 || adresses.Contains(adresse, StringComparer.OrdinalIgnoreCase))
            {
                continue;
            }

            adresses.Add(adresse);
            secondaires.Add(adresse);
        }

        return secondaires;
    }

    /// <summary>L'adresse mail d'une ligne, vide si la ligne pointe sur personne ou sur un contact sans mail.</summary>
    private static string AdresseDe(LigneContact ligne)
    {
        var id = ContactDe(ligne);
        // This is a static method, so a repository is created here. An id of 0 or less gives an
        // empty address without a lookup.
        return id <= 0 ? "" : new Data.ContactRepository().TrouveParId(id)?.AdresseMail.Trim() ?? "";
    }

    /// <summary>Le sujet proposé — le libellé de la mission à laquelle l'action est rattachée.</summary>
    string SujetDuMail()
    {
        return _idMission <= 0 ? "" : new Data.MissionRepository().TrouveParId(_idMission)?.Libelle ?? "";
    }

    /// <summary>
    /// Rattachement de l'action : la mission en accessoire du titre et les lignes de contacts,
    /// la première étant le contact principal.
    /// </summary>
    Control ConstruireRattachement()
    {
        var carte = NouvelleCarte("Rattachement", HauteurLigne);
        // This must be set before the first line is added, because AjouterUneLigneContact does
        // nothing while the card is null. It is what puts the principal line in place during
        // construction, before Load.
        _carteRattachement = carte;
        _libelleMission.Font = Typographie.Libelle;
        carte.Accessoire = _libelleMission;
        AjouterUneLigneContact();
        return carte;
    }

    /// <summary>Ajoute une ligne de contact avec ses deux boutons : «&nbsp;+&nbsp;» ouvre une ligne de plus, «&nbsp;−&nbsp;» retire celle-ci.</summary>
    private void AjouterUneLigneContact()
    {
        // At most ContactsMaxi lines are allowed, the principal included, so there are three
        // secondaries at most.
        if (_contacts.Count >= ContactsMaxi || _carteRattachement is null)
        {
            return;
        }

        var champ = new ChampListe
        {
            Libelle = _contacts.Count == 0 ? "Contact principal" : "Contact secondaire",
        };
        var ajouter = new BoutonMaterial
        {
            Text = "+",
            Variante = VarianteBouton.Contour,
            AutoSize = false,
            MinimumSize = new System.Drawing.Size(CoteBoutonContact, CoteBoutonContact)
        };
        var retirer = new BoutonMaterial
        {
            Text = "−",
            Variante = VarianteBouton.Contour,
            AutoSize = false,
            MinimumSize = new System.Drawing.Size(CoteBoutonContact, CoteBoutonContact)
        };
        var ligne = new LigneContact(champ, ajouter, retirer);
        ajouter.Click += (_, _) =>
        {
            AjouterUneLigneContact();
            _modificationEnCours = true;
        };
        retirer.Click += (_, _) =>
        {
            RetirerLaLigneContact(ligne);
            _modificationEnCours = true;
        };
        // The line is added to the list before the layout runs, so it is placed and counted in the
        // card height.
        _contacts.Add(ligne);
        champ.SelectionModifiee += (_, _) =>
        {
            ControlerLeDoublon(ligne);
            ReglerLesAjouts();
            _modificationEnCours = true;
        };
        GarnirLeContact(champ);
        DisposerLesContacts();
    }

    /// <summary>
    /// Retire une ligne de contact — <b>jamais le principal</b> (rang 0), qui sert au mail.
    /// </summary>
    private void RetirerLaLigneContact(LigneContact ligne)
    {
        // IndexOf is 0 for the principal and -1 for a line already removed. Both are left alone.
        if (_contacts.IndexOf(ligne) <= 0)
        {
            return; // le principal, ou ligne déjà retirée.
        }

        _contacts.Remove(ligne);
        foreach (Control controle in new Control[] { ligne.Champ, ligne.Ajouter, ligne.Retirer })
        {
            // The line's controls are taken out of their panel and disposed. The panel itself goes
            // at the next layout.
            controle.Parent?.Controls.Remove(controle);
            controle.Dispose();
        }

        DisposerLesContacts();
    }

    /// <summary>
    /// Repose les lignes de contacts dans la carte de rattachement (à l'envers, les panneaux étant ancrés
    /// en haut) et met la hauteur de la carte à jour.
    /// </summary>
    private void DisposerLesContacts()
    {
        if (_carteRattachement is null)
        {
            return;
        }

        // Un panneau par ligne — on retire ceux posés avant de redéposer l'ensemble.
        foreach (Control controle in _carteRattachement.Controls.Cast<Control>().ToList())
        {
            if (controle is Panel)
            {
                _carteRattachement.Controls.Remove(controle);
            }
        }

        // Top-docked panels added later sit higher. Going backwards therefore leaves the principal
        // at the top and the lines in list order.
        foreach (var ligne in Enumerable.Reverse(_contacts))
        {
            var premiere = _contacts.IndexOf(ligne) == 0;
            ligne.Champ.Libelle = premiere ? "Contact principal" : "Contact secondaire";
            var panneau = new Panel { Dock = DockStyle.Top, Height = HauteurLigne };

            ligne.Champ.SetBounds(0, 0, LargeurContact, HauteurLigne - 10);
            const int margeHaut = 16;
            const int xBouton = LargeurContact + 10;
            // The field is 600 wide and 50 high. The + button sits at x 610 and the − button at
            // 610 + 36 + 5 = 651, both 16 px down.
            ligne.Ajouter.SetBounds(xBouton, margeHaut, CoteBoutonContact, CoteBoutonContact);
            ligne.Retirer.SetBounds(xBouton + CoteBoutonContact + 5, margeHaut, CoteBoutonContact, CoteBoutonContact);
            ligne.Retirer.Visible = !premiere;
            panneau.Controls.AddRange(new Control[] { ligne.Champ, ligne.Ajouter, ligne.Retirer });
            _carteRattachement.Controls.Add(panneau);
        }

        // The card grows by one 60 px row per line, so four lines give the height for 240.
        _carteRattachement.Height = Carte.Hauteur("Rattachement", HauteurLigne * _contacts.Count);
        AjusterHauteurMinimale();
        ReglerLesAjouts();
        // The theme is applied again so the new controls take it.
        Theme.Appliquer(this);
    }

    /// <summary>Le contact saisi sur une ligne — 0 tant qu'aucun n'a été retenu.</summary>
    private static long ContactDe(LigneContact ligne) => long.TryParse(ligne.Champ.Code, out var id) ? id : 0L;

    /// <summary>Les contacts secondaires retenus, séparés par des points-virgules.</summary>
    private string ContactsSecondaires() => string.Join(';',
        _contacts.Skip(1)
            .Select(ContactDe)
            .Where(id => id > 0)
            .Select(id => id.ToString(CultureInfo.InvariantCulture)));

    /// <summary>
    /// À l'ouverture, ajoute une ligne par contact secondaire enregistré — au-delà de
    /// <see cref="ContactsMaxi"/> lignes, sur un identifiant en double ou inconnu, les occurrences ne comptent pas.
    /// </summary>
    private void ChargerLesContactsSecondaires(string autres)
    {
        // The list is seeded with the principal, so a secondary equal to it is skipped. The
        // principal must therefore be selected first.
        var ids = new List<long> { ContactDe(_contacts[0]) };
        // Blank pieces drop out: " ; 12; ;7" gives 12 and 7.
        var morceaux = autres.Split(SeparateurContacts, StringSplitOptions.RemoveEmptyEntries).Select(m => m.Trim()).Where(m => m.Length > 0);
        foreach (var morceau in morceaux)
        {
            // The principal counts towards the limit, so ids beyond three secondaries are ignored.
            if (_contacts.Count >= ContactsMaxi)
            {
                break;
            }

            if (long.TryParse(morceau, NumberStyles.Integer, CultureInfo.InvariantCulture, out var id)
                && id > 0 && !ids.Contains(id)
                && !_elementsContacts.All(element => element.Code != morceau.Trim()))
            {
                ids.Add(id);
                AjouterUneLigneContact();
                var ligne = _contacts[^1];
                ligne.Champ.SelectionnerSansEvenement(id.ToString(CultureInfo.InvariantCulture));
            }
        }
    }

    /// <summary>
    /// Seule la dernière ligne, une fois son contact choisi, peut ouvrir la suivante, dans la limite de
    /// <see cref="ContactsMaxi"/> lignes.
    /// </summary>
    private void ReglerLesAjouts()
    {
        for (var i = 0; i < _contacts.Count; i++)
        {
            var ligne = _contacts[i];
            var derniere = i == _contacts.Count - 1;
            // With two lines whose second has no contact yet, no + is enabled. At four lines, none
            // is.
            ligne.Ajouter.Enabled = derniere && ContactDe(ligne) > 0 && _contacts.Count < ContactsMaxi;
        }
    }

    /// <summary>
    /// Signale la sélection d'un contact déjà posé sur une autre ligne et remet la ligne à aucun contact.
    /// </summary>
    private void ControlerLeDoublon(LigneContact ligne)
    {
        var retenu = ContactDe(ligne);
        // 0 is never a duplicate, so several empty lines are allowed.
        if (retenu <= 0 || !_contacts.Any(autre => autre != ligne && ContactDe(autre) == retenu))
        {
            return;
        }

        var nom = _elementsContacts.FirstOrDefault(element => element.Code == ligne.Champ.Code)?.Libelle ?? "Ce contact";
        MessageBox.Show(
            $"{nom} est déjà retenu sur cet évènement.",
            Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
        // "0" is the <aucun> element at the head of the list.
        ligne.Champ.SelectionnerSansEvenement("0");
    }

    /// <summary>Les éléments proposés dans chaque boîte de contact, « aucun » en tête.</summary>
    List<ElementCombo> _elementsContacts = [];

    /// <summary>Garnit un champ contact et branche son bouton d'action (<see cref="MenuContextuelContact"/>) et sa recherche.</summary>
    private void GarnirLeContact(ChampListe champ)
    {
        champ.Definir(_elementsContacts);
        champ.IconeAction = Icone.Contact;
        champ.InfoBulleAction = "Actions sur le contact";
        champ.ActionDemandee += (_, _) =>
        {
            MenuContextuelContact.Afficher(champ, () => long.TryParse(champ.Code, out var id) ? id : 0L);
        };
        champ.OuvertureRemplacee = () => ChoisirContact(champ);
    }

    /// <summary>
    /// Affiche la mission rattachée (libellé et tiers) en accessoire de la carte de rattachement,
    /// ou un libellé neutre sans mission.
    /// </summary>
    void AfficherLaMission()
    {
        var mission = _idMission > 0 ? _depotMissions.TrouveParId(_idMission) : null;
        // Mono retaille le libellé plus tard et la carte le recale pendant ce retaillage, qui remet l'ancienne position :
        // il est retaillé hors de la carte, puis reposé.
        _carteRattachement!.Accessoire = null;
        _libelleMission.Text = mission is null
            ? "Sans mission — prospection"
            : Libelles.Assembler(" — ", mission.Libelle, mission.TiersLibelle);
        _libelleMission.Size = _libelleMission.PreferredSize;
        _carteRattachement.Accessoire = _libelleMission;
        _libelleMission.ForeColor = Theme.Couleurs.SurSurfaceAttenue;
    }

    /// <summary>Charge la liste des types d'action et celle des contacts.</summary>
    private void ChargerListes()
    {
        Combos.ChargerEnumeration(_action, ActionsEvent.Instance, "");
        // The <aucun> entry uses code "0", which ContactDe reads as no contact.
        _elementsContacts = [new ElementCombo("0", "<aucun>")];
        _elementsContacts.AddRange(_depotContacts.ListerTout("").Select(contact => new ElementCombo(
            contact.IdContact.ToString(CultureInfo.InvariantCulture),
            Libelles.Assembler(" — ", contact.NomComplet, contact.TiersLibelle))));
        // Lines built in the constructor got the empty list and receive the loaded one here. Later
        // lines get it through GarnirLeContact.
        foreach (var ligne in _contacts)
        {
            ligne.Champ.Definir(_elementsContacts);
        }
    }

    /// <summary>Ouvre la recherche de contact (<see cref="ContactSelectForm"/>), limitée au tiers de la mission.</summary>
    private void ChoisirContact(ChampListe champ)
    {
        var codeCourant = long.TryParse(champ.Code, out var actuel) ? actuel : 0L;
        var tiers = TiersDeLaMission();
        ContactSelectForm.Afficher(champ, "TIERS", tiers, tiers, codeCourant, retenu =>
        {
            // A result of -1 is stored as "0", meaning no contact.
            champ.Code = retenu == -1L
                ? "0"
                : retenu.ToString(CultureInfo.InvariantCulture);
        });
    }

    /// <summary>Le tiers de la mission rattachée, 0 sans mission.</summary>
    private long TiersDeLaMission() => _idMission <= 0
        ? 0L
        : new Data.MissionRepository().TrouveParId(_idMission)?.IdTiers ?? 0L;

    /// <summary>
    /// Charge l'action — <c>_idEvent</c> &gt; 0 l'ouvre pour modification, sinon on en crée une nouvelle.
    /// Une action introuvable ferme la fiche.
    /// </summary>
    void ChargerEvenement()
    {
        if (_idEvent > 0)
        {
            var evenement = _depot.TrouveParId(_idEvent);
            if (evenement is null)
            {
                MessageBox.Show($"Évènement ID {_idEvent} inconnu !", Text,
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                // Cancel is set before closing so the close does not read as a save. Nothing is
                // modified yet, so FormClosing asks nothing.
                DialogResult = DialogResult.Cancel;
                Close();
                return;
            }

            _date.DefinirSansEvenement(evenement.EventDate);
            _heure.DefinirSansEvenement(evenement.EventHeure);
            _action.SelectionnerSansEvenement(evenement.EventType);
            _idMission = evenement.IdMission;
            // The principal is set before the secondaries, because ChargerLesContactsSecondaires
            // seeds its duplicate list from it.
            _contact.SelectionnerSansEvenement(
                evenement.IdContact.ToString(CultureInfo.InvariantCulture));
            ChargerLesContactsSecondaires(evenement.AutresContacts);
            _detail.Html = evenement.EventDetail;
        }
        else
        {
            _date.DefinirSansEvenement(DateTime.Today); // la plupart des actions se tapent à chaud.
            // The default mission is used only for a new action.
            _idMission = _idMissionParDefaut;
            _detail.Html = CompteRenduPrerempli;
        }

        AfficherLaMission();
        ReglerLesAjouts();
        // Handlers are attached after the values are in, so loading does not mark the form
        // modified. Secondary lines track changes through their own handler.
        SuivreLesModifications();

        // Un compte rendu pré-rempli compte comme une modification à enregistrer.
        _modificationEnCours = _idEvent <= 0 && CompteRenduPrerempli.Length > 0;
    }

    /// <summary>Toute saisie sur l'heure, le compte rendu, la date, l'action ou le contact principal marque la fiche modifiée.</summary>
    private void SuivreLesModifications()
    {
        _heure.HeureModifiee += (_, _) => _modificationEnCours = true;
        _detail.ContenuModifie += (_, _) => _modificationEnCours = true;
        _date.DateModifiee += (_, _) => _modificationEnCours = true;
        foreach (var champ in new[] { _action, _contact })
        {
            champ.SelectionModifiee += (_, _) => _modificationEnCours = true;
        }
    }

    /// <summary>Mission proposée pour une action nouvelle, fixée à l'ouverture.</summary>
    private readonly long _idMissionParDefaut;

    /// <summary>
    /// Enregistre l'action. <c>false</c> sans écrire sur une heure mal saisie ou une validation refusée.
    /// </summary>
    bool Appliquer()
    {
        // Any error left from a previous attempt is cleared first.
        _heure.Erreur = "";
        _heure.Invalidate();

        if (!_heure.SaisieValide)
        {
            _heure.Erreur = "Format attendu : HH:MM.";
            _heure.Invalidate();
            MessageBox.Show("Format d'heure attendu : HH:MM.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            _heure.Focus();
            return false;
        }

        // IdEventx is 0 for a new action, and the repository returns the key.
        var evenement = new Models.Evenement
        {
            IdEventx = _idEvent,
            IdMission = _idMission,
            AutresContacts = ContactsSecondaires(),
            EventDate = _date.Date,
            EventHeure = _heure.Heure,
            EventType = Combos.CodeSelectionne(_action),
            IdContact = long.TryParse(_contact.Code, out var c) ? c : 0L,
            EventDetail = _detail.Html,
        };

        var erreurs = evenement.Valider();
        if (erreurs != "")
        {
            MessageBox.Show(erreurs, "Erreur de saisie", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }

        // The key is kept so the next Appliquer updates this action instead of creating another.
        _idEvent = _depot.Enregistrer(evenement);
        IdEvenementEnregistre = _idEvent;
        _modificationEnCours = false;
        // Une action nouvelle vient de recevoir sa clé — les fichiers s'y rattachent.
        _fichiers.Definir(DocumentCompteRendu, _idEvent);
        Libelles.Vider(DocumentCompteRendu, _idEvent);
        // Once saved, the window no longer shows a new action.
        Text = "Détail d'un évènement";
        return true;
    }

    /// <summary>La barre de boutons Valider / Appliquer.</summary>
    Control ConstruireBarreActions()
    {
        var valider = new BoutonMaterial { Text = "Valider", Variante = VarianteBouton.Rempli };
        var appliquer = new BoutonMaterial { Text = "Appliquer", Variante = VarianteBouton.Teinte };
        valider.Click += (_, _) => ValiderEtFermer();
        appliquer.Click += (_, _) => Toast.Enregistrement(this, Appliquer());
        return BoutonsEcran.BarreFiche(this, valider, appliquer, null, []);
    }

    private void ValiderEtFermer()
    {
        if (!Appliquer())
        {
            return;
        }

        // OK is set before Close so that FormClosing does not ask again.
        DialogResult = DialogResult.OK;
        Close();
    }

    /// <summary>
    /// À la fermeture avec des modifications non enregistrées, propose de les enregistrer, de les abandonner
    /// ou de rester sur la fiche.
    /// </summary>
    private void EvenementDetailForm_FormClosing(object? sender, FormClosingEventArgs e)
    {
        if (!_modificationEnCours || DialogResult == DialogResult.OK)
        {
            // An unmodified or validated form closes without a question. An action already saved
            // with Appliquer still closes as OK, so the caller knows a save happened.
            if (IdEvenementEnregistre > 0) DialogResult = DialogResult.OK;
            return;
        }

        var reponse = MessageBox.Show("Voulez-vous enregistrer les modifications effectuées ?", Text,
            MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
        switch (reponse)
        {
            case DialogResult.Yes:
                if (Appliquer())
                {
                    DialogResult = DialogResult.OK;
                }
                else
                {
                    // A failed save keeps the window open with the error shown.
                    e.Cancel = true;
                }

                break;
            case DialogResult.No:
                // Une action déjà enregistrée pendant la saisie reste signalée comme enregistrée.
                DialogResult = IdEvenementEnregistre > 0 ? DialogResult.OK : DialogResult.Cancel;
                break;
            case DialogResult.Cancel:
                // Cancel keeps the form open.
                e.Cancel = true;
                break;
        }
    }
}

/*
 * Shows one contact in a modal window, for creating or editing it, and attaches it to a tiers by
 * id. The constructor builds a scrolling body and an action bar. The body holds stacked cards and,
 * at the bottom, a resizable split between comments and the linked missions and events. On Load
 * the combo lists are filled, the contact is read, and the file panel is bound. Every field edit
 * sets one shared dirty flag, which the closing handler reads. Appliquer turns the fields into a
 * Contact, validates it, saves it and refreshes the window, and Valider does the same and then
 * closes with OK.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using MesMissions.Controls;
using MesMissions.Core;
using MesMissions.Data;
using MesMissions.Models;
using MesMissions.Ui;
using MesMissions.Ui.Controls;

namespace MesMissions.Forms
{
    /// <summary>
    /// Détail d'un contact, posé sur la feuille commune :
    /// modifiable en place, fichiers joints, et
    /// Valider / Appliquer.
    /// </summary>
    public class ContactDetailForm : Form
    {
        /// <summary>
        /// Zero or less means a contact not yet saved; ChargerContact only reads the database when
        /// this is positive, and Appliquer replaces it with the id returned by the save, so later
        /// saves target the same record.
        /// </summary>
        private long _idContact;
        /// <summary>
        /// For an existing contact this is overwritten by the stored IdLiaison in ChargerContact,
        /// so the constructor argument only counts for a new contact; zero or less shows "&lt;aucun
        /// tiers&gt;" in the error colour.
        /// </summary>
        private long _idTiers;
        /// <summary>
        /// Dirty flag: set by field events and by ChangerTiers, cleared at the end of
        /// ChargerContact and after a successful save, and read by the closing handler to decide
        /// whether to prompt.
        /// </summary>
        private bool _modificationEnCours;

        private readonly ContactRepository _depot = new();
        private readonly Label _liaison = new();
        private readonly ChampTexte _nom = new() { Libelle = "Nom" };
        private readonly ChampTexte _prenom = new() { Libelle = "Prénom" };
        private readonly ChampListe _fonction = new() { Libelle = "Fonction" };
        private readonly ChampTexte _telephone1 = new() { Libelle = "Téléphone 1" };
        private readonly ChampTexte _telephone2 = new() { Libelle = "Téléphone 2" };
        private readonly ChampTexte _mail = new() { Libelle = "Adresse mail" };
        private readonly ChampTexte _linkedIn = new() { Libelle = "LinkedIn" };
        private readonly ChampListe _registreLangue = new() { Libelle = "Registre de langue" };
        private readonly HtmlEditor _commentaires = new();
        private readonly DataGridView _missionsLiees = new();
        private readonly DataGridView _evenementsLies = new();
        private readonly MissionRepository _depotMissions = new();
        private readonly EvenementRepository _depotEvenements = new();

        private const string TitreMissions = "Missions liées";
        private const string TitreEvenements = "Évènements liés";
        private const int LignesUtilisations = 3;
        private const int HauteurLigne = 60;
        private const int LignesCommentaire = 3;

        private readonly CorpsDefilant _corps = new() { Dock = DockStyle.Fill };
        /// <summary>
        /// Filled by ConstruireCorps before HauteurMinimaleCorps reads it; the sum of their heights
        /// is only meaningful once each card has its height from NouvelleCarte.
        /// </summary>
        private Control[] _blocs = [];
        private readonly PanneauFichiers _fichiers = new() { Dock = DockStyle.Fill };
        /// <summary>
        /// Titles are rewritten with a count by ChargerUtilisations, which is why the base titles
        /// are kept as constants.
        /// </summary>
        private readonly Carte _carteMissions = new() { Titre = TitreMissions, Dock = DockStyle.Fill, EcartBas = 0 };
        private readonly Carte _carteEvenements = new() { Titre = TitreEvenements, Dock = DockStyle.Fill, EcartBas = 0 };

        /// <summary>Identifiant du contact, une fois enregistré.</summary>
        public long IdContactEnregistre { get; private set; }

        /// <summary>
        /// A positive idContact opens that record; otherwise a new contact is prepared for idTiers.
        /// </summary>
        public ContactDetailForm(long idContact, long idTiers)
        {
            _idContact = idContact;
            _idTiers = idTiers;
            Width = 1000;
            Height = 1000;

            // Rattachement, identité, coordonnées, les commentaires et ce
            // qu'ils accueillent restent tous visibles : largeur et hauteur
            // plancher évitent qu'ils se superposent en se disputant la place.
            MinimumSize = new Size(1000, 640);
            // Au centre de l'écran, jamais plus large — il déborde alors.
            StartPosition = FormStartPosition.CenterScreen;
            TailleEcran.Contenir(this);

            // Under standard WinForms docking the last-added control is docked first, so the
            // action bar takes its space before the Fill body takes what remains.
            Controls.Add(ConstruireCorps());
            Controls.Add(ConstruireBarreActions());
            Theme.Appliquer(this);
            MenuIa.Poser(_commentaires, this);

            // ChargerListes runs before ChargerContact so that the stored codes can be selected in
            // already-filled combos; the file panel is bound after loading and rebound after each
            // save.
            Load += (_, _) =>
            {
                ChargerListes();
                ChargerContact();
                _fichiers.Definir("CONTACT", _idContact);
            };
            // After the first display the body is put back at its top-left scroll position.
            Shown += (_, _) => _corps.AutoScrollPosition = Point.Empty;
            FormClosing += ContactDetailForm_FormClosing;
        }

        private Control ConstruireCorps()
        {
            var contenu = _corps.Contenu;
            contenu.Padding = new Padding(10);
            var bas = ConstruireBas();
            // The Top cards are added after the Fill split, so docking lays them out first and the
            // split receives only the height left below them.
            Control[] blocs =
            [
                ConstruireFichiers(), ConstruireCoordonnees(), ConstruireIdentite(), ConstruireLiaison(),
            ];
            // Le défilement libère de la place en hauteur : l'emplacement du
            // bas reste redimensionnable, il ne cède rien.
            contenu.Controls.Add(bas);
            contenu.Controls.AddRange(blocs);
            _blocs = blocs;
            // The body's minimum height is the padding, plus the four cards, plus the split's
            // floor, so the split never shrinks below its two panes.
            _corps.HauteurMinimale = HauteurMinimaleCorps(bas.MinimumSize.Height);
            return _corps;
        }

        /// <summary>
        /// Hauteur minimale du corps : marges, cartes en tête et plancher
        /// de l'emplacement du bas.
        /// </summary>
        private int HauteurMinimaleCorps(int plancherBas)
        {
            var marges = _corps.Contenu.Padding.Vertical;
            // With Padding 10 on each side, Vertical is 20; the cards' heights are then added, and
            // plancherBas comes from the split's MinimumSize.
            return marges + _blocs.Sum(bloc => bloc.Height) + plancherBas;
        }

        /// <summary>
        /// Hauteur d'origine de la carte Commentaires, privée de son bandeau :
        /// plancher de l'emplacement du haut.
        /// </summary>
        private int MinimumCommentaire() =>
            Carte.Hauteur("Commentaires", _commentaires.HauteurPourLignes(LignesCommentaire)) - 6;

        private Control ConstruireFichiers()
        {
            var carte = NouvelleCarte("Fichiers", 250);
            carte.Controls.Add(_fichiers);
            return carte;
        }

        /// <summary>
        /// Le bas de la fiche se partage entre les commentaires et les
        /// missions et évènements liés, à deux hauteurs sur l'écran.
        /// </summary>
        private Control ConstruireBas()
        {
            // Floor of the comments pane, taken from the card height for LignesCommentaire editor
            // lines.
            var minimumCommentaire = MinimumCommentaire();

            // Floor of the linked-lists pane: a card with 166 pixels of content, reduced by 6 just
            // as the comments floor is.
            var minimumEvenements = Carte.Hauteur(TitreMissions, 166) - 6;

            // The two floors plus the 6-pixel splitter, so the split can hold both minimums at
            // once; for example, floors of 100 and 200 give 306.
            var hauteur = minimumCommentaire + 6 + minimumEvenements;
            // FixedPanel.Panel1 keeps the comments height when the form is resized, so only the
            // lower lists pane grows or shrinks.
            var bas = new SplitContainer
            {
                Dock = DockStyle.Fill,
                Orientation = Orientation.Horizontal,
                MinimumSize = new Size(0, hauteur),
                Height = hauteur,
                SplitterWidth = 6,
                FixedPanel = FixedPanel.Panel1,
                Panel1MinSize = minimumCommentaire,
                Panel2MinSize = minimumEvenements,
            };
            bas.Panel1.Controls.Add(ConstruireCommentaires());
            bas.Panel2.Controls.Add(ConstruireUtilisations());
            MemoireSeparateur.Suivre(bas, "ContactDetail.Bas", Carte.Hauteur("Commentaires", 120));
            return bas;
        }

        private Control ConstruireUtilisations()
        {
            var bloc = new Panel { Dock = DockStyle.Fill };
            // Two equal 50% columns place the missions card and the events card side by side.
            var rangees = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1 };
            rangees.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            rangees.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            rangees.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

            var carte = _carteMissions;
            PreparerListe(_missionsLiees);
            Colonne(_missionsLiees, "Libellé", "Libelle", 34);
            Colonne(_missionsLiees, "Statut", "Statut", 20);
            Colonne(_missionsLiees, "Lieu", "Lieu", 26);
            Colonne(_missionsLiees, "Saisie", "DateSaisie", 20);
            _missionsLiees.CellDoubleClick += (_, e) =>
            {
                // RowIndex is -1 on a header double-click, and the DataBoundItem test also skips
                // rows that are not mission lines.
                if (e.RowIndex >= 0 && _missionsLiees.Rows[e.RowIndex].DataBoundItem is LigneMission ligne)
                    OuvrirMission(ligne.IdMission, OngletMission.Description);
            };
            carte.Controls.Add(_missionsLiees);

            var evenements = _carteEvenements;
            PreparerListe(_evenementsLies);
            Colonne(_evenementsLies, "Date", "Date", 22);
            Colonne(_evenementsLies, "Heure", "Heure", 14);
            Colonne(_evenementsLies, "Action", "Action", 28);
            Colonne(_evenementsLies, "Mission", "Mission", 36);
            _evenementsLies.CellDoubleClick += (_, e) =>
            {
                // Same guard as for missions; here the mission opens on its events tab.
                if (e.RowIndex >= 0 && _evenementsLies.Rows[e.RowIndex].DataBoundItem is LigneEvenement ligne)
                    OuvrirMission(ligne.IdMission, OngletMission.Evenements);
            };
            evenements.Controls.Add(_evenementsLies);

            // Only the left card gets a 6-pixel right margin, which makes the gap between the two
            // columns.
            carte.Margin = new Padding(0, 0, 6, 0);
            evenements.Margin = Padding.Empty;
            rangees.Controls.Add(carte, 0, 0);
            rangees.Controls.Add(evenements, 1, 0);
            bloc.Controls.Add(rangees);
            return bloc;
        }

        /// <summary>
        /// Grille sans en-tête de tri : le détail du contact reste en lecture
        /// seule, et un double-clic ouvre la mission concernée.
        /// </summary>
        private static void PreparerListe(DataGridView liste)
        {
            liste.Dock = DockStyle.Fill;
            liste.ReadOnly = true;
            liste.AllowUserToAddRows = false;
            liste.AllowUserToDeleteRows = false;
            liste.MultiSelect = false;
            liste.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            liste.AutoGenerateColumns = false;
            liste.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        }

        /// <summary>
        /// Adds an unsortable text column bound by property name; FillWeight is relative. Each
        /// grid's weights add up to 100, so a weight of 34 takes about 34% of the width.
        /// </summary>
        private static void Colonne(DataGridView liste, string entete, string propriete, int poids)
        {
            liste.Columns.Add(new DataGridViewTextBoxColumn
            {
                HeaderText = entete,
                DataPropertyName = propriete,
                FillWeight = poids,
                SortMode = DataGridViewColumnSortMode.NotSortable,
            });
        }

        private void OuvrirMission(long idMission, OngletMission onglet)
        {
            // Rows with no mission id open nothing.
            if (idMission <= 0) return;
            using var fiche = new MissionDetailForm(idMission);
            // The tab is chosen on the child's Load, once that form is built.
            fiche.Load += (_, _) => fiche.AfficherOnglet(onglet);
            fiche.ShowDialog(this);
            // The lists are reloaded after the mission window closes, since changes made there may
            // affect them.
            ChargerUtilisations();
        }

        private static Carte NouvelleCarte(string titre, int hauteurContenu) => new()
        {
            Titre = titre,
            Dock = DockStyle.Top,
            Height = Carte.Hauteur(titre, hauteurContenu),
        };

        /// <summary>
        /// Places the fields left to right inside a Top-docked panel, each 10 pixels shorter than
        /// the row, with a 10-pixel gap between them. For example, widths 300, 300, 300 give x = 0,
        /// 310, 620.
        /// </summary>
        private static Control Ligne(int hauteur, params (Control Champ, int Largeur)[] champs)
        {
            var bloc = new Panel { Dock = DockStyle.Top, Height = hauteur };
            var x = 0;
            foreach (var (champ, largeur) in champs)
            {
                champ.SetBounds(x, 0, largeur, hauteur - 10);
                bloc.Controls.Add(champ);
                x += largeur + 10;
            }
            return bloc;
        }

        private Control ConstruireLiaison()
        {
            var carte = NouvelleCarte("Rattachement", 34);
            var ligne = new Panel { Dock = DockStyle.Top, Height = 34 };
            // The label is Fill and is added before the Right-docked button, so the button is
            // docked first and the label fills the rest of the line.
            var bouton = new BoutonMaterial { Text = "Changer…", Variante = VarianteBouton.Contour, Dock = DockStyle.Right };
            bouton.Click += (_, _) => ChangerTiers();
            _liaison.Dock = DockStyle.Fill;
            _liaison.AutoSize = false;
            _liaison.TextAlign = ContentAlignment.MiddleLeft;
            _liaison.Font = Typographie.Titre;
            ligne.Controls.Add(_liaison);
            ligne.Controls.Add(bouton);
            carte.Controls.Add(ligne);
            return carte;
        }

        private Control ConstruireIdentite()
        {
            // The card's content height equals one field row.
            var carte = NouvelleCarte("Identité", HauteurLigne);
            carte.Controls.Add(Ligne(HauteurLigne,
                (_nom, 300), (_prenom, 300), (_fonction, 300)));
            return carte;
        }

        private Control ConstruireCoordonnees()
        {
            // 120 is two rows of HauteurLigne (60).
            var carte = NouvelleCarte("Coordonnées", 120);
            // A mail width of 610 spans two 300-pixel columns plus their 10-pixel gap, so LinkedIn
            // starts at x = 620, in line with the third field of the phone row.
            carte.Controls.Add(Ligne(HauteurLigne, (_mail, 610), (_linkedIn, 300)));
            carte.Controls.Add(Ligne(HauteurLigne, (_telephone1, 300), (_telephone2, 300), (_registreLangue, 300)));
            return carte;
        }

        private Control ConstruireCommentaires()
        {
            var carte = new Carte { Titre = "Commentaires", Dock = DockStyle.Fill, EcartBas = 0 };
            _commentaires.Dock = DockStyle.Fill;
            carte.Controls.Add(_commentaires);
            return carte;
        }

        private Control ConstruireBarreActions()
        {
            var valider = new BoutonMaterial { Text = "Valider", Variante = VarianteBouton.Rempli };
            var appliquer = new BoutonMaterial { Text = "Appliquer", Variante = VarianteBouton.Teinte };
            valider.Click += (_, _) => ValiderEtFermer();
            // The success or failure returned by Appliquer is passed to the toast, and the window
            // stays open.
            appliquer.Click += (_, _) => Toast.Enregistrement(this, Appliquer());
            return BoutonsEcran.BarreFiche(this, valider, appliquer);
        }

        private void ChargerListes()
        {
            // The same load calls are also given to ParametrageCombo.Brancher as reload callbacks,
            // so a refill uses identical arguments; only the register list has a fallback.
            Combos.ChargerParam(_fonction, "FONCTION", "<Aucune>", null);
            Combos.ChargerParam(_registreLangue, "REG_LANGUE", "", SecoursRegistre);

            ParametrageCombo.Brancher(_fonction, "FONCTION", "Fonctions des contacts",
                () => Combos.ChargerParam(_fonction, "FONCTION", "<Aucune>", null));
            ParametrageCombo.Brancher(_registreLangue, "REG_LANGUE", "Registres de langue",
                () => Combos.ChargerParam(_registreLangue, "REG_LANGUE", "", SecoursRegistre));
        }

        private void ChargerContact()
        {
            if (_idContact > 0)
            {
                // An unknown id shows a warning and closes the window with Cancel.
                var contact = _depot.TrouveParId(_idContact);
                if (contact == null)
                {
                    MessageBox.Show($"Contact ID {_idContact} inconnu !", "Contact",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    DialogResult = DialogResult.Cancel;
                    Close();
                    return;
                }
                _idTiers = contact.IdLiaison;
                _fonction.SelectionnerSansEvenement(contact.Type);
                _nom.Texte = contact.Nom;
                _prenom.Texte = contact.Prenom;
                _telephone1.Texte = contact.Telephone1;
                _telephone2.Texte = contact.Telephone2;
                _mail.Texte = contact.AdresseMail;
                _linkedIn.Texte = contact.LinkedIn;
                _registreLangue.SelectionnerSansEvenement(contact.RegLangue);
                _commentaires.Html = Outils.VersHtml(contact.Commentaire);
            }
            else
            {
                // A new contact starts with the PROFESSIONNEL register, one of the codes in
                // SecoursRegistre.
                _registreLangue.SelectionnerSansEvenement("PROFESSIONNEL");
            }

            RafraichirTitre();
            ChargerUtilisations();
            // Handlers are attached only after the fields are filled, and the flag is then
            // cleared, so loading never counts as a user change.
            SuivreLesModifications();
            _modificationEnCours = false;
        }

        /// <summary>
        /// Charge les missions et les évènements liés au contact, et
        /// reporte leur nombre dans le titre des cartes.
        /// </summary>
        private void ChargerUtilisations()
        {
            // For a new contact _idContact is still zero here; the lists are filled again after a
            // mission window closes.
            var missions = _depotMissions.ListerParContact(_idContact)
                .Select(mission => new LigneMission(mission)).ToList();
            var evenements = _depotEvenements.ListerParContact(_idContact)
                .Select(evenement => new LigneEvenement(evenement)).ToList();
            _missionsLiees.DataSource = missions;
            _evenementsLies.DataSource = evenements;
            // For example, three missions give the title "Missions liées (3)".
            _carteMissions.Titre = $"{TitreMissions} ({missions.Count})";
            _carteEvenements.Titre = $"{TitreEvenements} ({evenements.Count})";
        }

        private void SuivreLesModifications()
        {
            foreach (var champ in new ChampTexte[] { _nom, _prenom, _telephone1, _telephone2, _mail, _linkedIn })
                champ.TexteModifie += (_, _) => _modificationEnCours = true;
            _commentaires.ContenuModifie += (_, _) => _modificationEnCours = true;
            foreach (var liste in new ChampListe[] { _fonction, _registreLangue })
                liste.SelectionModifiee += (_, _) => _modificationEnCours = true;
        }

        private void RafraichirTitre()
        {
            // An existing contact gets a fixed title; a new one gets "Nouveau contact", joined to
            // the tiers label when there is one.
            var libelleTiers = _idTiers > 0 ? Libelles.Tiers(_idTiers, Libelles.FormatTiers.LibelleEtType) : "";
            Text = _idContact > 0 ? "Détail d'un contact" : Libelles.Assembler(" — ", "Nouveau contact", libelleTiers);
            _liaison.Text = libelleTiers.Length > 0 ? libelleTiers : "<aucun tiers>";
            _liaison.ForeColor = libelleTiers.Length > 0 ? Theme.Couleurs.SurSurface : Theme.Couleurs.Erreur;
        }

        private void ChangerTiers()
        {
            using var selection = new SelectionTiersForm("Tiers auquel rattacher le contact");
            if (selection.ShowDialog(this) != DialogResult.OK) return;
            // Choosing the current tiers again only shows a notice; the flag and the title stay as
            // they are.
            if (selection.IdTiersSelectionne == _idTiers)
            {
                MessageBox.Show("Le contact est déjà rattaché à ce tiers.", "Contact",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            _idTiers = selection.IdTiersSelectionne;
            _modificationEnCours = true;
            RafraichirTitre();
        }

        private bool Appliquer()
        {
            // The contact is always linked as a TIERS; IdContact is zero or less for a record not
            // yet saved.
            var contact = new Contact
            {
                IdContact = _idContact,
                LiaisonType = "TIERS",
                IdLiaison = _idTiers,
                Type = Combos.CodeSelectionne(_fonction),
                Nom = _nom.Texte,
                Prenom = _prenom.Texte,
                Telephone1 = _telephone1.Texte,
                Telephone2 = _telephone2.Texte,
                AdresseMail = _mail.Texte,
                LinkedIn = _linkedIn.Texte,
                RegLangue = Combos.CodeSelectionne(_registreLangue),
                Commentaire = _commentaires.Html,
            };
            var erreur = contact.Valider();
            // Valider returns an empty string when the data is accepted, and anything else is
            // shown as the error message.
            if (erreur != "")
            {
                MessageBox.Show(erreur, "Erreur de saisie", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                // With no tiers set, the tiers picker opens; otherwise focus goes to the name
                // field. Either way nothing is saved.
                if (_idTiers <= 0) ChangerTiers();
                else _nom.Focus();
                return false;
            }

            // The id from the save becomes the form's contact id, so a new contact is updated, not
            // inserted again, on the next Appliquer.
            _idContact = _depot.Enregistrer(contact);
            IdContactEnregistre = _idContact;
            _modificationEnCours = false;
            // The file panel is rebound, since a new contact had no id when it was first bound on
            // Load.
            _fichiers.Definir("CONTACT", _idContact);
            Libelles.Vider("CONTACT", _idContact);
            RafraichirTitre();
            return true;
        }

        /// <summary>
        /// Enregistre les modifications puis referme la fiche (bouton Valider).
        /// </summary>
        private void ValiderEtFermer()
        {
            // A failed save keeps the window open; on success, setting OK before Close makes the
            // closing handler skip its prompt.
            if (!Appliquer()) return;
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// Demande l'enregistrement des modifications à la fermeture de la
        /// fiche si elle a été modifiée (croix de fenêtre, ou bouton Fermer).
        /// </summary>
        private void ContactDetailForm_FormClosing(object? sender, FormClosingEventArgs e)
        {
            // With no pending changes, or when closing through Valider, no question is asked; a
            // record saved earlier with Appliquer still reports OK, even when closed with the
            // window's cross.
            if (!_modificationEnCours || DialogResult == DialogResult.OK)
            {
                if (IdContactEnregistre > 0) DialogResult = DialogResult.OK;
                return;
            }

            var reponse = MessageBox.Show("Voulez-vous enregistrer les modifications effectuées ?", "Contact",
                MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
            switch (reponse)
            {
                case DialogResult.Yes:
                    // A failed save cancels the close, so the user can correct the input.
                    if (Appliquer()) DialogResult = DialogResult.OK;
                    else e.Cancel = true;
                    break;
                case DialogResult.No:
                    // Changes are dropped, but OK is still returned if an earlier Appliquer saved
                    // the record.
                    DialogResult = IdContactEnregistre > 0 ? DialogResult.OK : DialogResult.Cancel;
                    break;
                case DialogResult.Cancel:
                    // Cancel keeps the window open, and unsaved changes stay in the fields.
                    e.Cancel = true;
                    break;
            }
        }

        /// <summary>
        /// Registres de langue proposés quand la liste est vide, pour ne
        /// pas laisser une liste vide lors d'une première saisie.
        /// </summary>
        private static readonly ElementCombo[] SecoursRegistre =
        [
            new("PROFESSIONNEL", "Professionnel"),
            new("PERSONNEL", "Personnel"),
        ];

        /// <summary>Une ligne de la liste des missions liées au contact.</summary>
        private sealed class LigneMission
        {
            /// <summary>
            /// Property names must match the DataPropertyName values given in
            /// ConstruireUtilisations; renaming one leaves its column empty.
            /// </summary>
            public LigneMission(Mission mission)
            {
                IdMission = mission.IdMission;
                Libelle = mission.Libelle;
                Statut = mission.StatutLibelle;
                Lieu = mission.LieuPrincipal;
                // Dates are formatted with the short-date pattern "d".
                DateSaisie = OutilsDate.VersChaine(mission.DateSaisie, "d");
            }

            public long IdMission { get; }

            public string Libelle { get; }

            public string Statut { get; }

            public string Lieu { get; }

            public string DateSaisie { get; }
        }

        /// <summary>Une ligne de la liste des évènements du contact.</summary>
        private sealed class LigneEvenement
        {
            /// <summary>
            /// IdMission is kept for the double-click but has no column of its own; the other
            /// properties feed the four event columns by name.
            /// </summary>
            public LigneEvenement(Evenement evenement)
            {
                IdMission = evenement.IdMission;
                Date = OutilsDate.VersChaine(evenement.EventDate, "d");
                Heure = evenement.HeureLibelle;
                Action = evenement.ActionLibelle;
                Mission = evenement.MissionLibelle;
            }

            public long IdMission { get; }

            public string Date { get; }

            public string Heure { get; }

            public string Action { get; }

            public string Mission { get; }
        }
    }
}

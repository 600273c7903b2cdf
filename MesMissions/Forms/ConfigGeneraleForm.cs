/*
 * Builds the general settings window as a scrolling column of titled cards, with a single Validate
 * button in the action bar below. Every setting is a key under the CONFIG parameter type in the
 * parameter repository. On Load, Charger reads each key, uses a default when a key is absent,
 * fills the controls, and then calls AppliquerMessagerie to match the mail fields to the in-app
 * sending switch. Validate runs Valider; only if it passes does Enregistrer write back every key
 * Charger read, after which Configuration.Charger is called and the window closes. Numbers are
 * shown in the current culture but parsed and stored in the invariant culture, with commas
 * accepted as decimal separators.
 */
using System.Globalization;
using MesMissions.Controls;
using MesMissions.Core;
using MesMissions.Data;
using MesMissions.Ui;
using MesMissions.Ui.Controls;

namespace MesMissions.Forms
{
    /// <summary>
    /// Configuration générale : grands titres, groupes libres et un seul bouton d'action.
    /// </summary>
    public class ConfigGeneraleForm : Form
    {
        /// <summary>
        /// Parameter type shared by every read and write in this form: each setting is a code under
        /// this single type.
        /// </summary>
        private const string TypeParam = "CONFIG";
        /// <summary>
        /// Width of the left column in the mail card. Two 380-pixel fields laid out by Ligne end at
        /// 380 + 10 + 380 = 770, so they fit inside it.
        /// </summary>
        private const int LargeurReglages = 780;

        /// <summary>
        /// Charger reads through this repository instance and Enregistrer writes through it.
        /// </summary>
        private readonly ParametreRepository _parametres = new();

        // Général
        private readonly ChampListe _premiereFenetre = new() { Libelle = "Première fenêtre au lancement" };
        private readonly HtmlEditor _missionCommentaire = new();
        /// <summary>
        /// Read-only on screen: its text changes only through the compose dialog or Charger.
        /// </summary>
        private readonly ChampTexte _missionTitre = new() { Libelle = "Titre affiché d'une mission" };
        /// <summary>
        /// The right-aligned numeric fields hold free text. Nombre parses them when validating and
        /// saving, and anything unparseable counts as 0.
        /// </summary>
        private readonly ChampTexte _tjmDefaut = new() { Libelle = "TJM par défaut", AligneADroite = true };
        private readonly ChampTexte _tjmMinimum = new() { Libelle = "TJM minimum", AligneADroite = true };
        private readonly ChampTexte _remoteIj = new() { Libelle = "Télétravail : indemnité journalière", AligneADroite = true };
        /// <summary>
        /// Entered as a percentage but stored as a fraction: typing 50 saves 0.5.
        /// </summary>
        private readonly ChampTexte _tauxRevenu = new() { Libelle = "Taux de revenu sur C.A. (%)", AligneADroite = true };
        private readonly ChampTexte _eventAlerteJours = new() { Libelle = "Alerte sur dernier évènement (jours)", AligneADroite = true };
        private readonly ChampTexte _alerteRemote = new() { Libelle = "Alerte si télétravail inférieur à (%)", AligneADroite = true };
        /// <summary>
        /// Its choices are filled from DelaisToast in Charger, not here.
        /// </summary>
        private readonly ChampListe _delaiToast = new() { Libelle = "Durée des notifications" };
        private readonly ChampTexte _bonusRemote = new() { Libelle = "Bonus si télétravail supérieur ou égal à (%)", AligneADroite = true };

        private readonly ChampTexte _monAdresse = new()
        {
            Libelle = "Mon adresse pour Google Maps",
            MultiLignes = true
        };

        // Case à cocher par tuile masquable, cochée = affichée.
        private readonly Dictionary<TuileTdb, CheckBox> _tuilesTdb = new();

        // Sécurité
        private readonly CheckBox _verrouillageAutoSession = new()
        {
            Text = "Verrouiller l'application quand la session Windows se verrouille",
            AutoSize = true
        };

        // Google
        private readonly ChampTexte _googleEmail = new() { Libelle = "Adresse mail" };
        private readonly ChampTexte _googleCalendrier = new() { Libelle = "Nom du calendrier à utiliser" };
        private readonly ChampTexte _googleClientId = new() { Libelle = "ID client" };
        /// <summary>
        /// Masked like a password. The four Google values are written back exactly as typed,
        /// without the trimming the mail fields get.
        /// </summary>
        private readonly ChampTexte _googleClientSecret = new() { Libelle = "Code secret client", MotDePasse = true };

        // Messagerie
        private readonly CheckBox _mailInterne = new()
        {
            Text = "Envoyer les messages depuis l'application",
            AutoSize = true
        };
        /// <summary>
        /// These mail fields are enabled only while _mailInterne is checked; see
        /// AppliquerMessagerie.
        /// </summary>
        private readonly ChampTexte _mailServeur = new() { Libelle = "Serveur SMTP" };
        /// <summary>
        /// Parsed as a decimal by Nombre and then cast to int, so text that does not parse becomes
        /// port 0.
        /// </summary>
        private readonly ChampTexte _mailPort = new() { Libelle = "Port", AligneADroite = true };
        private readonly CheckBox _mailTls = new() { Text = "Connexion chiffrée", AutoSize = true };
        private readonly ChampTexte _mailUtilisateur = new() { Libelle = "Identifiant" };
        /// <summary>
        /// Saved and passed to the connection test as typed, with no trimming.
        /// </summary>
        private readonly ChampTexte _mailMotDePasse = new() { Libelle = "Mot de passe", MotDePasse = true };
        private readonly ChampTexte _mailExpediteur = new() { Libelle = "Adresse d'expéditeur" };
        private readonly ChampTexte _mailNom = new() { Libelle = "Nom affiché" };
        /// <summary>
        /// When sending is off, the signature is made read-only rather than disabled.
        /// </summary>
        private readonly HtmlEditor _mailSignature = new();
        private readonly CheckBox _mailCopieCachee = new() { Text = "Envoyer une copie cachée", AutoSize = true };
        /// <summary>
        /// Enabled only when both the sending switch and the blind-copy box are checked. It is
        /// moved to the right of its checkbox by AlignerAdresseCopie.
        /// </summary>
        private readonly ChampTexte _mailAdresseCopieCachee = new()
        {
            Libelle = "Adresse copie cachée",
            Indication = "Adresse expéditeur par défaut"
        };
        /// <summary>
        /// Its enabled state follows _mailInterne, both in AppliquerMessagerie and after a test
        /// finishes.
        /// </summary>
        private readonly BoutonMaterial _mailTester = new()
        {
            Text = "Tester la connexion",
            Variante = VarianteBouton.Contour
        };

        /// <summary>
        /// Working-hours block: Charger fills it through Definir, Valider checks it, and
        /// Enregistrer reads it back through Valeur.
        /// </summary>
        private readonly BlocPointage _pointage = new();
        /// <summary>
        /// Scrolling body holding every card; the Shown handler also uses it to reset the scroll
        /// position.
        /// </summary>
        private readonly Panel _corps = new();

        /// <summary>
        /// The body is added before the action bar. The bar, added last, is docked first, so the
        /// Fill body takes only the space the bar leaves.
        /// </summary>
        public ConfigGeneraleForm()
        {
            Text = "Configuration générale";
            Width = 1300;
            Height = 760;
            MinimumSize = new Size(1120, 560);
            StartPosition = FormStartPosition.CenterParent;
            Controls.Add(ConstruireCorps());
            Controls.Add(ConstruireBarreActions());
            MenuIa.Poser(_missionCommentaire, this);
            // The theme is applied once the body and bar exist, so every control built above is
            // already in the tree.
            Theme.Appliquer(this);

            // Values are loaded on Load rather than here, so every control and the tile dictionary
            // already exist when Charger indexes them.
            Load += (_, _) => Charger();
            // Resets the body to its top once visible, so the window opens on the topmost card,
            // Démarrage.
            Shown += (_, _) => _corps.AutoScrollPosition = Point.Empty;
        }

        private Control ConstruireCorps()
        {
            _corps.Dock = DockStyle.Fill;
            _corps.AutoScroll = true;
            _corps.Padding = new Padding(10);
            // With Dock Top, a later-added control sits higher, so this list reads bottom to top:
            // Démarrage appears first on screen and Pointage last.
            Control[] sections =
            {
                ConstruirePointage(),
                ConstruireMessagerie(),
                ConstruireGoogle(),
                ConstruireSecurite(),
                ConstruireCartographie(),
                ConstruireTableauBord(),
                ConstruireAffichage(),
                ConstruireMonetaire(),
                ConstruireMissions(),
                ConstruireDemarrage()
            };
            foreach (Control section in sections)
            {
                _corps.Controls.Add(section);
            }
            return _corps;
        }

        /// <summary>
        /// Adds 6 pixels to the requested height, so NouvelleCarte("Missions", 360) gives a
        /// 366-pixel card.
        /// </summary>
        private static Carte NouvelleCarte(string titre, int hauteur) =>
            new() { Titre = titre, Dock = DockStyle.Top, Height = hauteur + 6 };

        /// <summary>
        /// Lays fields left to right with a 10-pixel gap, each 10 pixels shorter than the row.
        /// Ligne(60, (a, 180), (b, 180), (c, 260)) places a at x 0, b at 190 and c at 380, all 50
        /// pixels tall.
        /// </summary>
        private static Control Ligne(int hauteur, params (Control champ, int largeur)[] champs)
        {
            Panel ligne = new() { Dock = DockStyle.Top, Height = hauteur };
            int x = 0;
            foreach ((Control champ, int largeur) in champs)
            {
                champ.SetBounds(x, 0, largeur, hauteur - 10);
                ligne.Controls.Add(champ);
                x += largeur + 10;
            }
            return ligne;
        }

        private Control ConstruireMissions()
        {
            Carte carte = NouvelleCarte("Missions", 360);
            // Lists the markers TitreMission recognises, separated by spaces, for the help label
            // below.
            string marqueurs = string.Join(" ", TitreMission.Marqueurs.Select(marqueur => marqueur.Marqueur));
            Label aide = new()
            {
                Dock = DockStyle.Bottom,
                Height = 58,
                AutoSize = false,
                Text = "Marqueurs disponibles dans le titre : " + marqueurs
            };
            BoutonMaterial composer = new() { Text = "Composer…", Variante = VarianteBouton.Contour };
            composer.Click += (_, _) => ComposerTitre();
            // The tooltip object is not kept; it lives only to carry this one hint.
            new ToolTip().SetToolTip(composer, "Composer le titre à partir des éléments d'une mission");

            // Le bouton se cale à droite du champ : il ne vole jamais sa place au texte.
            Panel ligneTitre = new() { Dock = DockStyle.Bottom, Height = 50 };
            // Re-places the button and field on each resize so the button stays pinned to the
            // right edge.
            ligneTitre.Resize += (_, _) => PlacerComposer(ligneTitre, _missionTitre, composer);
            _missionTitre.LectureSeule = true;
            ligneTitre.Controls.Add(_missionTitre);
            ligneTitre.Controls.Add(composer);
            // Initial placement, since no Resize has fired yet at this point.
            PlacerComposer(ligneTitre, _missionTitre, composer);
            Label libelleCommentaire = new()
            {
                Text = "Commentaires par défaut d'une nouvelle mission",
                Dock = DockStyle.Top,
                Height = 22
            };
            _missionCommentaire.Dock = DockStyle.Fill;
            // The Fill editor is added first, so it is docked last. Docking order then gives, top
            // to bottom: the comment label, the editor, the marker help, and the title row.
            carte.Controls.Add(_missionCommentaire);
            carte.Controls.Add(aide);
            carte.Controls.Add(ligneTitre);
            carte.Controls.Add(libelleCommentaire);
            return carte;
        }

        /// <summary>
        /// The button is at least 96 pixels wide, sits flush right at y 16 and is 34 tall; the
        /// field then takes the width up to 10 pixels before it. Example: a 500-pixel row with a
        /// 120-pixel button puts the button at x 380 and makes the field 370 wide. In a row
        /// narrower than the button, both widths clamp at 0.
        /// </summary>
        private static void PlacerComposer(Control ligne, Control champ, Control bouton)
        {
            int largeur = Math.Max(96, bouton.PreferredSize.Width);
            bouton.SetBounds(Math.Max(0, ligne.ClientSize.Width - largeur), 16, largeur, 34);
            champ.SetBounds(0, 0, Math.Max(0, bouton.Left - 10), 50);
        }

        // Le champ reste en lecture seule : le titre ne se tape pas, il se compose.
        private void ComposerTitre()
        {
            // The dialog starts from the current title pattern and is disposed on exit whatever
            // the result.
            using (ConfigTitreMissionForm dialogue = new(_missionTitre.Texte))
            {
                if (dialogue.ShowDialog(this) == DialogResult.OK)
                {
                    string modele = dialogue.Modele;
                    // Cancelling or a null Modele leaves the title unchanged.
                    if (modele != null)
                    {
                        _missionTitre.Texte = modele;
                    }
                }
            }
        }

        private Control ConstruireDemarrage()
        {
            // Passing Carte.Hauteur minus 6 cancels the +6 in NouvelleCarte, so the card ends up
            // exactly Carte.Hauteur tall.
            Carte carte = NouvelleCarte("Démarrage", Carte.Hauteur("Démarrage", 60) - 6);
            carte.Controls.Add(Ligne(60, (_premiereFenetre, 340)));

            return carte;
        }

        private Control ConstruireMonetaire()
        {
            Carte carte = NouvelleCarte("Monétaire", 190);
            carte.Controls.Add(Ligne(60, (_tauxRevenu, 220)));
            // Added after the rate row, so it is docked higher: the three daily-rate fields appear
            // above the revenue rate.
            carte.Controls.Add(Ligne(60, (_tjmDefaut, 180), (_tjmMinimum, 180), (_remoteIj, 260)));

            return carte;
        }

        private Control ConstruireAffichage()
        {
            Carte carte = NouvelleCarte("Affichage", 250);
            // The toast-duration row is added first, so it ends up lowest; the last-event alert
            // row is at the top.
            carte.Controls.Add(Ligne(60, (_delaiToast, 300)));
            carte.Controls.Add(Ligne(60, (_alerteRemote, 300), (_bonusRemote, 340)));
            carte.Controls.Add(Ligne(60, (_eventAlerteJours, 300)));

            return carte;
        }

        private Control ConstruireTableauBord()
        {
            // The height grows by 28 per hideable tile, one per checkbox: five tiles give 96 + 140
            // = 236, then 242 after NouvelleCarte adds 6.
            Carte carte = NouvelleCarte("Tableau de bord", 96 + (TuilesTableauBord.Masquables.Length * 28));
            Label aide = new()
            {
                Dock = DockStyle.Top,
                Height = 40,
                AutoSize = false,
                Text = "Tuiles à montrer sur le menu. Celles qui donnent le seul accès à un écran "
                       + "ne se masquent pas et ne sont pas proposées ici."
            };
            // Dock Top empile dans l'ordre inverse : on ajoute de la fin pour garder l'ordre affiché.
            foreach (TuilesTableauBord.Reglable reglable in Enumerable.Reverse(TuilesTableauBord.Masquables))
            {
                CheckBox caseACocher = new()
                {
                    Text = reglable.Libelle,
                    AutoSize = false,
                    Dock = DockStyle.Top,
                    Height = 28
                };
                // Keyed by tile so Charger and Enregistrer can find each checkbox from the same
                // Masquables list; a repeated tile would keep only the last checkbox.
                _tuilesTdb[reglable.Tuile] = caseACocher;
                carte.Controls.Add(caseACocher);
            }
            // Added last, so it is docked first and sits above the checkboxes.
            carte.Controls.Add(aide);
            return carte;
        }

        private Control ConstruireCartographie()
        {
            Carte carte = NouvelleCarte("Cartographie", 180);
            // The multi-line address field fills the whole card.
            _monAdresse.Dock = DockStyle.Fill;
            carte.Controls.Add(_monAdresse);

            return carte;
        }

        private Control ConstruireSecurite()
        {
            Carte carte = NouvelleCarte("Sécurité", 240);
            Label aide = new()
            {
                Dock = DockStyle.Top,
                Height = 62,
                AutoSize = false,
                Text = "L'application n'a qu'un seul code : celui qui chiffre la base. Il est demandé "
                       + "à l'ouverture, et de nouveau après un verrouillage."
            };
            // The docking order puts the help text on top, this checkbox below it, and the button
            // row at the bottom.
            _verrouillageAutoSession.Dock = DockStyle.Top;
            _verrouillageAutoSession.Height = 36;
            FlowLayoutPanel ligneCode = new() { Dock = DockStyle.Top, Height = 56 };
            BoutonMaterial changer = new()
            {
                Text = "Modifier le code d'accès…",
                Variante = VarianteBouton.Contour
            };
            // Changing the code happens entirely in its own dialog; this form saves nothing for
            // it.
            changer.Click += (_, _) => ModifierCodeAcces();
            ligneCode.Controls.Add(changer);
            carte.Controls.Add(ligneCode);
            carte.Controls.Add(_verrouillageAutoSession);
            carte.Controls.Add(aide);

            return carte;
        }

        private void ModifierCodeAcces()
        {
            using (ChangementCodeForm dialogue = new())
            {
                dialogue.ShowDialog(this);
            }
        }

        private Control ConstruireMessagerie()
        {
            // Heights of the top switch row and the bottom test row; both also feed the card
            // height below.
            int hauteurMasquee = 44;
            int hauteurBoutons = 44;
            // Content height passed to Carte.Hauteur is 44 + 240 + 44 = 328; the card does not go
            // through NouvelleCarte, so no 6 pixels are added.
            Carte carte = new()
            {
                Titre = "Messagerie",
                Dock = DockStyle.Top,
                Height = Carte.Hauteur("Messagerie", hauteurMasquee + 240 + hauteurBoutons)
            };

            Panel ligneActif = new() { Dock = DockStyle.Top, Height = hauteurMasquee };
            _mailInterne.Location = new Point(0, 6);
            ligneActif.Controls.Add(_mailInterne);

            Panel ligneServeur = new() { Dock = DockStyle.Top, Height = 60 };
            _mailServeur.SetBounds(0, 0, 380, 50);
            _mailPort.SetBounds(396, 0, 100, 50);
            // Placed 16 pixels right of the port field, which ends at 396 + 100 = 496.
            _mailTls.Location = new Point(512, 24);
            ligneServeur.Controls.AddRange(new Control[] { _mailServeur, _mailPort, _mailTls });

            Panel ligneTest = new() { Dock = DockStyle.Top, Height = hauteurBoutons };
            _mailTester.Location = new Point(0, 0);
            _mailTester.Click += (_, _) => TesterMessagerie();
            ligneTest.Controls.Add(_mailTester);

            Panel ligneCopie = new() { Dock = DockStyle.Top, Height = 60 };
            _mailCopieCachee.Location = new Point(0, 24);
            // The field starts at x 0, on top of the checkbox, until AlignerAdresseCopie moves it
            // right.
            _mailAdresseCopieCachee.SetBounds(0, 0, 380, 50);
            ligneCopie.Controls.AddRange(new Control[] { _mailCopieCachee, _mailAdresseCopieCachee });
            // Propose au plus juste, quelle que soit la mise en page du moment.
            ligneCopie.Layout += (_, _) => AlignerAdresseCopie();
            // First alignment, before any Layout event has fired.
            AlignerAdresseCopie();

            // Le coupe-circuit reste visible quand le champ est grisé : il dit pourquoi tout est grisé.
            Panel champs = new() { Dock = DockStyle.Left, Width = LargeurReglages };
            // Rows are added bottom first: from the top, the panel shows the switch, server and
            // port, credentials, sender, blind copy, and finally the test button.
            champs.Controls.Add(ligneTest);
            champs.Controls.Add(ligneCopie);
            champs.Controls.Add(Ligne(60, (_mailExpediteur, 380), (_mailNom, 380)));
            champs.Controls.Add(Ligne(60, (_mailUtilisateur, 380), (_mailMotDePasse, 380)));
            champs.Controls.Add(ligneServeur);
            champs.Controls.Add(ligneActif);

            // The Fill signature is added before the Left field column, so the column docks first
            // and the signature takes the width remaining on the right.
            carte.Controls.Add(ConstruireSignature());
            carte.Controls.Add(champs);

            // These handlers go on after the build. The explicit AppliquerMessagerie at the end of
            // Charger still matters, because CheckedChanged does not fire when loading leaves a
            // box unchanged.
            _mailInterne.CheckedChanged += (_, _) => AppliquerMessagerie();
            _mailCopieCachee.CheckedChanged += (_, _) => AppliquerMessagerie();
            return carte;
        }

        /// <summary>
        /// The frame is added before its Top label, so the label docks first and sits above the
        /// editor; the left padding keeps the editor 10 pixels away from the field column.
        /// </summary>
        private Control ConstruireSignature()
        {
            Panel bloc = new()
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(10, 0, 0, 10)
            };
            _mailSignature.Dock = DockStyle.Fill;
            MenuIa.Poser(_mailSignature, this);
            CadreEditeur cadre = new() { Dock = DockStyle.Fill };
            cadre.Controls.Add(_mailSignature);
            Label libelle = new()
            {
                Dock = DockStyle.Top,
                Height = 16,
                AutoSize = false,
                Text = "Signature",
                Font = Typographie.Libelle,
                ForeColor = Theme.Couleurs.SurSurfaceAttenue
            };
            bloc.Controls.Add(cadre);
            bloc.Controls.Add(libelle);
            return bloc;
        }

        // Teste les réglages du formulaire, pas ceux déjà enregistrés.
        private void TesterMessagerie()
        {
            // Reads the values currently on screen, so unsaved edits can be tried before
            // validating.
            ReglagesMail reglages = ReglagesSaisis();
            // TestSmtp.Essayer is called synchronously on the UI thread, so the button is disabled
            // and the wait cursor shown until it returns.
            Cursor = Cursors.WaitCursor;
            _mailTester.Enabled = false;
            try
            {
                TestSmtp.Resultat resultat = TestSmtp.Essayer(reglages);
                MessageBox.Show(resultat.Message, "Messagerie",
                    MessageBoxButtons.OK,
                    resultat.Reussi ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
            }
            finally
            {
                // Restores the button according to the sending switch rather than simply
                // re-enabling it, and also runs if the test throws.
                _mailTester.Enabled = _mailInterne.Checked;
                Cursor = Cursors.Default;
            }
        }

        /// <summary>
        /// Trims every text except the password, and the port goes through Nombre, so unreadable
        /// text yields port 0. Arguments are passed by position and must keep ReglagesMail's order.
        /// </summary>
        private ReglagesMail ReglagesSaisis()
        {
            return new ReglagesMail(
                _mailServeur.Texte.Trim(),
                (int)Nombre(_mailPort.Texte),
                _mailTls.Checked,
                _mailUtilisateur.Texte.Trim(),
                _mailMotDePasse.Texte,
                _mailExpediteur.Texte.Trim(),
                _mailNom.Texte.Trim(),
                _mailCopieCachee.Checked,
                _mailAdresseCopieCachee.Texte.Trim());
        }

        /// <summary>
        /// Applies the sending switch to every mail control. For example, sending on but blind copy
        /// off enables the other mail fields but leaves the blind-copy address disabled.
        /// </summary>
        private void AppliquerMessagerie()
        {
            bool actif = _mailInterne.Checked;
            foreach (ChampTexte champ in ChampsMessagerie)
            {
                champ.Enabled = actif;
            }
            _mailTls.Enabled = actif;
            _mailCopieCachee.Enabled = actif;
            _mailTester.Enabled = actif;
            _mailAdresseCopieCachee.Enabled = actif && _mailCopieCachee.Checked;
            _mailSignature.LectureSeule = !actif;
        }

        /// <summary>
        /// A new array is built on each access and lists only the text fields; the checkboxes, test
        /// button and signature are handled one by one in AppliquerMessagerie.
        /// </summary>
        private ChampTexte[] ChampsMessagerie => new[]
        {
            _mailServeur, _mailPort, _mailUtilisateur, _mailMotDePasse, _mailExpediteur, _mailNom
        };

        private Control ConstruireGoogle()
        {
            Carte carte = NouvelleCarte("Calendrier Google (OAuth 2)", 230);
            // Added first, so the client ID and secret row sits below the address and calendar
            // row.
            carte.Controls.Add(Ligne(60, (_googleClientId, 380), (_googleClientSecret, 380)));
            carte.Controls.Add(Ligne(60, (_googleEmail, 380), (_googleCalendrier, 380)));

            return carte;
        }

        private Control ConstruirePointage()
        {
            // Built directly rather than through NouvelleCarte, so no 6 pixels are added to the
            // Carte.Hauteur result.
            Carte carte = new()
            {
                Titre = "Pointage",
                Dock = DockStyle.Top,
                Height = Carte.Hauteur("Pointage", 146)
            };
            _pointage.Dock = DockStyle.Top;
            carte.Controls.Add(_pointage);
            return carte;
        }

        private Control ConstruireBarreActions()
        {
            BoutonMaterial valider = new() { Text = "Valider", Variante = VarianteBouton.Rempli };
            valider.Click += (_, _) => ValiderEtFermer();
            // BoutonsEcran.BarreFiche builds the bar around this single Validate button.
            return BoutonsEcran.BarreFiche(this, valider);
        }

        private void Charger()
        {
            // A first entry with an empty code, labelled <aucune>, allows no startup window to be
            // chosen; the stored code is trimmed before matching.
            List<ElementCombo> choix = new() { new ElementCombo("", "<aucune>") };
            choix.AddRange(PremieresFenetres.Instance.Valeurs
                .Select(valeur => new ElementCombo(valeur.Code, valeur.Libelle)));
            _premiereFenetre.Definir(choix);
            // Selects without raising the selection event, so loading does not trigger change
            // handlers.
            _premiereFenetre.SelectionnerSansEvenement(Lire("FENETRE_DEMARRAGE").Trim());
            _missionCommentaire.Html = Lire("MISSION_CMT");
            _missionTitre.Texte = Lire("MISSION_TITRE");
            // If the key exists, its stored invariant text is shown unchanged; only the default is
            // formatted in the current culture.
            _tjmDefaut.Texte = LireNombre("TJM_DEFAUT", 550m);
            _tjmMinimum.Texte = LireNombre("TJM_MINIMUM", 500m);
            _remoteIj.Texte = LireNombre("REMOTE_MONTANT_IJ", 0m);
            // A missing or unparseable rate falls back to 0.5. The stored fraction is shown as a
            // percentage with at most two decimals: 0.125 displays as 12.5, with the current
            // culture's separator.
            decimal taux = _parametres.Lire(TypeParam, "TAUX_REVENU", out long existeTaux) is var brutTaux
                           && existeTaux > 0
                           && decimal.TryParse(brutTaux.Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out decimal convertiTaux)
                ? convertiTaux
                : 0.5m;
            _tauxRevenu.Texte = (taux * 100m).ToString("0.##", CultureInfo.CurrentCulture);
            _delaiToast.Definir([.. DelaisToast.Valeurs
                .Select(valeur => new ElementCombo(valeur.Item1, valeur.Item2))]);
            // The stored delay is first mapped by DelaisToast.Retenu to a value the list can show,
            // then converted to its code for selection.
            _delaiToast.SelectionnerSansEvenement(DelaisToast.Code(DelaisToast.Retenu(Lire("TOAST_DELAI"))));
            _eventAlerteJours.Texte = LireNombre("EVENT_NBJ_MAX", 15m);
            _alerteRemote.Texte = LireNombre("REMOTE_NEGATIF", 0m);
            _bonusRemote.Texte = LireNombre("REMOTE_POSITIF", 0m);

            _monAdresse.Texte = Lire("MON_ADRESSE");

            _verrouillageAutoSession.Checked = _parametres.LireBooleen(TypeParam, "SECURITE_VERROU_AUTO", false);

            foreach (TuilesTableauBord.Reglable reglable in TuilesTableauBord.Masquables)
            {
                // Tiles default to shown. The indexer relies on ConstruireTableauBord having
                // already filled the dictionary from the same Masquables list.
                _tuilesTdb[reglable.Tuile].Checked = _parametres.LireBooleen(TypeParam, reglable.Cle, true);
            }

            _mailInterne.Checked = _parametres.LireBooleen(TypeParam, "MAIL_INTERNE", false);
            _mailServeur.Texte = Lire("MAIL_SERVEUR");
            // With no stored port, 587 is proposed.
            _mailPort.Texte = LireNombre("MAIL_PORT", 587m);
            _mailTls.Checked = _parametres.LireBooleen(TypeParam, "MAIL_TLS", true);
            _mailUtilisateur.Texte = Lire("MAIL_UTILISATEUR");
            _mailMotDePasse.Texte = Lire("MAIL_MOTDEPASSE");
            _mailExpediteur.Texte = Lire("MAIL_EXPEDITEUR");
            _mailNom.Texte = Lire("MAIL_NOM");
            _mailSignature.Html = Lire("MAIL_SIGNATURE");
            _mailCopieCachee.Checked = _parametres.LireBooleen(TypeParam, "MAIL_COPIE_CACHEE", false);
            _mailAdresseCopieCachee.Texte = Lire("MAIL_ADRESSE_COPIE_CACHEE");
            // Greys or enables the mail controls even when loading left both checkboxes unchanged.
            AppliquerMessagerie();

            _googleEmail.Texte = Lire("GOOGLE_EMAIL");
            _googleCalendrier.Texte = Lire("GOOGLE_CALENDRIER");
            _googleClientId.Texte = Lire("GOOGLE_CLT_ID");
            _googleClientSecret.Texte = Lire("GOOGLE_CLT_SECRET");
            // The three times and the lunch break fall back to ReglagesPointage.Defaut, while the
            // minimum and maximum fall back to 0.
            ReglagesPointage defaut = ReglagesPointage.Defaut;
            _pointage.Definir(new ReglagesPointage(
                LireHeure("POINTAGE_DUREE_J", defaut.DureeJournee),
                LireHeure("POINTAGE_HEURE_DEB", defaut.HeureDebut),
                LireHeure("POINTAGE_HEURE_FIN", defaut.HeureFin),
                (int)LireDecimal("POINTAGE_PAUSE_REPAS", defaut.PauseRepasMinutes),
                (int)LireDecimal("POINTAGE_MINI", 0m),
                (int)LireDecimal("POINTAGE_MAXI", 0m)));
        }

        /// <summary>
        /// Does not check whether the key exists; the repository returns whatever it holds for a
        /// missing code.
        /// </summary>
        private string Lire(string code) => _parametres.Lire(TypeParam, code);

        /// <summary>
        /// Returns the stored text without parsing it; parsing happens at save time through Nombre.
        /// </summary>
        private string LireNombre(string code, decimal defaut)
        {
            string brut = _parametres.Lire(TypeParam, code, out long existe);
            return existe > 0 ? brut : defaut.ToString(CultureInfo.CurrentCulture);
        }

        private TimeSpan LireHeure(string code, TimeSpan defaut)
        {
            string brut = _parametres.Lire(TypeParam, code, out long existe);
            // An existing value that AnalyserHeure cannot read (null) also falls back to the
            // default.
            return existe > 0 ? Configuration.AnalyserHeure(brut) ?? defaut : defaut;
        }

        private decimal LireDecimal(string code, decimal defaut)
        {
            string brut = _parametres.Lire(TypeParam, code, out long existe);
            // The value is parsed in the invariant culture after replacing commas with dots; a
            // missing or unparseable value returns the default.
            return existe > 0 && decimal.TryParse(brut.Replace(',', '.'), NumberStyles.Number,
                CultureInfo.InvariantCulture, out decimal valeur)
                ? valeur
                : defaut;
        }

        /// <summary>
        /// The window stays open when validation fails. Configuration.Charger is called only after
        /// everything has been written.
        /// </summary>
        private void ValiderEtFermer()
        {
            if (!Valider())
            {
                return;
            }
            Enregistrer();
            Configuration.Charger();
            Close();
        }

        private bool Valider()
        {
            // Clears earlier error marks on the numeric fields before checking again.
            foreach (ChampTexte champ in new[] { _tjmDefaut, _tjmMinimum, _remoteIj, _tauxRevenu,
                         _eventAlerteJours, _alerteRemote, _bonusRemote })
            {
                champ.Erreur = "";
                champ.Invalidate();
            }

            string erreurPointage = _pointage.Valider();
            // A non-empty message from the working-hours block stops validation before any other
            // check.
            if (erreurPointage.Length > 0)
            {
                MessageBox.Show(erreurPointage, "Configuration", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }

            // Mail checks apply only when sending from the application is on, and the first
            // failure stops validation.
            if (_mailInterne.Checked)
            {
                if (_mailServeur.Texte.Trim().Length == 0)
                {
                    return Refuser(_mailServeur, "Le serveur SMTP est obligatoire pour envoyer depuis l'application.");
                }
                int port = (int)Nombre(_mailPort.Texte);
                if (port is < 1 or > 65535)
                {
                    return Refuser(_mailPort, "Le port doit être compris entre 1 et 65535.");
                }
                // Only checks for an @ sign in the sender address.
                if (!_mailExpediteur.Texte.Contains('@'))
                {
                    return Refuser(_mailExpediteur, "L'adresse d'expéditeur est obligatoire.");
                }
            }

            decimal alerte = Nombre(_alerteRemote.Texte);
            decimal bonus = Nombre(_bonusRemote.Texte);
            // Le seuil d'alerte doit rester sous le seuil de bonus, sinon les deux ne se départagent plus.
            return alerte <= 0m || bonus <= 0m || alerte <= bonus
                ? true
                : Refuser(_alerteRemote, "L'alerte télétravail ne peut pas être supérieure au bonus télétravail.");
        }

        /// <summary>
        /// Marks the field, focuses it and shows the message, then returns false so callers can
        /// return its result directly.
        /// </summary>
        private bool Refuser(ChampTexte champ, string message)
        {
            champ.Erreur = message;
            champ.Invalidate();
            champ.Focus();
            MessageBox.Show(message, "Configuration", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }

        /// <summary>
        /// Numbers are saved in the invariant culture and booleans as "1" or "0"; this runs only
        /// after Valider has passed.
        /// </summary>
        private void Enregistrer()
        {
            Ecrire("FENETRE_DEMARRAGE", _premiereFenetre.Code);
            Ecrire("MISSION_CMT", _missionCommentaire.Html);
            Ecrire("MISSION_TITRE", _missionTitre.Texte);
            Ecrire("TJM_DEFAUT", Nombre(_tjmDefaut.Texte));
            Ecrire("TJM_MINIMUM", Nombre(_tjmMinimum.Texte));
            Ecrire("REMOTE_MONTANT_IJ", Nombre(_remoteIj.Texte));
            // Converts the displayed percentage back to a fraction: 50 is stored as 0.5.
            Ecrire("TAUX_REVENU", Nombre(_tauxRevenu.Texte) / 100m);
            Ecrire("TOAST_DELAI", _delaiToast.Code);
            Ecrire("EVENT_NBJ_MAX", Nombre(_eventAlerteJours.Texte));
            Ecrire("REMOTE_NEGATIF", Nombre(_alerteRemote.Texte));
            Ecrire("REMOTE_POSITIF", Nombre(_bonusRemote.Texte));
            Ecrire("MON_ADRESSE", _monAdresse.Texte);
            Ecrire("SECURITE_VERROU_AUTO", _verrouillageAutoSession.Checked ? "1" : "0");
            foreach (TuilesTableauBord.Reglable reglable in TuilesTableauBord.Masquables)
            {
                Ecrire(reglable.Cle, _tuilesTdb[reglable.Tuile].Checked ? "1" : "0");
            }
            Ecrire("MAIL_INTERNE", _mailInterne.Checked ? "1" : "0");
            Ecrire("MAIL_SERVEUR", _mailServeur.Texte.Trim());
            Ecrire("MAIL_PORT", Nombre(_mailPort.Texte));
            Ecrire("MAIL_TLS", _mailTls.Checked ? "1" : "0");
            Ecrire("MAIL_UTILISATEUR", _mailUtilisateur.Texte.Trim());
            Ecrire("MAIL_MOTDEPASSE", _mailMotDePasse.Texte);
            Ecrire("MAIL_EXPEDITEUR", _mailExpediteur.Texte.Trim());
            Ecrire("MAIL_NOM", _mailNom.Texte.Trim());
            Ecrire("MAIL_SIGNATURE", _mailSignature.Html);
            Ecrire("MAIL_COPIE_CACHEE", _mailCopieCachee.Checked ? "1" : "0");
            Ecrire("MAIL_ADRESSE_COPIE_CACHEE", _mailAdresseCopieCachee.Texte.Trim());
            Ecrire("GOOGLE_EMAIL", _googleEmail.Texte);
            Ecrire("GOOGLE_CALENDRIER", _googleCalendrier.Texte);
            Ecrire("GOOGLE_CLT_ID", _googleClientId.Texte);
            Ecrire("GOOGLE_CLT_SECRET", _googleClientSecret.Texte);
            // Read after Valider has accepted the block, so the times saved here are the ones that
            // were checked.
            ReglagesPointage pointage = _pointage.Valeur;
            Ecrire("POINTAGE_DUREE_J", Configuration.FormaterHeure(pointage.DureeJournee));
            Ecrire("POINTAGE_HEURE_DEB", Configuration.FormaterHeure(pointage.HeureDebut));
            Ecrire("POINTAGE_HEURE_FIN", Configuration.FormaterHeure(pointage.HeureFin));
            // These integer minutes go through the decimal overload of Ecrire by implicit
            // conversion.
            Ecrire("POINTAGE_PAUSE_REPAS", pointage.PauseRepasMinutes);
            Ecrire("POINTAGE_MINI", pointage.MinutesMini);
            Ecrire("POINTAGE_MAXI", pointage.MinutesMaxi);
        }

        private void Ecrire(string code, string valeur) => _parametres.Ecrire(TypeParam, code, valeur);

        /// <summary>
        /// Formats in the invariant culture, so 12.5 is always stored with a dot, whatever the
        /// user's culture.
        /// </summary>
        private void Ecrire(string code, decimal valeur) =>
            _parametres.Ecrire(TypeParam, code, valeur.ToString(CultureInfo.InvariantCulture));

        /// <summary>
        /// Turns commas into dots, then parses in the invariant culture: "12,5" gives 12.5, while
        /// empty or unreadable text gives 0.
        /// </summary>
        private static decimal Nombre(string texte) =>
            decimal.TryParse(texte.Replace(',', '.'), NumberStyles.Number,
                CultureInfo.InvariantCulture, out decimal valeur)
                ? valeur
                : 0m;

        // L'adresse se place juste à droite de la case à cocher.
        private void AlignerAdresseCopie()
        {
            // Places the address 20 pixels right of the checkbox, and assigns Left only when it
            // differs, so the Layout handler that calls this does not set it again needlessly.
            int depart = _mailCopieCachee.Right + 20;
            if (_mailAdresseCopieCachee.Left != depart)
            {
                _mailAdresseCopieCachee.Left = depart;
            }
        }
    }
}

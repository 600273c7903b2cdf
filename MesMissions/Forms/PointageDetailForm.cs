/*
 * Edits one time entry in a dialog. On Load it fills the mission list and then either loads the
 * stored entry or proposes defaults for a new one. Field handlers keep the duration label, the
 * non-billed box and the hours-origin label in step, and they set a shared dirty flag. The
 * proposed hours and remote-work state stop being overwritten once the user touches them. Composer
 * turns the fields into a Pointage, which Appliquer checks against the entry rules and its monthly
 * recap before saving. Closing with unsaved changes asks whether to save.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using MesMissions.Core;
using MesMissions.Data;
using MesMissions.Models;
using MesMissions.Ui;
using MesMissions.Ui.Controls;

namespace MesMissions.Forms;

// Saisie d'un pointage : sa mission, son interval d'heures et sa pause repas.
public class PointageDetailForm : Form
{
  /// <summary>
  /// Holds 0 for a new entry; after a successful save Appliquer replaces it with the id returned by
  /// the repository, so Composer sends that id on later saves.
  /// </summary>
  private long _idPointage;
  private long _idRecapMois; // récapitulatif auquel est rattaché le pointage, s'il l'est un jour
  /// <summary>
  /// Dirty flag: set by the field handlers and by a colour choice, and cleared at the end of
  /// loading and after each save. FormClosing only prompts while it is true.
  /// </summary>
  private bool _modificationEnCours;
  private const int CotePastille = 30; // côté, pixels d'écran, de la carrée de couleur
  private readonly DateTime _dateParDefaut;
  private readonly PointageRepository _depot = new();
  private readonly MissionRepository _depotMissions = new();
  private readonly RecapMoisRepository _depotRecaps = new();
  private readonly ChampTexte _libelle = new() { Libelle = "Libellé" };
  private readonly ChampListe _mission = new() { Libelle = "Mission" };
  private readonly ChampDate _date = new() { Libelle = "Date" };
  private readonly ChampHeure _heureDebut = new() { Libelle = "Heure de début" };
  private readonly ChampHeure _heureFin = new() { Libelle = "Heure de fin" };
  private readonly ChampTexte _pause = new() { Libelle = "Pause repas (min)", AligneADroite = true };
  private readonly Label _duree = new();
  private readonly CheckBox _valide = new() { Text = "Validé", AutoSize = true };
  private readonly CheckBox _teletravail = new() { Text = "Télétravail", AutoSize = true };
  private readonly CheckBox _nonFacture = new() { Text = "Non facturé", AutoSize = true };
  private readonly CheckBox _couleurSpecifique = new() { Text = "Couleur spécifique", AutoSize = true };
  private readonly PastilleCouleur _pastilleCouleur = new() { Size = new Size(CotePastille, CotePastille) };
  /// <summary>
  /// HTML colour string for the agenda. It is emptied when the box is unchecked, and Composer
  /// writes it to the entry only while the box is checked.
  /// </summary>
  private string _couleur = "";
  private readonly ChampTexte _commentaire = new() { Libelle = "Commentaire", MultiLignes = true };
  private readonly ChampTexte _commentaireInterne = new() { Libelle = "Commentaire interne", MultiLignes = true };
  private readonly Label _recap = new();
  private readonly Label _origineHoraires = new();
  /// <summary>
  /// Hour fields edited since they last lost focus. Their Leave handler removes them and
  /// recalculates the lunch break only when the removal succeeds, so leaving an untouched field
  /// does nothing.
  /// </summary>
  private readonly HashSet<ChampHeure> _horairesRetouches = [];
  private readonly long _idMissionParDefaut; // pointage neuf lancé depuis la mission en cours
  private readonly string? _libellePrevision; // prévision dont on saisit le pointage
  private bool _horairesSaisis; // l'utilisateur a touché aux horaires : on ne les propose plus
  private bool _teletravailChoisi; // idem pour le télétravail

  /// <summary>
  /// Stays 0 until a save succeeds. The closing handler uses it to return OK even if the user later
  /// discards further changes.
  /// </summary>
  public long IdPointageEnregistre { get; private set; }

  public PointageDetailForm(long idPointage = 0, DateTime? dateParDefaut = null,
                            long idMissionParDefaut = 0, string? libellePrevision = null)
  {
    _idPointage = idPointage;
    _dateParDefaut = dateParDefaut ?? DateTime.Today;
    _idMissionParDefaut = idMissionParDefaut;
    _libellePrevision = libellePrevision;
    Text = idPointage > 0 ? "Détail d'un pointage" : "Nouveau pointage";
    Width = 900;
    Height = 880; // la barre d'actions se voit sans défilement
    MinimumSize = new Size(820, 760); // tout le formulaire reste atteignable
    StartPosition = FormStartPosition.CenterParent;
    Controls.Add(ConstruireCorps());
    Controls.Add(ConstruireBarreActions());
    Theme.Appliquer(this);
    // ChargerListes must run first, because ChargerPointage looks in the mission list to decide
    // whether the default mission can be selected.
    Load += (_, _) => { ChargerListes(); ChargerPointage(); };
    FormClosing += PointageDetailForm_FormClosing;
    Shown += (_, _) => PlacerLeCurseur();
  }

  // Au curseur dans le champ où il faudra taper : un pointage neuf réutilise
  // le libellé de sa prévision et tombe aussitôt sur ses horaires.
  private void PlacerLeCurseur()
  {
    // For a new entry, the label is only filled before Shown when a forecast label was passed to
    // the constructor.
    if (_idPointage == 0 && _libelle.Texte.Length > 0)
    {
      _heureDebut.Focus();
      return;
    }

    _libelle.Focus();
  }

  /// <summary>
  /// Docked controls lay out in reverse order of addition, so the header card added last ends up on
  /// top, followed by the hours and colour cards. The Fill comments card then takes the remaining
  /// height.
  /// </summary>
  private Control ConstruireCorps() => new Panel
  {
    Dock = DockStyle.Fill,
    Padding = new Padding(10),
    Controls = { ConstruireCommentaires(), ConstruireCouleur(), ConstruireHoraires(), ConstruireEnTete() }
  };

  private const int HauteurLigne = 60;
  private const int ColonneDroite = 436;
  private const int LargeurDroiteMini = 240;

  /// <summary>
  /// Fills the row minus the left column, never narrower than 240 pixels. For example, a row 900
  /// pixels wide gives 900 - 436 = 464.
  /// </summary>
  private static void EtirerADroite(Control controle, Control ligne)
    => controle.Width = Math.Max(LargeurDroiteMini, ligne.ClientSize.Width - ColonneDroite);

  // Le récapitulatif du mois et les cases à cocher courent le long d'une même
  // ligne.
  private Control ConstruireEnTete()
  {
    // Two 60-pixel rows; premiere is added after seconde so that it docks above it.
    var carte = NouvelleCarte("Journée", HauteurLigne * 2);

    var premiere = new Panel { Dock = DockStyle.Top, Height = HauteurLigne };
    _libelle.SetBounds(0, 0, 420, 50);
    _mission.SetBounds(ColonneDroite, 0, 380, 50);
    premiere.Controls.AddRange([_libelle, _mission]);
    premiere.SizeChanged += (_, _) => EtirerADroite(_mission, premiere);

    var seconde = new Panel { Dock = DockStyle.Top, Height = HauteurLigne };
    _date.SetBounds(0, 0, 180, 50);
    _valide.Location = new Point(200, 24);
    _teletravail.Location = new Point(300, 24);
    _recap.SetBounds(ColonneDroite, 16, 380, 44);
    _recap.AutoSize = false;
    _recap.Font = Typographie.Libelle;
    _recap.TextAlign = ContentAlignment.TopLeft;
    seconde.Controls.AddRange([_date, _valide, _teletravail, _recap, _nonFacture]);
    new ToolTip().SetToolTip(_nonFacture, "Temps passé mais pas facturé : il ne compte ni dans le CA, ni dans les totaux du récapitulatif.");
    // The non-billed box hugs the right edge, so it is placed again whenever the row or the
    // auto-sized box changes size.
    seconde.SizeChanged += (_, _) => PlacerNonFacture(seconde);
    _nonFacture.SizeChanged += (_, _) => PlacerNonFacture(seconde);

    carte.Controls.Add(seconde);
    carte.Controls.Add(premiere);
    return carte;
  }

  // Le temps se facture d'une mission et à ses tarifs : sans mission, la case est désactivée et décochée.
  private void AccorderNonFacture()
  {
    // A code of "0", or any code that is not a number, counts as no mission. The method runs after
    // loading and on every mission change.
    bool avecMission = long.TryParse(_mission.Code, out long id) && id > 0;
    _nonFacture.Enabled = avecMission;
    if (!avecMission)
    {
      _nonFacture.Checked = false;
    }
  }

  private void PlacerNonFacture(Control ligne)
  {
    // For example, with a row 816 pixels wide and a box 100 wide, the box goes to x 716 and the
    // recap label gets 716 - 10 - 436 = 270 pixels, floored at 0.
    _nonFacture.Location = new Point(ligne.ClientSize.Width - _nonFacture.Width, 24);
    _recap.Width = Math.Max(0, _nonFacture.Left - 10 - ColonneDroite);
  }

  private Control ConstruireCouleur()
  {
    var carte = NouvelleCarte("Agenda", 34);
    var seconde = new Panel { Dock = DockStyle.Top, Height = 34 };
    _couleurSpecifique.SizeChanged += (_, _) => PlacerLaCouleur();
    PlacerLaCouleur();
    new ToolTip().SetToolTip(_pastilleCouleur, "Choisir la couleur du pointage sur l'agenda");
    seconde.Controls.AddRange([_couleurSpecifique, _pastilleCouleur]);
    carte.Controls.Add(seconde);
    return carte;
  }

  private void BasculerCouleurSpecifique()
  {
    // This runs on Click, when the box has already toggled. Unchecking drops the colour, while
    // checking opens the picker, and a cancelled picker unchecks the box again.
    if (!_couleurSpecifique.Checked)
    {
      _couleur = "";
    }
    else if (!ChoisirLaCouleur())
    {
      _couleurSpecifique.Checked = false;
    }

    AfficherLaCouleur();
  }

  private bool ChoisirLaCouleur()
  {
    // The picker opens on the current colour, or on the theme's primary colour when the stored
    // string does not parse. A cancel returns false and leaves the colour untouched.
    using var dialogue = new ColorDialog
    {
      Color = CouleursAgenda.Analyser(_couleur) ?? Theme.Couleurs.Principale,
      FullOpen = true,
      AnyColor = true
    };

    if (dialogue.ShowDialog(this) != DialogResult.OK)
    {
      return false;
    }

    // ColorDialog rend un `Color` brut : il passe au format de l'app, HTML.
    _couleur = ColorTranslator.ToHtml(Color.FromArgb(dialogue.Color.ToArgb()));
    _couleurSpecifique.Checked = true;
    // A swatch click with the box already checked raises no CheckedChanged, so the change is
    // flagged here.
    _modificationEnCours = true;
    AfficherLaCouleur();
    return true;
  }

  // Le pastille suit la couleur : effacée hors case, c'est la preuve visible
  // de l'état du pointage. Vidée, elle retombe sur la couleur principale du thème.
  private void AfficherLaCouleur()
  {
    _pastilleCouleur.Visible = _couleurSpecifique.Checked;
    _pastilleCouleur.Couleur = CouleursAgenda.Analyser(_couleur) ?? Theme.Couleurs.Principale;
    _pastilleCouleur.Invalidate();
  }

  private void PlacerLaCouleur()
  {
    // Centres the box vertically in the 34-pixel row and puts the swatch 10 pixels to its right.
    // It runs again whenever the box resizes.
    _couleurSpecifique.Location = new Point(0, (34 - _couleurSpecifique.Height) / 2);
    _pastilleCouleur.Location = new Point(_couleurSpecifique.Right + 10, 2);
  }

  private Control ConstruireHoraires()
  {
    var carte = NouvelleCarte("Horaires", HauteurLigne);
    var ligne = new Panel { Dock = DockStyle.Top, Height = HauteurLigne };
    _heureDebut.SetBounds(0, 0, 160, 50);
    _heureFin.SetBounds(176, 0, 160, 50);
    _pause.SetBounds(352, 0, 160, 50);
    _duree.SetBounds(536, 0, 280, 50);
    _duree.AutoSize = false;
    _duree.TextAlign = ContentAlignment.MiddleLeft;
    _duree.Font = Typographie.Libelle;
    ligne.Controls.AddRange([_heureDebut, _heureFin, _pause, _duree]);
    carte.Controls.Add(ligne);
    _origineHoraires.AutoSize = true;
    _origineHoraires.Font = Typographie.Libelle;
    _origineHoraires.ForeColor = Theme.Couleurs.SurSurfaceAttenue;
    carte.Accessoire = _origineHoraires;
    return carte;
  }

  private void AfficherOrigineHoraires()
  {
    // Shows in the hours card header whether the mission's own settings or the general ones apply,
    // followed by the minimum and maximum when they are enabled. For example, general settings
    // with only a minimum read "général — mini " plus the formatted time.
    var mission = MissionRetenue();
    bool specifique = mission?.PointageSpecifique ?? false;
    // specifique can only be true when a mission was found, which the ! relies on.
    var reglages = specifique ? mission!.PointageReglages : ReglagesPointage.Generaux;
    var bornes = new List<string>();
    if (reglages.AvecMini)
    {
      bornes.Add("mini " + Configuration.FormaterHeure(TimeSpan.FromMinutes(reglages.MinutesMini)));
    }

    if (reglages.AvecMaxi)
    {
      bornes.Add("maxi " + Configuration.FormaterHeure(TimeSpan.FromMinutes(reglages.MinutesMaxi)));
    }

    string source = specifique ? "mission" : "général";
    _origineHoraires.Text = bornes.Count == 0 ? source : source + " — " + string.Join(", ", bornes);
  }

  private Control ConstruireCommentaires()
  {
    var carte = new Carte { Titre = "Commentaires", Dock = DockStyle.Fill };
    _commentaireInterne.Dock = DockStyle.Bottom;
    _commentaireInterne.Height = 110;
    _commentaire.Dock = DockStyle.Fill;
    carte.Controls.Add(_commentaire);
    // Bottom-docked controls stack upward in reverse order of addition: the internal comment sits
    // at the very bottom, this 10-pixel spacer above it, and the main comment fills the rest.
    carte.Controls.Add(new Panel { Dock = DockStyle.Bottom, Height = 10 });
    carte.Controls.Add(_commentaireInterne);
    return carte;
  }

  private static Carte NouvelleCarte(string titre, int hauteurContenu)
    => new() { Titre = titre, Dock = DockStyle.Top, Height = Carte.Hauteur(titre, hauteurContenu) };

  private Control ConstruireBarreActions()
  {
    // Appliquer saves and keeps the dialog open, reporting the result in a toast, whereas Valider
    // saves and then closes.
    var boutonAppliquer = new BoutonMaterial { Text = "Appliquer", Variante = VarianteBouton.Teinte };
    boutonAppliquer.Click += (_, _) => Toast.Enregistrement(this, Appliquer());
    var boutonValider = new BoutonMaterial { Text = "Valider", Variante = VarianteBouton.Rempli };
    boutonValider.Click += (_, _) => ValiderEtFermer();
    return BoutonsEcran.BarreFiche(this, boutonValider, boutonAppliquer, null);
  }

  private void ChargerListes()
  {
    // La mission déjà rattachée au pointage reste proposée, quel que soit son statut.
    long idCourante = _idPointage > 0 ? _depot.TrouveParId(_idPointage)?.IdMission ?? 0 : 0;
    // Code "0" always heads the list for time spent outside a mission. Other items use the mission
    // id as an invariant-culture string, matching what Composer parses back.
    var elements = new List<ElementCombo> { new("0", "<absence, hors mission>") };
    elements.AddRange(_depotMissions.Lister("", "").Where(mission => mission.Statut is "S_Démarré" or "S_Terminé"
                                                              || mission.IdMission == idCourante)
      .Select(mission => new ElementCombo(mission.IdMission.ToString(CultureInfo.InvariantCulture), Libelles.Assembler(" — ", mission.Libelle, mission.TiersLibelle))));
    _mission.Definir(elements);
  }

  private void ChargerPointage()
  {
    if (_idPointage > 0)
    {
      var pointage = _depot.TrouveParId(_idPointage);
      // An id with no stored entry shows a warning and closes the dialog with Cancel.
      if (pointage is null)
      {
        MessageBox.Show($"Pointage ID {_idPointage} inconnu !", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        DialogResult = DialogResult.Cancel;
        Close();
        return;
      }

      _libelle.Texte = pointage.Libelle;
      // No change handlers are attached yet, because SuivreLesModifications runs at the end, so
      // filling the fields here neither flags a change nor triggers a proposal.
      _mission.SelectionnerSansEvenement(pointage.IdMission.ToString(CultureInfo.InvariantCulture));
      _date.DefinirSansEvenement(pointage.Date);
      _heureDebut.DefinirSansEvenement(pointage.HeureDebut);
      _heureFin.DefinirSansEvenement(pointage.HeureFin);
      _pause.Texte = pointage.PauseRepasMinutes.ToString(CultureInfo.InvariantCulture);
      _valide.Checked = pointage.Valide;
      _teletravail.Checked = pointage.Teletravail;
      _nonFacture.Checked = pointage.NonFacture;
      _couleur = pointage.Couleur.Trim();
      _couleurSpecifique.Checked = pointage.CouleurSpecifique;
      // Stored comments are converted from HTML to plain text for editing, and Composer saves the
      // edited text as it stands.
      _commentaire.Texte = Outils.HtmlVersTexte(pointage.Commentaire);
      _commentaireInterne.Texte = Outils.HtmlVersTexte(pointage.CommentaireInterne);
      _idRecapMois = pointage.IdRecapMois;
    }
    else
    {
      _date.DefinirSansEvenement(_dateParDefaut);
      // Mission proposée si elle figure dans la liste, sinon hors mission.
      string proposee = _idMissionParDefaut.ToString(CultureInfo.InvariantCulture);
      bool enListe = _mission.Elements.Any(element => element.Code == proposee);
      _mission.SelectionnerSansEvenement(enListe ? proposee : "0");
      // This follows the mission selection so that the proposed hours come from that mission's
      // settings.
      ProposerHoraires();
      if (_libellePrevision is not null)
      {
        _libelle.Texte = _libellePrevision;
        // An entry coming from a forecast keeps the mission that was passed in, so the list is
        // locked.
        _mission.Enabled = false;
      }
      ProposerTeletravail();
    }

    AfficherRecap();
    AfficherLaCouleur();
    AccorderNonFacture();
    AfficherDuree();
    AfficherOrigineHoraires();
    // Handlers are attached only once every field is filled, and the flag is reset last, so
    // loading never counts as a change.
    SuivreLesModifications();
    _modificationEnCours = false;
  }

  private void AfficherRecap()
  {
    // Only stored entries can carry a recap id. When there is one, the mission and date are
    // locked, and SortiraitDeSonRecap still checks them on save.
    if (_idRecapMois <= 0)
    {
      _recap.Text = "";
      return;
    }

    _recap.Text = "Sur le récapitulatif " + Libelles.RecapMois(_idRecapMois, Libelles.FormatRecap.MoisTiers) + " — mission et date figées";
    _recap.ForeColor = Theme.Couleurs.SurSurfaceAttenue;
    _mission.Enabled = false;
    _date.Enabled = false;
  }

  private void AjusterPauseRepas()
  {
    // The typed break is read as a number and handed to the business rule together with the hours
    // and the configured default break. The field is rewritten only when the rule returns another
    // value.
    int pauseSaisie = (int)OutilsNombre.Valeur(_pause.Texte);
    int pause = ReglesMetier.PauseRepasApresHoraires(_heureDebut.Heure, _heureFin.Heure, pauseSaisie, Configuration.PointagePauseRepasMinutes);
    if (pause != pauseSaisie)
    {
      _pause.Texte = pause.ToString(CultureInfo.InvariantCulture);
    }
  }

  private void AfficherDuree()
  {
    // Builds a full entry to obtain the duration under the current settings. Zero or negative
    // minutes show a dash in the muted colour.
    var pointage = Composer();
    _duree.ForeColor = pointage.NbMinutes > 0 ? Theme.Couleurs.SurSurface : Theme.Couleurs.SurSurfaceAttenue;
    if (pointage.NbMinutes <= 0)
    {
      _duree.Text = "Durée : —";
      return;
    }

    _duree.Text = "Durée : " + Libelles.Heures(pointage.NbHeures) + " — " + Libelles.Jours(pointage.NbJours);
    // The raw duration is the one before the settings' min/max rules. When Ajustement describes a
    // difference, it is appended in the attention colour.
    int brute = DureeBrute();
    string ajustement = Reglages.Ajustement(brute);
    if (ajustement.Length == 0)
    {
      return;
    }

    _duree.Text += " (" + ajustement + ")";
    _duree.ForeColor = Theme.Couleurs.Attention;
  }

  private void SuivreLesModifications()
  {
    foreach (var champ in new ChampTexte[] { _libelle, _commentaire, _commentaireInterne })
    {
      champ.TexteModifie += (_, _) => _modificationEnCours = true;
    }

    _mission.SelectionModifiee += (_, _) =>
    {
      if (_idPointage == 0) // un pointage neuf prend les horaires de la nouvelle mission
      {
        ProposerHoraires();
        ProposerTeletravail();
      }

      AccorderNonFacture(); // sans tarif à qui facturer, la case n'a plus lieu d'être
      AfficherDuree();
      AfficherOrigineHoraires();
      _modificationEnCours = true;
    };
    _date.DateModifiee += (_, _) => _modificationEnCours = true;
    foreach (var champ in new[] { _heureDebut, _heureFin })
    {
      // La pause se cale dès la sortie du champ, pas à la frappe.
      var suivi = champ;
      champ.HeureModifiee += (_, _) =>
      {
        // Any hour edit stops ProposerHoraires from replacing the hours on later mission changes.
        _horairesSaisis = true;
        _horairesRetouches.Add(suivi);
        AfficherDuree();
        _modificationEnCours = true;
      };
      champ.Leave += (_, _) =>
      {
        if (!_horairesRetouches.Remove(suivi))
        {
          return;
        }

        AjusterPauseRepas();
        AfficherDuree();
      };
    }

    _pause.TexteModifie += (_, _) =>
    {
      AfficherDuree();
      _modificationEnCours = true;
    };
    foreach (var box in new[] { _valide, _teletravail, _nonFacture, _couleurSpecifique })
    {
      box.CheckedChanged += (_, _) => _modificationEnCours = true;
    }

    // La pastille ouvre le sélecteur.
    _couleurSpecifique.Click += (_, _) => BasculerCouleurSpecifique();
    // The swatch only reopens the picker and leaves the check box as it is.
    _pastilleCouleur.Click += (_, _) => ChoisirLaCouleur();
    // Un choix manuel retire le réglage à la mission.
    _teletravail.Click += (_, _) => _teletravailChoisi = true;
  }

  // Deux heures et pause saisies, avant calage.
  private int DureeBrute()
  {
    // Either hour missing gives 0.
    if (_heureDebut.Heure is not { } debut || _heureFin.Heure is not { } fin)
    {
      return 0;
    }

    // A break that does not parse counts as 0, and the result is floored at 0. For example, hours
    // 510 minutes apart with a 60-minute break give 450.
    int pause = int.TryParse(_pause.Texte.Trim(), out int p) ? p : 0;
    return Math.Max(0, (int)OutilsDate.DifferenceHeuresEnMinutes(debut, fin) - pause);
  }

  /// <summary>
  /// Uses the mission's retained settings, or the general ones when there is no mission or it
  /// cannot be found.
  /// </summary>
  private ReglagesPointage Reglages => MissionRetenue()?.PointageRetenu ?? ReglagesPointage.Generaux;

  // La mission en cours, ou null hors mission.
  private Mission? MissionRetenue()
    => long.TryParse(_mission.Code, out long id) && id > 0 ? _depotMissions.TrouveParId(id) : null;

  private void ProposerHoraires()
  {
    // Once the user has edited the hours, mission changes no longer overwrite the start, end and
    // break.
    if (_horairesSaisis)
    {
      return;
    }

    var reglages = Reglages;
    _heureDebut.DefinirSansEvenement(reglages.HeureDebut);
    _heureFin.DefinirSansEvenement(reglages.HeureFin);
    _pause.Texte = reglages.PauseRepasMinutes.ToString(CultureInfo.InvariantCulture);
    AfficherDuree();
  }

  private void ProposerTeletravail()
  {
    // A click on the box stops this. Otherwise the box follows the mission's remote rate, and is
    // unchecked outside a mission.
    if (_teletravailChoisi)
    {
      return;
    }

    var mission = long.TryParse(_mission.Code, out long id) && id > 0 ? _depotMissions.TrouveParId(id) : null;
    _teletravail.Checked = mission is not null && ReglesMetier.TeletravailParDefaut(mission.RemoteTaux, mission.RemoteNonDefini);
  }

  private Pointage Composer()
  {
    // Builds an unsaved entry from the fields, used both for the duration display and for saving.
    // A non-numeric mission code gives 0, and an unparsable break gives 0.
    var pointage = new Pointage { IdPointage = _idPointage };
    pointage.IdMission = long.TryParse(_mission.Code, out long idMission) ? idMission : 0;
    pointage.Libelle = _libelle.Texte.Trim();
    pointage.Date = _date.Date;
    pointage.HeureDebut = _heureDebut.Heure;
    pointage.HeureFin = _heureFin.Heure;
    pointage.PauseRepasMinutes = int.TryParse(_pause.Texte.Trim(), out int pause) ? pause : 0;
    pointage.Valide = _valide.Checked;
    pointage.Teletravail = _teletravail.Checked;
    pointage.NonFacture = _nonFacture.Checked;
    pointage.Couleur = _couleurSpecifique.Checked ? _couleur : "";
    pointage.Commentaire = _commentaire.Texte;
    pointage.CommentaireInterne = _commentaireInterne.Texte;
    pointage.IdRecapMois = _idRecapMois;
    pointage.RecalculerDuree(Reglages);
    return pointage;
  }

  private string SortiraitDeSonRecap(Pointage pointage)
  {
    // Returns an error message, or "" when the entry has no recap, the recap is not found, or the
    // entry still fits it. The mission is checked first and the month second.
    if (_idRecapMois <= 0 || _depotRecaps.TrouveParId(_idRecapMois) is not { } recap)
    {
      return "";
    }

    string conseil = Environment.NewLine + Environment.NewLine + "Retirez-le d'abord du récapitulatif.";
    if (recap.IdMission != pointage.IdMission)
    {
      return "Ce pointage est rattaché au récapitulatif « " + Libelles.RecapMois(_idRecapMois, Libelles.FormatRecap.MoisTiers)
        + " », qui porte sur une autre mission." + conseil;
    }

    // The month check runs only when both dates exist. For example, a recap starting in March and
    // an entry moved to April is rejected.
    if (recap.PeriodeDebut is { } debut && pointage.Date is { } date && (debut.Year != date.Year || debut.Month != date.Month))
    {
      return
        $"Ce pointage est rattaché au récapitulatif « {Libelles.RecapMois(_idRecapMois, Libelles.FormatRecap.MoisTiers)} » : " +
        $"le porter au {OutilsDate.VersChaine(date, "d")} le ferait sortir de ce mois.{conseil}";
    }

    return "";
  }

  // Validation lors d'une sortie sur « Valider » et sur « Appliquer », le
  // détail restant ouvert.
  private bool Appliquer()
  {
    // The entry's own rules are checked before the recap consistency. The first error found is
    // shown, and nothing is saved.
    var pointage = Composer();
    string erreur = pointage.Valider();
    if (erreur.Length == 0)
    {
      erreur = SortiraitDeSonRecap(pointage);
    }

    if (erreur.Length > 0)
    {
      MessageBox.Show(erreur, "Erreur de saisie", MessageBoxButtons.OK, MessageBoxIcon.Warning);
      return false;
    }

    // Composer reuses this id, so later Appliquer calls send the saved entry's id.
    _idPointage = _depot.Enregistrer(pointage);
    IdPointageEnregistre = _idPointage;
    _modificationEnCours = false;
    // Les totaux du récapitulatif rattaché sont recalculés.
    if (_idRecapMois > 0)
    {
      // Totals are recalculated for the entry's recap after every successful save.
      _depotRecaps.MajTotaux(_idRecapMois);
    }

    Text = "Détail d'un pointage"; // un « Appliquer » sans sortie laisse le détail ouvert
    return true;
  }

  private void ValiderEtFermer()
  {
    if (!Appliquer())
    {
      return;
    }

    DialogResult = DialogResult.OK;
    Close();
  }

  private void PointageDetailForm_FormClosing(object? sender, FormClosingEventArgs e)
  {
    // With no pending change, or after Valider, the dialog closes as it is, but still returns OK
    // if an earlier Appliquer saved.
    if (!_modificationEnCours || DialogResult == DialogResult.OK)
    {
      if (IdPointageEnregistre > 0)
      {
        DialogResult = DialogResult.OK;
      }

      return;
    }

    var reponse = MessageBox.Show("Voulez-vous enregistrer les modifications effectuées ?", Text, MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
    switch (reponse)
    {
      case DialogResult.Yes:
        // Yes saves first; a rejected save cancels the closing, so the user can correct the input.
        if (Appliquer())
        {
          DialogResult = DialogResult.OK;
        }
        else
        {
          e.Cancel = true; // le détail reste ouvert
        }

        break;
      case DialogResult.No:
        // No discards the changes, but still reports OK when an earlier Appliquer did save
        // something.
        DialogResult = IdPointageEnregistre > 0 ? DialogResult.OK : DialogResult.Cancel;
        break;
      default:
        e.Cancel = true; // annuler la fermeture
        break;
    }
  }
}

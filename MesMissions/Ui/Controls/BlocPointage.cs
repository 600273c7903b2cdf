using System.ComponentModel;
using System.Globalization;
using MesMissions.Core;

namespace MesMissions.Ui.Controls;

/// <summary>
/// Saisie des réglages du pointage (<see cref="ReglagesPointage"/>) : durée de la journée, horaires,
/// pause repas et minutage. Avec <see cref="AvecSpecifique"/> (fiche mission), un interrupteur décide si
/// la mission a ses propres réglages ; sans lui, les champs montrent les réglages généraux, grisés.
/// </summary>
public class BlocPointage : Control, IControleTheme
{
    private readonly ChampHeure _dureeJournee = new() { Libelle = "Durée d'une journée", HeuresProposees = 12 };
    private readonly ChampHeure _heureDebut = new() { Libelle = "Heure de début" };
    private readonly ChampHeure _heureFin = new() { Libelle = "Heure de fin" };
    private readonly ChampTexte _pauseRepas = new() { Libelle = "Pause repas (min)", AligneADroite = true };
    private readonly ChampTexte _minutesMini = new() { Libelle = "Durée mini (min)", AligneADroite = true };
    private readonly ChampTexte _minutesMaxi = new() { Libelle = "Durée maxi (min)", AligneADroite = true };
    private readonly CheckBox _interrupteur = new() { Text = "Réglages propres à la mission", AutoSize = true };

    /// <summary>Les réglages propres, gardés quand l'interrupteur repasse aux réglages généraux.</summary>
    private ReglagesPointage _reglages = ReglagesPointage.Defaut;
    private bool _avecSpecifique;
    private bool _affichageEnCours;
    private bool _affiche;

    public BlocPointage()
    {
        Height = 124;
        Controls.AddRange(new Control[] { _dureeJournee, _heureDebut, _heureFin, _pauseRepas, _minutesMini, _minutesMaxi });
        foreach (ChampHeure heure in new[] { _dureeJournee, _heureDebut, _heureFin })
            heure.HeureModifiee += (_, _) => SurModification();
        foreach (ChampTexte minutes in new[] { _pauseRepas, _minutesMini, _minutesMaxi })
            minutes.TexteModifie += (_, _) => SurModification();
        _interrupteur.CheckedChanged += (_, _) => Basculer();
    }

    /// <summary>Se produit à chaque saisie, et quand l'interrupteur change.</summary>
    public event EventHandler? Modifie;

    /// <summary>Vrai sur la fiche d'une mission : l'interrupteur <see cref="Specifique"/> s'applique.</summary>
    [Category("Comportement"), DefaultValue(false)]
    public bool AvecSpecifique
    {
        get => _avecSpecifique;
        set
        {
            _avecSpecifique = value;
            Afficher();
        }
    }

    /// <summary>La mission a ses propres réglages.</summary>
    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool Specifique
    {
        get => _interrupteur.Checked;
        set
        {
            // The flag makes the switch's CheckedChanged handler return early. Afficher then runs
            // once, here, and setting Specifique from code never raises Modifie.
            _affichageEnCours = true;
            _interrupteur.Checked = value;
            _affichageEnCours = false;
            Afficher();
        }
    }

    /// <summary>L'interrupteur, à placer dans l'en-tête de la carte qui contient le bloc.</summary>
    [Browsable(false)]
    public Control Interrupteur => _interrupteur;

    /// <summary>Les réglages saisis ; ceux gardés quand la mission suit les réglages généraux.</summary>
    [Browsable(false)]
    public ReglagesPointage Valeur => Saisissable ? Lire() : _reglages;

    /// <summary>
    /// Without AvecSpecifique the fields can always be edited. With it, they can be edited only
    /// while the switch is checked.
    /// </summary>
    private bool Saisissable => !_avecSpecifique || _interrupteur.Checked;

    public void Definir(ReglagesPointage reglages)
    {
        _reglages = reglages;
        Afficher();
    }

    /// <summary>Le message d'erreur de la saisie ; vide quand elle est acceptée.</summary>
    public string Valider()
    {
        // While the mission follows the general settings, the greyed fields are not checked at
        // all.
        if (!Saisissable) return "";
        foreach (ChampHeure heure in new[] { _dureeJournee, _heureDebut, _heureFin })
        {
            if (heure.Heure is null)
                return $"Pointage : « {heure.Libelle} » attend une heure au format HH:MM.";
        }
        if (_dureeJournee.Heure == TimeSpan.Zero)
            return "Pointage : la durée d'une journée ne peut pas être nulle.";
        if (_heureFin.Heure <= _heureDebut.Heure)
            return "Pointage : l'heure de fin doit suivre l'heure de début.";
        foreach (ChampTexte minutes in new[] { _pauseRepas, _minutesMini, _minutesMaxi })
        {
            string texte = minutes.Texte.Trim();
            // An empty field is accepted here, and Minutes reads it back as 0.
            if (texte.Length > 0 && (!int.TryParse(texte, NumberStyles.Integer, CultureInfo.CurrentCulture, out int valeur) || valeur < 0))
                return $"Pointage : « {minutes.Libelle} » attend un nombre de minutes positif.";
        }
        // Every time has been checked as readable by this point. Lire therefore returns what was
        // typed and never falls back on the stored settings.
        string regles = Lire().Valider();
        return regles.Length > 0 ? "Pointage : " + regles : "";
    }

    public bool ThemerLesEnfants => true;

    public void RafraichirTheme() => Invalidate();

    protected override void OnCreateControl()
    {
        base.OnCreateControl();
        // This covers a block that gets no property or Definir call before it is created;
        // otherwise the fields would keep their empty starting values.
        if (!_affiche) Afficher();
    }

    protected override void OnLayout(LayoutEventArgs levent)
    {
        base.OnLayout(levent);
        const int ecart = 12;
        // With a width of 400, each of the three columns is (400 - 24) / 3 = 125 px, and never
        // less than 60.
        int largeur = Math.Max(60, (ClientSize.Width - 2 * ecart) / 3);
        Control[][] lignes =
        [
            [_dureeJournee, _heureDebut, _heureFin],
            [_pauseRepas, _minutesMini, _minutesMaxi],
        ];
        for (int ligne = 0; ligne < lignes.Length; ligne++)
        {
            for (int colonne = 0; colonne < 3; colonne++)
                lignes[ligne][colonne].SetBounds(colonne * (largeur + ecart), ligne * 62, largeur, 50);
        }
    }

    /// <summary>Les réglages lus dans les champs ; une saisie illisible reprend la valeur affichée avant.</summary>
    private ReglagesPointage Lire() => new(
        _dureeJournee.Heure ?? _reglages.DureeJournee,
        _heureDebut.Heure ?? _reglages.HeureDebut,
        _heureFin.Heure ?? _reglages.HeureFin,
        Minutes(_pauseRepas),
        Minutes(_minutesMini),
        Minutes(_minutesMaxi));

    private static int Minutes(ChampTexte champ)
        => int.TryParse(champ.Texte.Trim(), NumberStyles.Integer, CultureInfo.CurrentCulture, out int valeur) ? Math.Max(0, valeur) : 0;

    /// <summary>Les réglages propres, ou les réglages généraux grisés quand la mission les suit.</summary>
    private void Afficher()
    {
        _affiche = true;
        _interrupteur.Visible = _avecSpecifique;
        // The general settings are only displayed. _reglages is left alone, so switching back
        // shows the mission's own entry again.
        ReglagesPointage affiches = Saisissable ? _reglages : ReglagesPointage.Generaux;
        _affichageEnCours = true;
        _dureeJournee.DefinirSansEvenement(affiches.DureeJournee);
        _heureDebut.DefinirSansEvenement(affiches.HeureDebut);
        _heureFin.DefinirSansEvenement(affiches.HeureFin);
        _pauseRepas.Texte = affiches.PauseRepasMinutes.ToString(CultureInfo.CurrentCulture);
        // A zero minimum or maximum shows as an empty field, which Minutes reads back as 0. The
        // meal break is always shown, even at 0.
        _minutesMini.Texte = affiches.MinutesMini > 0 ? affiches.MinutesMini.ToString(CultureInfo.CurrentCulture) : "";
        _minutesMaxi.Texte = affiches.MinutesMaxi > 0 ? affiches.MinutesMaxi.ToString(CultureInfo.CurrentCulture) : "";
        _affichageEnCours = false;
        // The switch is not one of this block's Controls, so it stays enabled while the fields are
        // greyed.
        foreach (Control champ in Controls)
            champ.Enabled = Saisissable;
    }

    private void Basculer()
    {
        if (_affichageEnCours) return;
        // Revenir aux réglages généraux garde la saisie propre pour un retour.
        Afficher();
        Modifie?.Invoke(this, EventArgs.Empty);
    }

    private void SurModification()
    {
        // This ignores the writes made by Afficher and any change to the general settings shown
        // read-only.
        if (_affichageEnCours || !Saisissable) return;
        // The entry is kept on every keystroke so that it survives a switch to the general
        // settings.
        _reglages = Lire();
        Modifie?.Invoke(this, EventArgs.Empty);
    }
}

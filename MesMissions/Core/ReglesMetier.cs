using System;
using System.Collections.Generic;
using System.Linq;

namespace MesMissions.Core;

#region Réglages

/// Les réglages du pointage : durée de la journée, horaires, pause repas et minutage, en minutes.
public sealed record ReglagesPointage(
    TimeSpan DureeJournee, TimeSpan HeureDebut, TimeSpan HeureFin, int PauseRepasMinutes,
    int MinutesMini, int MinutesMaxi)
{
    /// Les réglages lus en configuration à chaque appel.
    public static ReglagesPointage Generaux => new(
        Configuration.PointageDureeJournee, Configuration.PointageHeureDebut,
        Configuration.PointageHeureFin, Configuration.PointagePauseRepasMinutes,
        Configuration.PointageMinutesMini, Configuration.PointageMinutesMaxi);

    /// <summary>
    /// A 7 h day from 8:00 to 17:00 with a 120-minute meal break and no minimum or maximum.
    /// </summary>
    public static readonly ReglagesPointage Defaut = new(
        new TimeSpan(7, 0, 0), new TimeSpan(8, 0, 0), new TimeSpan(17, 0, 0), 120, 0, 0);

    // Un minutage à zéro signifie : pas de minutage.
    public bool AvecMini => MinutesMini > 0;
    public bool AvecMaxi => MinutesMaxi > 0;

    /// Ramène une durée positive entre le minimum et le maximum définis.
    public int Ajuster(int minutes)
    {
        // Zero and negative durations pass through unchanged, even when a minimum is set.
        if (minutes <= 0) return minutes;
        if (AvecMini && minutes < MinutesMini) return MinutesMini;
        if (AvecMaxi && minutes > MinutesMaxi) return MinutesMaxi;
        return minutes;
    }

    public string Ajustement(int minutes)
    {
        var apres = Ajuster(minutes);
        // An empty string means no adjustment, including for zero or negative input.
        if (apres == minutes) return "";
        return apres > minutes
            ? "portée au minimum de " + OutilsDate.LibelleDuree(MinutesMini)
            : "ramenée au maximum de " + OutilsDate.LibelleDuree(MinutesMaxi);
    }

    /// <summary>
    /// Checked only when both limits are active, since zero means no limit.
    /// </summary>
    public string Valider() => AvecMini && AvecMaxi && MinutesMini > MinutesMaxi
        ? "La durée minimale ne peut pas dépasser la durée maximale." : "";
}
#endregion

#region Règles

/// Les règles de gestion des missions et du pointage.
public static class ReglesMetier
{
    // Les #, #EC et - sont des valeurs de filtre de la liste des missions. # écarte
    // les statuts clos, #EC écarte tout sauf les statuts en cours. - veut dire "pas de
    // filtre".
    public const string FiltreStatutActifs = "#";
    public const string FiltreStatutEnCours = "#EC";
    public const int DecimalesJours = 3;
    /// Au-delà de ce nombre de jours de retard, l'échéance est tardive.
    public const int JoursRetardAlerteForte = 14;
    public const int TauxTeletravailParDefaut = 75;
    public enum AlerteMission
    {
        Aucune,
        /// Une relance est à émettre.
        Relance,
        /// Le dernier événement de suivi est trop ancien.
        Retard,
        /// Un rappel est en attente.
        Rappel
    }
    public const int JoursRelance = 3;
    public const int JoursRappel = 5;

    public const decimal HeuresMaxParJour = 12m;
    /// <summary>
    /// Both bounds are inclusive, so a slot ending at 13:00 covers the meal.
    /// </summary>
    public static readonly TimeSpan RepasPivot = new(13, 0, 0);

    /// <summary>
    /// S_Démarré counts as active unless yComprisDemarre is false.
    /// </summary>
    public static bool StatutActif(string statut, bool yComprisDemarre = true)
        => statut is "S_Création" or "S_Postulé" or "S_EnCours" or "S_EnCrsClt" or "S_Validé"
           || (yComprisDemarre && statut == "S_Démarré");

    public static bool StatutEnCours(string statut)
        => statut is "S_EnCours" or "S_EnCrsClt";

    /// <summary>
    /// "", "-" and "-1" all mean no filter; any other value must equal the status exactly.
    /// </summary>
    public static bool FiltreStatutExclut(string filtreStatut, string statut) => filtreStatut switch
    {
        "" or "-" or "-1" => false,
        FiltreStatutActifs => !StatutActif(statut),
        FiltreStatutEnCours => !StatutEnCours(statut),
        _ => filtreStatut != statut
    };

    /// La durée d'une journée, lue en configuration à chaque calcul.
    public static decimal HeuresParJour => (decimal)Configuration.PointageDureeJournee.TotalHours;

    /// Les heures converties en jours, plafonnées à 12 h.
    public static decimal PointageEnJours(decimal nbHeures)
    {
        var heuresParJour = HeuresParJour;
        // A day length of zero or less returns 0 instead of dividing by zero.
        if (heuresParJour <= 0) return 0;
        // The hours are capped before dividing: 14 h with a 7 h day gives min(14, 12) / 7 = 1.714
        // days.
        return Math.Round(Math.Min(nbHeures, ReglesMetier.HeuresMaxParJour) / heuresParJour, DecimalesJours);
    }

    /// Le niveau d'alerte du TJM retenu au regard des seuils de configuration.
    public static NiveauAlerte NiveauTjm(int tjmDonne, int tjmValide)
    {
        // Without a configured minimum, every TJM is neutral.
        if (Configuration.TjmMinimum <= 0) return NiveauAlerte.Neutre;
        // The validated TJM takes priority over the given one.
        var tjm = tjmValide > 0 ? tjmValide : tjmDonne;
        if (tjm <= 0) return NiveauAlerte.Neutre;
        // Au defaut est un palier atteint : positif, pas neutre. L'avertissement nait en
        // dessous, l'alerte sous le minimum.
        if (tjm >= Configuration.TjmParDefaut) return NiveauAlerte.Positif;
        return tjm >= Configuration.TjmMinimum ? NiveauAlerte.Neutre : NiveauAlerte.Alerte;
    }

    /// Le revenu d'un scénario : le chiffre d'affaires simulé au taux de configuration.
    public static decimal RevenuSimule(decimal caSimule) => caSimule * Configuration.TauxRevenu;

    public static AlerteEcheance AlerteDeLEcheance(DateTime? echeance, bool reglee, DateTime aujourdhui)
    {
        // A settled or undated due date never raises an alert.
        if (reglee || echeance is not { } e) return AlerteEcheance.Aucune;
        // Counted in whole calendar days, ignoring the time: 14 days late is Depassee, 15 is
        // Tardive.
        var retard = (aujourdhui.Date - e.Date).Days;
        return retard > JoursRetardAlerteForte ? AlerteEcheance.Tardive
            : retard > 0 ? AlerteEcheance.Depassee
            : AlerteEcheance.Aucune;
    }

    /// Le taux de télétravail défini atteint le taux par défaut.
    public static bool TeletravailParDefaut(int tauxRemote, bool tauxNonDefini)
        => !tauxNonDefini && tauxRemote >= TauxTeletravailParDefaut;

    /// Le premier jour du mois, calcul sur DateTime et non en texte.
    public static DateTime PremierJourDuMois(DateTime date)
        => new(date.Year, date.Month, 1);

    /// Un pointage d'un mois passé qui n'est pas sur la récapitulation.
    public static bool PointageEnAttenteDeRecap(DateTime? date, bool surRecap, DateTime aujourdhui)
        => !surRecap && date is { } d && d.Date < PremierJourDuMois(aujourdhui);

    /// Les horaires encadrent l'heure pivot du repas.
    public static bool CouvreLeRepas(TimeSpan? debut, TimeSpan? fin)
        => debut is { } d && fin is { } f && d <= RepasPivot && f >= RepasPivot;

    // Pas de pause si les horaires ne couvrent pas le repas ; sinon la pause saisie,
    // ou la pause par défaut s'il n'y en a pas.
    public static int PauseRepasApresHoraires(TimeSpan? debut, TimeSpan? fin,
        int pauseActuelle, int pauseParDefaut)
        => !CouvreLeRepas(debut, fin) ? 0 : pauseActuelle > 0 ? pauseActuelle : pauseParDefaut;

    public static (decimal Scenario, decimal Revenu) SimulerRevenus(
        decimal tjm, decimal tjmValide, int nbJoursTravailles)
    {
        var tjmRetenu = tjmValide > 0 ? tjmValide : tjm;
        // Only zero falls back to the default TJM; a negative value is kept.
        if (tjmRetenu == 0) tjmRetenu = Configuration.TjmParDefaut;
        var scenario = nbJoursTravailles * tjmRetenu;
        return (scenario, RevenuSimule(scenario));
    }

    public static (AlerteMission Code, string Message) AlerteDeLaMission(
        string statut, int nbRelances, int nbRappels, DateTime? dateDernierEvenement,
        DateTime aujourdhui)
    {
        // Each later check overwrites the code while messages accumulate, so Rappel wins over
        // Retard, which wins over Relance; the message lists every alert that applies, joined by "
        // • ", and is empty when none does.
        var code = AlerteMission.Aucune;
        var messages = new List<string>();
        if (nbRelances > 0) { code = AlerteMission.Relance; messages.Add("Relance à effectuer"); }
        // S_Démarré is excluded here, though StatutActif counts it by default.
        if (StatutActif(statut, yComprisDemarre: false))
        {
            // Without a date, zero days have passed, so Retard is raised only when EventNbJoursMax
            // is zero or less.
            var joursEcoules = dateDernierEvenement is { } dl
                ? (aujourdhui.Date - dl.Date).Days : 0; // jours depuis le dernier événement
            if (joursEcoules >= Configuration.EventNbJoursMax)
            { code = AlerteMission.Retard; messages.Add("Dernier évènement ancien (relancez ou modifiez le statut de la mission)"); }
        }
        if (nbRappels > 0) { code = AlerteMission.Rappel; messages.Add("Rappel"); }
        return (code, string.Join(" • ", messages));
    }

    /// <summary>
    /// Date d'échéance d'un rappel : la date de référence avancée, ou reculée, de la durée
    /// sous la forme « UNITE:nombre ». La date de référence reste intacte si l'unité est
    /// inconnue ou le nombre illisible.
    /// </summary>
    public static DateTime CalculerEcheanceRappel(DateTime dateHeureReference, string delai,
        bool avant = true)
    {
        // The unit is trimmed and uppercased, so "jour" and " Jour" both match.
        var unite = Outils.ExtraitChaine(delai, 1, ":").Trim().ToUpperInvariant();
        if (!int.TryParse(Outils.ExtraitChaine(delai, 2, ":"), out var valeur)) return dateHeureReference;
        // avant = true moves the date earlier: "JOUR:2" gives two days before the reference.
        var sens = avant ? -1 : 1;
        // AddMonths clamps to the month's last day, so 31 January plus one MOIS lands on 28 or 29
        // February.
        return unite switch
        {
            "SEC" => dateHeureReference.AddSeconds(sens * valeur),
            "MIN" => dateHeureReference.AddMinutes(sens * valeur),
            "HEURE" => dateHeureReference.AddHours(sens * valeur),
            "JOUR" => dateHeureReference.AddDays(sens * valeur),
            "SEM" => dateHeureReference.AddDays(sens * valeur * 7),
            "MOIS" => dateHeureReference.AddMonths(sens * valeur),
            "TRIM" => dateHeureReference.AddMonths(sens * valeur * 3),  // trimestre : +/-3 mois
            "AN" => dateHeureReference.AddYears(sens * valeur),
            _ => dateHeureReference
        };
    }
}
#endregion

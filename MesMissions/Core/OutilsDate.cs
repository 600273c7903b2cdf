using System.Globalization;

namespace MesMissions.Core;

/// <summary>
/// Helpers de manipulation et de validation des dates, utilisés par les composants de saisie.
/// </summary>
public static class OutilsDate
{
    private static readonly CultureInfo Fr = CultureInfo.GetCultureInfo("fr-FR");

    /// <summary>
    /// Convertit une chaîne « yyyyMMdd » ou une date au format fr-FR (ex. « dd/MM/yyyy ») en
    /// <c>DateTime?</c>, ou <c>null</c> si elle n'est pas reconnue (v. aussi
    /// <see cref="AnalyserSaisie(string?, DateTime)"/> pour une saisie partielle).
    /// </summary>
    public static DateTime? Analyser(string? date)
    {
        if (string.IsNullOrWhiteSpace(date)) return null;

        date = date.Trim();
        // The compact eight-digit form is tried first, and anything else is read as fr-FR with the
        // day before the month. For example "04/05/2026" is 4 May.
        if (DateTime.TryParseExact(date, "yyyyMMdd", Fr, DateTimeStyles.None, out var r1)) return r1;
        if (DateTime.TryParse(date, Fr, DateTimeStyles.None, out var r2)) return r2;
        return null;
    }

    /// <summary>
    /// Analyse une saisie de date partielle « j », « j/m » ou « j/m/a ».
    /// </summary>
    /// <remarks>
    /// Le mois et l'année manquants sont pris dans <paramref name="reference"/> ; une année
    /// saisie sur deux chiffres est complétée sur quatre. Une saisie de plus de trois champs,
    /// ou dont le premier champ n'est pas un nombre, est confiée à <see cref="Analyser"/>.
    /// Renvoie <c>null</c> si le mois, l'année ou le jour sont invalides.
    /// </remarks>
    public static DateTime? AnalyserSaisie(string? saisie, DateTime reference)
    {
        if (string.IsNullOrWhiteSpace(saisie)) return null;

        string[] parties = saisie.Trim().Split('/');
        if (parties.Length > 3 || parties.Length == 0) return Analyser(saisie);
        // A first field that isn't a number, such as a written date, goes to the general parser.
        if (!int.TryParse(parties[0].Trim(), out int jour)) return Analyser(saisie);

        int mois = reference.Month;
        // An empty month or year field, as in "5//", takes the value from the reference.
        if (parties.Length >= 2 && parties[1].Trim().Length > 0 && !int.TryParse(parties[1].Trim(), out mois))
            return null;

        int annee = reference.Year;
        if (parties.Length >= 3 && parties[2].Trim().Length > 0)
        {
            if (!int.TryParse(parties[2].Trim(), out annee)) return null;
            // Only a year typed with one or two digits is expanded using the fr-FR calendar's
            // two-digit window. With a reference of 18/04/2026, "5" gives 05/04/2026, "5/6" gives
            // 05/06/2026 and "5/6/27" gives 2027.
            if (parties[2].Trim().Length <= 2) annee = Fr.Calendar.ToFourDigitYear(annee);
        }

        // Month and year are range-checked before DaysInMonth, which throws outside those ranges.
        if (mois < 1 || mois > 12 || annee < 1 || annee > 9999) return null;
        // The day is checked against the real month, so "31/4" gives null.
        if (jour < 1 || jour > DateTime.DaysInMonth(annee, mois)) return null;
        return new DateTime(annee, mois, jour);
    }

    /// <summary>
    /// Analyse une saisie de date partielle en se référant à <see cref="DateTime.Today"/>.
    /// </summary>
    public static DateTime? AnalyserSaisie(string? saisie) => AnalyserSaisie(saisie, DateTime.Today);

    /// <summary>
    /// Formate une date en <c>d</c> fr-FR (ex. « 18/04/2026 »), ou renvoie <paramref name="siInvalide"/> si null.
    /// </summary>
    public static string VersChaine(DateTime? date, string format = "d", string siInvalide = "") =>
        date?.ToString(string.IsNullOrEmpty(format) ? "d" : format, Fr) ?? siInvalide;

    /// <summary>
    /// Formate une date + heure combinée, ex. « 18/04/2026 14:30 ». Renvoie <paramref name="siInvalide"/> si null.
    /// </summary>
    public static string DateHeureVersChaine(DateTime? dateHeure, string formatDate = "d",
        string formatHeure = "HH:mm", string siInvalide = "")
    {
        if (dateHeure is null) return siInvalide;
        return VersChaine(dateHeure, formatDate) + " " + dateHeure.Value.ToString(formatHeure, Fr);
    }

    /// <summary>
    /// Valide une date avant export. Renvoie un message d'erreur, ou une chaîne vide si OK :
    /// une date absente n'est admise que si <paramref name="videAutorise"/> est vrai, et
    /// l'année doit être au moins 1800.
    /// </summary>
    public static string ValiderPourExport(DateTime? date, bool videAutorise = true)
    {
        if (date is null) return videAutorise ? "" : "Date obligatoire non renseignée !";
        const int anneeMin = 1800;
        if (date.Value.Year < anneeMin) return $"Date invalide : Année inférieure à {anneeMin}";
        return "";
    }

    /// <summary>Numéro du trimestre (1, 2, 3 ou 4) correspondant au mois de la date.</summary>
    public static int Trimestre(DateTime date) => (date.Month - 1) / 3 + 1;

    /// <summary>Numéro du semestre (1 ou 2) correspondant au mois de la date.</summary>
    public static int Semestre(DateTime date) => date.Month <= 6 ? 1 : 2;

    /// <summary>Vrai si la date tombe un samedi ou un dimanche.</summary>
    public static bool EstWeekEnd(DateTime date) =>
        date.DayOfWeek == DayOfWeek.Saturday || date.DayOfWeek == DayOfWeek.Sunday;

    /// <summary>Vrai si la date tombe sur un jour férié français (v. <see cref="DimanchePaques"/>).</summary>
    public static bool EstFerie(DateTime date)
    {
        var d = date.Date;
        // Easter is computed for the year of the date, and the time of day is ignored. +1 is
        // Monday, +39 is the Thursday of Ascension, and +50 is the Monday of Pentecost.
        var paques = DimanchePaques(d.Year);
        return d == new DateTime(d.Year, 1, 1) ||                 // Jour de l'An
               d == paques.AddDays(1) ||                          // Lundi de Pâques
               d == new DateTime(d.Year, 5, 1) ||                 // Fête du Travail
               d == new DateTime(d.Year, 5, 8) ||                 // Victoire 1945
               d == paques.AddDays(39) ||                         // Ascension
               d == paques.AddDays(50) ||                         // Lundi de Pentecôte
               d == new DateTime(d.Year, 7, 14) ||                // Fête nationale
               d == new DateTime(d.Year, 8, 15) ||                // Assomption
               d == new DateTime(d.Year, 11, 1) ||                // Toussaint
               d == new DateTime(d.Year, 11, 11) ||               // Armistice 1918
               d == new DateTime(d.Year, 12, 25);                 // Noël
    }

    /// <summary>Dimanche de Pâques pour l'année indiquée (algorithme de Meeus/Jones/Butcher).</summary>
    public static DateTime DimanchePaques(int annee)
    {
        // This uses the Gregorian calendar and always gives a date in March or April. For example
        // 2024 gives h=4, l=5, m=0, so (123 / 31, 123 % 31 + 1) is 31 March.
        int a = annee % 19;
        int b = annee / 100;
        int c = annee % 100;
        int d = b / 4;
        int e = b % 4;
        int f = (b + 8) / 25;
        int g = (b - f + 1) / 3;
        int h = (19 * a + b - d - g + 15) % 30;
        int i = c / 4;
        int k = c % 4;
        int l = (32 + 2 * e + 2 * i - h - k) % 7;
        int m = (a + 11 * h + 22 * l) / 451;
        int mois = (h + l - 7 * m + 114) / 31;
        int jour = (h + l - 7 * m + 114) % 31 + 1;
        return new DateTime(annee, mois, jour);
    }

    /// <summary>
    /// Nombre de jours ouvrés (hors week-ends) compris entre <paramref name="debut"/> et
    /// <paramref name="fin"/>, bornes incluses.
    /// </summary>
    public static int DifferenceEnJoursOuvres(DateTime debut, DateTime fin)
    {
        int jours = 0;
        // Public holidays are not excluded and the time of day is ignored. If fin is before debut
        // the result is 0. A Monday-to-Sunday week gives 5.
        for (var jour = debut.Date; jour <= fin.Date; jour = jour.AddDays(1))
            if (!EstWeekEnd(jour)) jours++;
        return jours;
    }

    /// <summary>Différence entre <paramref name="fin"/> et <paramref name="debut"/>, en secondes.</summary>
    public static long DifferenceEnSecondes(DateTime debut, DateTime fin) =>
        (long)(fin - debut).TotalSeconds;

    /// <summary>Différence entre <paramref name="fin"/> et <paramref name="debut"/>, en minutes décimales.</summary>
    public static decimal DifferenceHeuresEnMinutes(TimeSpan debut, TimeSpan fin) =>
        (decimal)(fin - debut).TotalMinutes;

    /// <summary>Représente l'heure fournie en nombre entier de minutes.</summary>
    public static int HeureEnMinutes(TimeSpan heure) => (int)heure.TotalMinutes;

    /// <summary>Représente le nombre d'heures décimales fourni en minutes (1,5 → 90).</summary>
    public static int HeureEnMinutes(decimal heures) => (int)(heures * 60);

    /// <summary>Représente le nombre de minutes fourni en heures décimales arrondies (150 → 2,5).</summary>
    public static decimal MinutesVersHeures(decimal minutes) => Math.Round(minutes / 60, 2);

    /// <summary>Représente un nombre de minutes fourni en heures-minutes décimales (145 → 2,25).</summary>
    public static decimal MinutesVersReelHeureMinutes(int minutes)
    {
        int heures = minutes / 60;
        int restantMinutes = minutes - heures * 60;
        // The minutes go into the decimal part clock-style, so 145 gives 2 h 25, which is 2.25 and
        // not 2.42.
        return heures + restantMinutes / 100m;
    }

    /// <summary>Représente le nombre d'heures-minutes décimales fourni en minutes (1,30 → 90).</summary>
    public static int ReelHeureMinutesVersMinutes(decimal heureMinute)
    {
        int heures = (int)Math.Truncate(heureMinute);
        // The fractional part is read as minutes, for example 1.30 gives 60 + 30 = 90.
        return heures * 60 + (int)Math.Round((heureMinute - heures) * 100);
    }

    /// <summary>
    /// Get a friendly label of minutes put as argument (e.g. <paramref name="minutes" /> = 2160 -> “36 H”, 90 -> “1 H 30 min”).
    /// </summary>
    public static string LibelleDuree(decimal minutes)
    {
        int h = (int)(minutes / 60);
        int m = (int)(minutes % 60);
        // Zero minutes is tested first, so 0 gives "0 H". Fractions of a minute are truncated. For
        // example 45 gives "45 min".
        if (m == 0) return $"{h} H";
        if (h <= 0) return $"{m} min";
        return $"{h} H {m} min";
    }
};

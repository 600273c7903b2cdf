namespace MesMissions.Core;

/// <summary>
/// Le «&#160;délai de règlement&#160;» d'une mission : le nombre de jours à partir de la date
/// de facture avant le règlement, avec, au choix, une règle de calage de la date limite.
/// <para>
/// Trois règles : sans option (l'échéance brute), «&#160;fin de mois&#160;» (le dernier jour du mois
/// de l'échéance) et «&#160;le…&#160;» (un jour donné du mois suivant l'échéance).
/// </para>
/// <para>
/// La valeur est stockée en une chaîne unique <c>jours</c>, <c>jours;FDM</c> ou <c>jours;LE;jour</c> —
/// voir <see cref="Analyser(string)"/>.
/// </para>
/// </summary>
public sealed record DelaiReglement(int Jours, string Option, int JourDuMois)
{
    /// <summary>Aucun délai défini ; la mission n'affiche pas de date d'échéance (<see cref="Creer"/>).</summary>
    public static readonly DelaiReglement Vide = new(0, SansOption, 0);

    /// <summary>Délais proposés d'office, hors «&#160;Autre…&#160;».</summary>
    public static readonly int[] JoursProposes = [15, 30, 45];

    /// <summary>Les options, sous leur code stocké et leur libellé d'affichage.</summary>
    public static readonly (string Code, string Libelle)[] Options =
    [
        (SansOption, "Sans option"),
        (FinDeMois,  "Fin de mois"),
        (LeJour,     "Le…"),
    ];

    /// <summary>Code de la règle sans option : rien ne borne le calcul, on vise la date obtenue.</summary>
    public const string SansOption = "";

    /// <summary>Code de la règle «&#160;fin de mois&#160;».</summary>
    public const string FinDeMois = "FDM";

    /// <summary>Code de la règle «&#160;le…&#160;» : le règlement tombe le jour indiqué.</summary>
    public const string LeJour = "LE";

    /// <summary>
    /// Stored values are split on this character, so changing it makes every delay already stored
    /// unreadable.
    /// </summary>
    private const char Separateur = ';';

    /// <summary>Aucun délai : le nombre de jours est nul ou négatif.</summary>
    public bool EstVide => Jours <= 0;

    /// <summary>
    /// Un délai à partir de ses valeurs, sans jamais produire une combinaison incohérente.
    /// Une option inconnue, ou la règle «&#160;le…&#160;» sans jour du mois valide, retombent sur la règle
    /// «&#160;sans option&#160;» ; un nombre de jours nul ou négatif conduit à <see cref="Vide"/>.
    /// </summary>
    public static DelaiReglement Creer(int jours, string option = SansOption, int jourDuMois = 0)
    {
        // Any count of zero or less collapses to Vide and drops the option and the day, so
        // Composer writes an empty string for it.
        if (jours <= 0)
        {
            return Vide;
        }

        // The option must not be null, since Trim is called on it. Analyser passes SansOption when
        // the second part is missing, so "fdm" or " FDM " still match the codes.
        option = option.Trim().ToUpperInvariant();

        // Any other code, including an unknown stored one, becomes SansOption with day 0. The next
        // Composer then writes only the number of days.
        if (option is not (FinDeMois or LeJour))
        {
            return new DelaiReglement(jours, SansOption, 0);
        }

        if (option == FinDeMois)
        {
            return new DelaiReglement(jours, FinDeMois, 0);
        }

        // A day outside 1 to 31 makes "15;LE" (day read as 0) or "15;LE;40" behave like a plain 15
        // days.
        return jourDuMois is < 1 or > 31
            ? new DelaiReglement(jours, SansOption, 0)   // «le…» sans jour : règle non arrêtée, non stockée
            : new DelaiReglement(jours, LeJour, jourDuMois);
    }

    /// <summary>
    /// Lit la valeur stockée : la forme courte <c>15</c>, <c>30;FDM</c>, ou la variante «&#160;le…&#160;»
    /// <c>15;LE;10</c>. Une valeur vide donne <see cref="Vide"/>.
    /// </summary>
    public static DelaiReglement Analyser(string? stocke)
    {
        if (string.IsNullOrWhiteSpace(stocke))
        {
            return Vide;
        }

        // Missing parts read as empty or 0 and parts past the third are ignored: "30;FDM" gives 30
        // days, FDM, day 0.
        string[] parties = stocke.Split(Separateur);

        return Creer(
            Entier(parties.ElementAtOrDefault(0)),
            parties.ElementAtOrDefault(1) ?? SansOption,
            Entier(parties.ElementAtOrDefault(2)));
    }

    /// <summary>Le délai à stocker : <c>jours</c>, <c>jours;FDM</c> ou <c>jours;LE;jour</c> ; le délai vide donne une chaîne vide.</summary>
    public string Composer() => Option switch
    {
        _ when EstVide            => "",
        FinDeMois                 => $"{Jours}{Separateur}{FinDeMois}",
        LeJour                    => $"{Jours}{Separateur}{LeJour}{Separateur}{JourDuMois}",
        _                         => Jours.ToString(System.Globalization.CultureInfo.InvariantCulture),
    };

    /// <summary>
    /// La date d'échéance : la date de facture avancée du délai, puis l'option — dernier jour du mois,
    /// ou jour indiqué du mois suivant. <c>null</c> pour <see cref="Vide"/>.
    /// </summary>
    public DateTime? Echeance(DateTime facture)
    {
        if (EstVide)
        {
            return null;
        }

        // Only the date part is used, so the invoice's time of day never shifts the deadline. From
        // the 10th of a 31-day month, 30 days lands on the 9th of the next month, and FDM moves it
        // to that month's last day.
        DateTime terme = facture.Date.AddDays(Jours);

        return Option switch
        {
            FinDeMois => DernierJourDuMois(terme.Year, terme.Month),
            LeJour    => LeJourDuMoisSuivant(terme),
            _         => terme,
        };
    }

    /// <summary>Le jour du mois suivant le terme, borné au dernier jour s'il n'existe pas (jour 31 en février).</summary>
    private DateTime LeJourDuMoisSuivant(DateTime terme)
    {
        // The month after the term, not after the invoice. Only its year and month are kept.
        DateTime suivant = terme.AddMonths(1);

        // With day 31 and a 30-day following month the due date is the 30th.
        return new DateTime(suivant.Year, suivant.Month, Math.Min(JourDuMois, DateTime.DaysInMonth(suivant.Year, suivant.Month)));
    }

    private static DateTime DernierJourDuMois(int annee, int mois) => new(annee, mois, DateTime.DaysInMonth(annee, mois));

    /// <summary>Le libellé bref : «&#160;30 jours fin de mois&#160;», «&#160;30 jours le 10&#160;», «&#160;30 jours&#160;».</summary>
    public string Libelle => Option switch
    {
        _ when EstVide => "",
        FinDeMois      => $"{Jours} jours fin de mois",
        LeJour         => $"{Jours} jours le {JourDuMois}",
        _              => $"{Jours} jours",
    };

    /// <summary>
    /// Missing or unparsable text gives 0, which Creer treats as an empty delay or an invalid day.
    /// </summary>
    private static int Entier(string? texte) =>
        int.TryParse(texte?.Trim(), System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture, out int valeur) ? valeur : 0;
}

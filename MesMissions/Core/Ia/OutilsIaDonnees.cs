/*
 * Declares the two read-only tools offered to the assistant. Each one pairs an API name, a label,
 * a description and its text parameters with a delegate that turns the argument dictionary into a
 * ResultatOutil. The sequence is lazy: every enumeration builds new OutilIa objects, and the
 * repositories are only created when a delegate runs. Arguments are read and trimmed through
 * Argument, so a missing key reads as an empty string.
 */
using System.Globalization;
using MesMissions.Data;

namespace MesMissions.Core.Ia;

/// <summary>
/// Les outils de lecture des données offerts à l'assistant : les missions et le chiffre
/// d'affaires d'un mois.
/// </summary>
public static class OutilsIaDonnees
{
    public static IEnumerable<OutilIa> Tous()
    {
        // The "#" first argument to Lister is passed as it stands, followed by the trimmed search
        // word, which is empty when absent. Each mission is projected to an anonymous object whose
        // property names become the JSON keys the model sees.
        yield return new OutilIa(
            "MISSION_Lister",
            "Lister les missions actives",
            "Liste les missions aux statuts actifs (ID, libellé, statut, tiers, démarrage), la plus récente d'abord, "
                + "filtrées par un mot cherché dans leurs textes.",
            new[] { new ParametreOutil("pRecherche", "Mot cherché dans les missions ; vide pour toutes") },
            arguments => ResultatOutil.Reussi(new MissionRepository()
                .Lister("#", Argument(arguments, "pRecherche"))
                .Select(mission => new
                {
                    id = mission.IdMission,
                    libelle = mission.Libelle,
                    statut = mission.StatutLibelle,
                    tiers = mission.TiersLibelle,
                    demarrage = mission.DemarrageLibelle,
                })
                .ToList()));

        yield return new OutilIa(
            "CA_Mois",
            "Chiffre d'affaires d'un mois",
            "Chiffre d'affaires d'un mois : acquis (validé), prévisionnel et revenu simulé.",
            new[] { new ParametreOutil("pMois", "Le mois, au format AAAA-MM") },
            arguments => DateTime.TryParseExact(Argument(arguments, "pMois"), "yyyy-MM", CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out DateTime mois)
                ? ResultatOutil.Reussi(CaDuMois(mois))
                : ResultatOutil.Echoue("Mois attendu au format AAAA-MM."));
    }

    /// <summary>Le chiffre d'affaires du mois, comme le panneau CA mensuel de l'agenda.</summary>
    private static CaMois CaDuMois(DateTime mois)
    {
        (decimal acquis, decimal prevu) = new TableauBordRepository().CaPrevisionnelMois(mois);
        // The month is returned twice, as an invariant yyyy-MM key and as a label in the current
        // culture; the simulated revenue is derived only from the forecast amount.
        return new CaMois(
            mois.ToString("yyyy-MM", CultureInfo.InvariantCulture),
            mois.ToString("MMMM yyyy", CultureInfo.CurrentCulture),
            acquis,
            prevu,
            ReglesMetier.RevenuSimule(prevu),
            Configuration.Devise);
    }

    /// <summary>
    /// A null dictionary or a missing key gives "".
    /// </summary>
    private static string Argument(IReadOnlyDictionary<string, string>? arguments, string nom) =>
        arguments != null && arguments.TryGetValue(nom, out string? valeur) ? valeur.Trim() : "";
}

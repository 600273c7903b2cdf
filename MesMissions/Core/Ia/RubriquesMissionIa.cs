using MesMissions.Data;

namespace MesMissions.Core.Ia;

/// <summary>
///   Rubriques interrogées par l'extraction : liste par défaut figée, allongée par les
///   paramètres.
/// </summary>
public static class RubriquesMissionIa
{
    public const string TypeParam = "IA_MISSION_RUB";

    public static IReadOnlyList<string> ParDefaut { get; } = new[]
    {
        "Libellé du poste", "Site d'origine", "Date de démarrage", "Durée en mois",
        "Lieu de travail", "Fréquence de télétravail", "Domaine d'activité",
        "Type de contrat", "Technologies", "Expériences demandées",
    };

    public static List<string> Toutes()
    {
        var rubriques = new List<string>(ParDefaut);
        // Parameter values are added after the defaults on every call. Blank values are skipped,
        // but kept values are not trimmed and duplicates are not removed.
        rubriques.AddRange(new ParametreRepository().Lister(TypeParam)
            .Select(parametre => parametre.Valeur)
            .Where(valeur => valeur.Trim().Length > 0));
        return rubriques;
    }

    /// <summary>Rubriques séparées par des virgules pour le prompt d'extraction.</summary>
    public static string Liste() => string.Join(",", Toutes());
}

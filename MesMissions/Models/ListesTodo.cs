using System.Linq;

namespace MesMissions.Models;

/// <summary>
/// Les colonnes du kanban : noms et libellés par défaut.
/// </summary>
public static class ListesTodo
{
    public const string AFaire = "Liste_AFaire";
    public const string EnCours = "Liste_EnCours";
    public const string Termine = "Liste_Terminé";

    public const string MotifIndispensable = "Une carte nouvelle s'y range par défaut.";

    /// <summary>
    /// For an unknown name, FirstOrDefault returns the default tuple, whose null Libelle makes
    /// Libelle fall back to the name itself.
    /// </summary>
    public static readonly (string Nom, string Libelle)[] ParDefaut =
    [
        (AFaire, "A faire"),
        (EnCours, "En cours"),
        (Termine, "Terminé"),
    ];

    /// <summary>Le libellé d'une colonne par défaut, sinon son nom.</summary>
    public static string Libelle(string nom)
        => ParDefaut.FirstOrDefault(colonne => colonne.Nom == nom).Libelle ?? nom;

    /// <summary>AFaire seule est indispensable.</summary>
    public static bool EstIndispensable(string nom) => nom == AFaire;

    /// <summary>Étapes par défaut du tableau de bord.</summary>
    public static readonly string[] EtapesTableauBordParDefaut =
    [
        AFaire,
    ];

    /// <summary>Nombre maximal d'étapes sur le tableau de bord.</summary>
    public const int MaxEtapesTableauBord = 2;
}

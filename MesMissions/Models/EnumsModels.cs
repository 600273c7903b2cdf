/*
 * Declares five pointage categories and three states of a mobile note.
 */
namespace MesMissions.Models;

public enum CategoriePointage {
    HorsMission,
    HorsRecapNonValide,
    HorsRecapValide,
    SurRecapNonValide,
    SurRecapValide,
}

public enum EtatNoteMobile {
    EnAttente,
    Convertie,
    Supprimee,
}

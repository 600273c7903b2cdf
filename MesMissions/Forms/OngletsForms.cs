/*
 * Declares the connection modes and the tab choices of several forms, each numbered implicitly
 * from zero, so a member's value equals its position.
 */
namespace MesMissions.Forms;

public enum ModeConnexion {
    Demarrage,
    Deverrouillage,
}

public enum OngletAgenda {
    Agenda,
    Pointages,
    Recapitulatifs,
}

public enum OngletBase {
    Structure,
    Import,
    Export,
}

public enum OngletMission {
    Description,
    DetailMission,
    Evenements,
    Prevision,
    Recapitulatifs,
    Fichiers,
}

public enum OngletTodoParametrage {
    Etapes,
    Categories,
}

/*
 * Declares the icon set, with Aucune as the zero default, and three theme modes.
 */
namespace MesMissions.Ui;

public enum Icone {
    Aucune,
    Cadenas,
    Reglages,
    Historique,
    Contact,
    Mallette,
    Calendrier,
    Alerte,
    Liste,
    Euro,
    Etiquette,
    Crayon,
    Document,
    Ia,
    Telephone,
    Releve,
}

public enum ModeTheme {
    Systeme,
    Clair,
    Sombre,
}

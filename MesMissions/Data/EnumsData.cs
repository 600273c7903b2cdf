/*
 * Declares five enums of filter, format, scope and data-type choices, each numbered implicitly
 * from zero.
 */
namespace MesMissions.Data;

public enum FiltreNotesMobiles {
    EnAttente,
    Converties,
    Toutes,
}

public enum FiltreValidation {
    Tous,
    Valides,
    NonValides,
}

public enum FormatExportRecap {
    Detaille,
    Simplifie,
}

public enum PorteeEvenement {
    Tous,
    ProspectionSeule,
    MissionSeule,
}

public enum TypeDonnee {
    Texte,
    Entier,
    Numerique,
    Autre,
}

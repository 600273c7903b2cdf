/*
 * Declares four value sets; only FormatBooleen numbers its members explicitly.
 */
namespace MesMissions.Core;

public enum AlerteEcheance {
    Aucune,
    Depassee,
    Tardive,
}

public enum FormatBooleen {
    /// <summary>
    /// Starting at 1 leaves the default value 0 without a named member.
    /// </summary>
    VraiFaux = 1,
    OuiNon = 2,
    OkErreur = 3,
}

public enum NiveauAlerte {
    Neutre,
    Positif,
    Alerte,
}

public enum TuileTdb {
    DateDuJour,
    MissionsEnAttente,
    Relances,
    CaPrevisionnel,
    Notes,
}

namespace MesMissions.Core;

/// <summary>
/// Les «&#160;premières fenêtres à l'ouverture&#160;» : quelle vue s'affiche à l'ouverture d'une base.
/// </summary>
public sealed class PremieresFenetres : Enumeration
{
    /// <summary>
    /// Enumeration methods are instance members, so callers go through this shared instance.
    /// </summary>
    public static readonly PremieresFenetres Instance = new();

    /// <summary>Rien au démarrage.</summary>
    public const string Aucune = "";
    public const string Missions = "MISSIONS";
    public const string Agenda = "AGENDA";
    public const string Previsionnel = "PREVISIONNEL";
    public const string Documents = "DOCUMENTS";

    /// <summary>
    /// Aucune is not listed, so no entry is offered for it, and Libelle("") returns an empty
    /// string.
    /// </summary>
    public override IReadOnlyList<ValeurEnumeree> Valeurs { get; } =
    [
        new(Missions, "Liste des missions"),
        new(Agenda, "Agenda"),
        new(Previsionnel, "CA Prévisionnel"),
        new(Documents, "Documents"),
    ];
}

/// <summary>
/// L'unité du compte à rebours d'un rappel : `MIN`, `HEURE`, `JOUR`, `SEM`, `MOIS`, `TRIM`, `AN`.
/// </summary>
public sealed class RappelDelaiTypes : Enumeration
{
    public static readonly RappelDelaiTypes Instance = new();

    /// <summary>
    /// Listed from the shortest unit to the longest; the codes are the stored values.
    /// </summary>
    public override IReadOnlyList<ValeurEnumeree> Valeurs { get; } =
    [
        new("MIN", "Minute(s)"),
        new("HEURE", "Heure(s)"),
        new("JOUR", "Jour(s)"),
        new("SEM", "Semaine(s)"),
        new("MOIS", "Mois"),
        new("TRIM", "Trimestre(s)"),
        new("AN", "An(s)"),
    ];
}

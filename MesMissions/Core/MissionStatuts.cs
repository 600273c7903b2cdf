/*
 * Defines the mission statuses as code constants plus an ordered list of code and label pairs.
 * Lookups go through the inherited ParCode and Libelle, which compare codes exactly, so accents
 * and case in a code must match.
 */
namespace MesMissions.Core;

/// <summary>
/// Les statuts d'une mission, par code stable — mêmes valeurs que la colonne du statut en base.
/// Un changement de valeur exigerait une migration explicite.
/// </summary>
public sealed class MissionStatuts : Enumeration
{
    /// <summary>
    /// Shared instance for calling ParCode and Libelle, which are instance members.
    /// </summary>
    public static readonly MissionStatuts Instance = new();

    /// <summary>
    /// Each constant repeats a code literal used in Valeurs. If the two differ, Libelle returns an
    /// empty string for that status.
    /// </summary>
    public const string Creation = "S_Création";
    public const string Postule = "S_Postulé";
    public const string EnCoursEsn = "S_EnCours";
    public const string EnCoursClient = "S_EnCrsClt";
    public const string Attente = "S_Attente";
    public const string Abandonne = "S_Abandonné";
    public const string PasReponse = "S_PasRéponse";
    public const string Annule = "S_Annulé";
    public const string Refuse = "S_Refusé";
    public const string Valide = "S_Validé";
    public const string Demarre = "S_Démarré";
    public const string Termine = "S_Terminé";

    /// <summary>
    /// Entry order is display order. A null, empty or unlisted code gives null from ParCode.
    /// </summary>
    public override IReadOnlyList<ValeurEnumeree> Valeurs { get; } =
    [
        new("S_Création", "Création"),
        new("S_Postulé", "Postulé"),
        new("S_EnCours", "En cours (Entretien ESN)"),
        new("S_EnCrsClt", "En cours (Entretien Client)"),
        new("S_Attente", "En attente (retardé)"),
        new("S_Abandonné", "Abandonné par moi"),
        new("S_PasRéponse", "Aucune réponse reçue"),
        new("S_Annulé", "Annulé par le client"),
        new("S_Refusé", "Refusé par le client"),
        new("S_Validé", "Validé par le client"),
        new("S_Démarré", "Démarré"),
        new("S_Terminé", "Terminé"),
    ];
}

using MesMissions.Data;

namespace MesMissions.Core;

/// <summary>
/// Mode d'évaluation :
/// si aucune clé de licence valide n'est enregistrée, l'application reste utilisable,
/// mais borne en volume la création de missions, de tiers et de contacts.
///
/// L'état est calculé à l'instant. L'avertissement, lui, n'est donné
/// qu'une fois : le fait qu'il a été vu est mémorisé.
/// </summary>
public static class ModeEvaluation
{
    /// <summary>
    /// These bounds feed both the warning text and the refusal messages, so changing one updates
    /// both.
    /// </summary>
    public const int MaxMissions = 5;
    public const int MaxTiers = 5;
    public const int MaxContacts = 10;

    /// <summary>Type de paramètre utilisé pour mémoriser l'avertissement déjà montré.</summary>
    public const string TypeParam = "SYSTEM";
    public const string CleAvertissement = "EVAL_AVERTI";

    /// <summary>Libellé du compteur de la tuile « Etat général ».</summary>
    public const string LibelleTuile = "Version d'évaluation";

    /// <summary>
    /// One repository instance is shared by every call of this static class.
    /// </summary>
    private static readonly ParametreRepository Parametres = new();

    /// <summary>Actif tant qu'aucune licence valide n'est enregistrée.</summary>
    public static bool Actif => !SecuriteLicence.DateValiditeEnregistree().HasValue || !SecuriteLicence.EstValide();

    /// <summary>Texte affiché dans l'avertissement initial.</summary>
    public static string Avertissement
        => AvecLesLimites("Aucune clé de licence n'est enregistrée : l'application fonctionne en version d'évaluation.");

    /// <summary>
    /// Texte affiché quand la licence enregistrée existe mais a expiré :
    /// l'application retombe en version d'évaluation.
    /// </summary>
    public static string AvertissementLicenceEchue(DateTime echeance)
        => AvecLesLimites("La licence a expiré le " + OutilsDate.VersChaine(echeance) + " : l'application fonctionne en version d'évaluation.");

    /// <summary>
    /// L'avertissement d'évaluation, corps variable mais limites communes : les
    /// bornes sont décrites ici, et leurs refus (<see cref="RefusMission"/>,
    /// <see cref="RefusTiers"/>, <see cref="RefusContact"/>) ne les
    /// répètent pas — un seul endroit à tenir à jour.
    /// </summary>
    private static string AvecLesLimites(string entete)
        => entete + Environment.NewLine + Environment.NewLine
           + "Dans ce mode, la création de certains éléments est limitée :" + Environment.NewLine
           + $"— {MaxMissions} missions au maximum ;" + Environment.NewLine
           + $"— {MaxTiers} tiers au maximum ;" + Environment.NewLine
           + $"— {MaxContacts} contacts au maximum." + Environment.NewLine + Environment.NewLine
           + "Le reste de l'application est utilisable sans restriction. Saisissez une clé de licence pour lever ces limites.";

    /// <summary>Résumé court des limites, pour les infobulles et bannières.</summary>
    public static string ResumeLimites
        => $"{MaxMissions} missions, {MaxTiers} tiers, {MaxContacts} contacts au maximum";

    /// <summary>Indique si l'avertissement a déjà été présenté au moins une fois.</summary>
    public static bool AvertissementDejaVu
        => Parametres.Lire(TypeParam, CleAvertissement).Trim().Length > 0;

    /// <summary>Enregistre le fait que l'avertissement a déjà été vu.</summary>
    public static void MarquerAvertissementVu() => Parametres.Ecrire(TypeParam, CleAvertissement, "1");

    /// <summary>Message de refus de création d'une mission, ou "" si la création est permise.</summary>
    public static string RefusMission()
        => Refus(() => new MissionRepository().Compter(), MaxMissions, "missions");

    /// <summary>Message de refus de création d'un tiers, ou "" si la création est permise.</summary>
    public static string RefusTiers()
        => Refus(() => new TiersRepository().Compter(), MaxTiers, "tiers");

    /// <summary>Message de refus de création d'un contact, ou "" si la création est permise.</summary>
    public static string RefusContact()
        => Refus(() => new ContactRepository().Compter(), MaxContacts, "contacts");

    /// <summary>
    /// Message de refus de création d'une entité bornée, ou "" si la création
    /// est permise : tout est permis tant que le plafond n'est pas atteint.
    /// </summary>
    private static string Refus(Func<int> compter, int maximum, string elements)
    {
        // Actif is tested first, so with a valid licence the count is never queried. The cap is
        // inclusive: with MaxMissions at 5, four existing missions allow a fifth, and five refuse
        // a sixth.
        if (!Actif || compter() < maximum)
            return "";
        return $"Version d'évaluation : {maximum} {elements} au maximum." + Environment.NewLine + Environment.NewLine
               + "Saisissez une clé de licence pour lever cette limite. Les fiches existantes restent modifiables.";
    }
}

/*
 * Builds a mission title from a stored template by replacing each known marker, ignoring case,
 * with text taken from the mission or from parameter lookups. The template is read through
 * ParametreRepository under a fixed type and key. When the template is blank, the title joins the
 * label, reference and main location instead. Otherwise Composer walks the marker list in order,
 * asks Valeur for each marker's text and substitutes it.
 */
using System.Globalization;
using MesMissions.Data;
using MesMissions.Models;

namespace MesMissions.Core;

/// <summary>Les marqueurs du titre d'une mission, et la façon dont ils se remplissent.</summary>
public static class TitreMission
{
    /// <summary>
    /// Type and key of the parameter that holds the title template, which Modele reads with an
    /// empty default.
    /// </summary>
    public const string TypeParam = "CONFIG";
    public const string CleParam = "MISSION_TITRE";

    /// <summary>Le modèle du titre ; vide s'il n'a pas encore été réglé.</summary>
    public static string Modele() => new ParametreRepository().Lire(TypeParam, CleParam, "");

    /// <summary>
    /// Composition uses only the first item of each pair; a marker listed here without a matching
    /// case in Valeur is replaced by an empty string.
    /// </summary>
    public static IReadOnlyList<MarqueurTitre> Marqueurs { get; } =
    [
        new MarqueurTitre("{Libellé}", "Libellé"),
        new MarqueurTitre("{Réf}", "Référence"),
        new MarqueurTitre("{Lieu}", "Lieu principal"),
        new MarqueurTitre("{Date_saisie}", "Date de saisie"),
        new MarqueurTitre("{Date_démarrage}", "Date de démarrage"),
        new MarqueurTitre("{Démarrage_ASAP}", "Démarrage ASAP"),
        new MarqueurTitre("{Statut}", "Statut de mission"),
        new MarqueurTitre("{Origine}", "Origine"),
        new MarqueurTitre("{Durée}", "Durée"),
        new MarqueurTitre("{Remote_Taux}", "Taux de télétravail"),
        new MarqueurTitre("{NbJour_Mois}", "Nombre de jours travaillés par mois"),
        new MarqueurTitre("{Contact_Nom}", "Nom du contact"),
        new MarqueurTitre("{Tiers_Nom}", "Nom du client/ESN"),
        new MarqueurTitre("{Type_Contrat}", "Type de contrat"),
        new MarqueurTitre("{TJM}", "TJM validé/proposé"),
        new MarqueurTitre("{Intérêt}", "Intérêt de la mission /5"),
        new MarqueurTitre("{Domaine}", "Domaine d'activité"),
        new MarqueurTitre("{DH_création}", "Date/heure de création"),
        new MarqueurTitre("{DH_modif}", "Date/heure de modification"),
    ];

    /// <summary>Le titre proposé pour la mission.</summary>
    public static string Composer(Mission mission) => Composer(Modele(), mission);

    /// <remarks>
    /// Sans modèle, le titre assemble le libellé, la référence et le lieu principal.
    /// </remarks>
    public static string Composer(string modele, Mission mission)
    {
        // A template made only of whitespace counts as empty, so it gives the default assembly
        // rather than blank spaces.
        if (modele.Trim().Length == 0)
            return Libelles.Assembler(" ", mission.Libelle, mission.Reference, mission.LieuPrincipal);

        var titre = modele;
        // Each step runs over the whole current text, so a value inserted earlier that itself
        // contains a later marker, such as a label holding {Lieu}, is replaced too. Every marker's
        // value is computed even when the template never uses it.
        foreach (var (marqueur, _) in Marqueurs)
            titre = Remplacer(titre, marqueur, Valeur(marqueur, mission));
        return titre;
    }

    /// <summary>
    /// Case is ignored, so {réf} and {RÉF} both match {Réf}, and every occurrence is replaced.
    /// </summary>
    private static string Remplacer(string texte, string marqueur, string valeur) =>
        texte.Replace(marqueur, valeur, StringComparison.OrdinalIgnoreCase);

    private static string Valeur(string marqueur, Mission mission)
    {
        var parametres = new ParametreRepository();

        // Numeric markers give an empty string for zero or negative values rather than printing 0.
        // Origin, contract type and domain are parameter lookups with an empty default.
        return marqueur switch
        {
            "{Libellé}" => mission.Libelle,
            "{Réf}" => mission.Reference,
            "{Lieu}" => mission.LieuPrincipal,
            "{Date_saisie}" => OutilsDate.VersChaine(mission.DateSaisie, "d", ""),
            "{Date_démarrage}" => OutilsDate.VersChaine(mission.DateDemarrage, "d", ""),
            "{Démarrage_ASAP}" => mission.DemarrageAsap ? "ASAP" : "",
            "{Statut}" => mission.StatutLibelle,
            "{Origine}" => parametres.Lire("ORIGINE", mission.OrigineCode, ""),
            "{Durée}" => mission.DureeLibelle,
            "{Remote_Taux}" => mission.RemoteLibelle,
            "{NbJour_Mois}" => mission.NbJoursTravailles > 0 ? mission.NbJoursTravailles.ToString(CultureInfo.InvariantCulture) : "",
            "{Contact_Nom}" => Libelles.Contact(mission.IdContact, Libelles.FormatContact.PrenomNom),
            "{Tiers_Nom}" => Libelles.Tiers(mission.IdTiers, Libelles.FormatTiers.Libelle),
            "{Type_Contrat}" => parametres.Lire("CONTRAT", mission.TypeContrat, ""),
            "{TJM}" => mission.TjmRetenu > 0 ? Configuration.FormateMontant((decimal)mission.TjmRetenu) : "",
            "{Intérêt}" => mission.Interessant > 0 ? mission.Interessant.ToString(CultureInfo.InvariantCulture) : "",
            "{Domaine}" => parametres.Lire("ACTIVITE", mission.DomaineActivite, ""),
            "{DH_création}" => DateHeure(mission.CreationDh),
            "{DH_modif}" => DateHeure(mission.ModifDh),
            _ => "",
        };
    }

    /// <summary>
    /// A missing date or DateTime.MinValue gives an empty string; any other date is written as
    /// day/month/year hours:minutes using French formatting.
    /// </summary>
    private static string DateHeure(DateTime? quand) =>
        quand is { } date && date != DateTime.MinValue ? date.ToString("dd/MM/yyyy HH:mm", CultureInfo.GetCultureInfo("fr-FR")) : "";
}

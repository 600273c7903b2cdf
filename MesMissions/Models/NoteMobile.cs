using MesMissions.Core;

namespace MesMissions.Models
{
    /// <summary>
    /// Note saisie sur l'application mobile et reçue sur le PC.
    /// Le mobile renvoie un n° de mission PC et un identifiant choisi par le mobile
    /// (<see cref="IdDistant"/>).
    /// Tant que la note n'est pas rattachée, la cible reste à 0.
    /// </summary>
    public class NoteMobile
    {
        public long IdNoteMobile { get; set; }

        /// <summary>Identifiant de la note côté mobile.</summary>
        public string IdDistant { get; set; } = "";

        /// <summary><see cref="TypesNoteMobile"/> : EVENEMENT, TODO ou DOCUMENT.</summary>
        public string Type { get; set; } = "";

        public string Texte { get; set; } = "";

        /// <summary>N° de mission PC, tel que connu du mobile.</summary>
        public long IdMission { get; set; }

        public string MissionLibelle { get; set; } = "";

        /// <summary>Date de saisie sur le mobile, sous forme de texte.</summary>
        public string SaisieLe { get; set; } = "";

        /// <summary>Horodatage de réception sur le PC.</summary>
        public DateTime ReceptionDh { get; set; }

        public EtatNoteMobile Etat { get; set; }

        /// <summary>Table visée, ou vide s'il n'y en a pas.</summary>
        public string CibleTable { get; set; } = "";

        /// <summary>
        /// Stays 0 while the note is not attached, together with an empty CibleTable.
        /// </summary>
        public long CibleId { get; set; }

        /// <summary>Date de conversion en évènement/tâche/document (null = non convertie).</summary>
        public DateTime? ConversionDh { get; set; }

        /// <summary>Date de saisie sur le mobile — null si le champ est invalide.</summary>
        public DateTime? Saisie =>
            DateTimeOffset.TryParse(SaisieLe, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var d)
            ? d.LocalDateTime
            : null;

        /// <summary>Libellé du type pour l'affichage.</summary>
        public string TypeLibelle => TypesNoteMobile.Libelle(Type);
    }

    /// <summary>
    /// Types de notes envoyés par le mobile.
    /// </summary>
    public static class TypesNoteMobile
    {
        /// <summary>
        /// This is the same empty value that Normaliser returns for an unknown or null code.
        /// </summary>
        public const string Aucun = "";

        /// <summary>
        /// Codes are matched exactly and case-sensitively, so any other spelling is normalised to
        /// empty and gets an empty label.
        /// </summary>
        public const string Evenement = "EVENEMENT";
        public const string Todo = "TODO";
        public const string Document = "DOCUMENT";

        /// <summary>
        /// Unknown or empty codes get an empty label rather than the raw code.
        /// </summary>
        public static string Libelle(string code) => code switch
        {
            Evenement => "Évènement",
            Todo => "Todo",
            Document => "Document",
            _ => "",
        };

        /// <summary>Normalise un type reçu : valeur inconnue -> vide.</summary>
        public static string Normaliser(string? code) => code switch
        {
            Evenement or Todo or Document => code!,
            _ => "",
        };
    }
}

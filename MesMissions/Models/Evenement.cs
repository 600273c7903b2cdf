using MesMissions.Core;

namespace MesMissions.Models;

/// <summary>
/// Un évènement du suivi : appel, mail, rendez-vous… rattaché à une mission,
/// ou de prospection (sans mission).
/// </summary>
public class Evenement
{
    /// <summary>
    /// With IdMission 0, the event is prospection, not tied to a mission.
    /// </summary>
    public long IdEventx { get; set; }

    /// <summary>Mission de l'évènement ; 0 = prospection.</summary>
    public long IdMission { get; set; }

    /// <summary>
    /// Date and time are held apart. DateHeure joins them: a date with EventHeure 14:30 gives that
    /// day at 14:30, and with no hour it gives midnight.
    /// </summary>
    public DateTime? EventDate { get; set; }
    public TimeSpan? EventHeure { get; set; }

    /// <summary>Code de l'action (<see cref="ActionsEvent"/>).</summary>
    public string EventType { get; set; } = "";

    /// <summary>Contact principal ; 0 = aucun.</summary>
    public long IdContact { get; set; }

    /// <summary>Les contacts secondaires, séparés par des « ; ».</summary>
    public string AutresContacts { get; set; } = "";

    /// <summary>Compte rendu, en HTML.</summary>
    public string EventDetail { get; set; } = "";
    public DateTime CreationDh { get; set; }
    public DateTime? ModifDh { get; set; }

    /// <summary>Libellé de la mission, lu par jointure (affichage seulement).</summary>
    public string MissionLibelle { get; set; } = "";

    /// <summary>Prénom et nom du contact principal, lus par jointure (affichage seulement).</summary>
    public string ContactLibelle { get; set; } = "";

    public string ActionLibelle => ActionsEvent.Instance.LibelleAction(EventType);

    /// <summary>L'heure en HH:mm ; vide sans heure.</summary>
    public string HeureLibelle => OutilsHeure.VersChaine(EventHeure);

    /// <summary>La date et l'heure réunies (minuit sans heure) ; null sans date.</summary>
    public DateTime? DateHeure => EventDate is { } date ? date.Date + (EventHeure ?? TimeSpan.Zero) : null;

    /// <summary>
    /// La date et l'action sont obligatoires.
    /// </summary>
    public string Valider()
    {
        // Date comes before action, so an event missing both reports only the date.
        if (EventDate is null)
            return "La date est obligatoire.";
        if (string.IsNullOrWhiteSpace(EventType))
            return "L'action est obligatoire.";
        return "";
    }
}

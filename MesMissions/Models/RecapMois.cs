using MesMissions.Core;

namespace MesMissions.Models;

/// <summary>
/// Une ligne de suivi mensuel, par mission, CA compris.
/// </summary>
public class RecapMois
{
    public long IdRecapMois { get; set; }

    /// <summary>Premier jour du mois : l'ancre du suivi.</summary>
    public DateTime? PeriodeDebut { get; set; }
    public long IdTiers { get; set; }
    public long IdMission { get; set; }

    public bool Valide { get; set; }

    public bool Facture { get; set; }

    /// <summary>
    /// When this is null, DateFacture uses the day before the same day of the next month. A
    /// PeriodeDebut of 1 March gives 31 March, but 15 January would give 14 February.
    /// </summary>
    public DateTime? FactureLe { get; set; }

    /// <summary>CA HT du mois.</summary>
    public decimal CaHt { get; set; }

    public decimal NbHeures { get; set; }
    /// <summary>
    /// JoursRetenus prefers NbJoursForces only when it is above 0, so a zero or negative forced
    /// value falls back to this one.
    /// </summary>
    public decimal NbJours { get; set; }

    /// <summary>Les jours tels que facturés, quand ils diffèrent du calendrier.
    /// 0 = non renseigné → NbJours fait foi (JoursRetenus).</summary>
    public decimal NbJoursForces { get; set; }

    /// <summary>
    /// When true, Valider requires FactureRegleeLe. The flag is also passed to the due-date alert.
    /// </summary>
    public bool FactureReglee { get; set; }
    public DateTime? FactureRegleeLe { get; set; }
    public decimal FactureRegleeMontant { get; set; }
    public decimal FactureFraisDeduits { get; set; }
    public decimal TotalCaNet { get; set; }
    public DelaiReglement DelaiReglement { get; set; } = DelaiReglement.Vide;
    public string DetailFacture { get; set; } = "";
    public string Commentaire { get; set; } = "";
    public DateTime CreationDh { get; set; }
    public DateTime? ModifDh { get; set; }

    /// <summary>
    /// Les jours effectivement facturés : NbJoursForces quand il est
    /// renseigné, sinon NbJours.
    /// </summary>
    public decimal JoursRetenus => NbJoursForces > 0 ? NbJoursForces : NbJours;

    /// <summary>
    /// Date de facture par défaut : la veille du même jour du mois suivant,
    /// soit le dernier jour du mois de la période.
    /// </summary>
    public static DateTime? DateFactureDe(DateTime? periodeDebut)
        => periodeDebut is { } debut ? debut.AddMonths(1).AddDays(-1) : null;

    /// <summary>
    /// La date de facture saisie ou, à défaut, celle par défaut.
    /// </summary>
    public DateTime? DateFacture
        => FactureLe ?? DateFactureDe(PeriodeDebut);

    /// <summary>
    /// Le message d'erreur, vide quand la ligne est valide.
    /// </summary>
    public string Valider()
    {
        // The checks run in this order, and only the first failure is returned.
        if (PeriodeDebut is null)
            return "La période est obligatoire.";
        // 0, the default for a new line, counts as no mission.
        if (IdMission <= 0)
            return "La mission est obligatoire.";
        if (FactureReglee && FactureRegleeLe is null)
            return "La date de règlement est obligatoire quand la facture est réglée.";
        // FactureReglee SANS date de facture est permise.
        return "";
    }

    /// <summary>
    /// L'échéance, dérivée de la date de facture et du délai de règlement.
    /// </summary>
    public DateTime? Echeance
        => DateFacture is { } factureLe ? DelaiReglement.Echeance(factureLe) : null;

    /// <summary>L'alerte d'échéance (ReglesMetier.AlerteDeLEcheance), calculée
    /// sur Echeance.</summary>
    public AlerteEcheance AlerteEcheance(DateTime aujourdhui)
        => ReglesMetier.AlerteDeLEcheance(Echeance, FactureReglee, aujourdhui);
}

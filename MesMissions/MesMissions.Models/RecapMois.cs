/*
 * Holds one monthly recap for a client and mission: worked totals, invoicing and payment state,
 * audit timestamps and payment delay, with JoursRetenus choosing the day count that reports use.
 */
using MesMissions.Core;

namespace MesMissions.Models;

public class RecapMois
{
    public long IdRecapMois { get; set; }
    public DateTime? PeriodeDebut { get; set; }
    public long IdTiers { get; set; }
    public long IdMission { get; set; }
    public bool Valide { get; set; }
    public bool Facture { get; set; }
    public string DetailFacture { get; set; } = "";
    public decimal CaHt { get; set; }
    public decimal NbHeures { get; set; }
    public decimal NbJours { get; set; }
    public decimal NbJoursForces { get; set; }
    public string Commentaire { get; set; } = "";
    public bool FactureReglee { get; set; }
    public DateTime? FactureRegleeLe { get; set; }
    public decimal FactureRegleeMontant { get; set; }
    public decimal FactureFraisDeduits { get; set; }
    public decimal TotalCaNet { get; set; }
    public DateTime CreationDh { get; set; }
    public DateTime? ModifDh { get; set; }
    public DelaiReglement DelaiReglement { get; set; } = new();
    public DateTime? FactureLe { get; set; }

    /// <summary>
    /// A forced count wins whenever it is above zero. For example, NbJours 18 with NbJoursForces 20
    /// gives 20, while NbJoursForces 0 gives 18.
    /// </summary>
    public decimal JoursRetenus => NbJoursForces > 0 ? NbJoursForces : NbJours;
}

/*
 * Builds a business plan from a daily rate and a number of days worked. Revenue is rate times
 * days. Each charge becomes an amount by its calculation type: a fixed sum ("CT_Mnt"), a per-day
 * sum ("CT_Jour"), or otherwise a percentage of a base. That base is either revenue or the sum of
 * earlier charges of a named type, worked out recursively. The totals split charges into
 * remuneration and the rest, Resultat combines them, and the formatting helpers map the same types
 * to display units.
 */
namespace MesMissions.Core;

/// <summary>Calcul du business plan d'après le TJM.</summary>
public static class CalculBusinessPlan
{
    /// <summary>Chiffre d'affaires = TJM × jours travaillés.</summary>
    public static decimal ChiffreAffaires(decimal tjm, int joursTravailles)
    {
        return tjm * joursTravailles;
    }

    /// <summary>Montant d'une charge, selon son type de calcul.</summary>
    public static decimal Montant(ChargeCalcul charge, decimal tjm, int joursTravailles, IReadOnlyList<ChargeCalcul> charges)
    {
        // Any type other than the two fixed kinds is treated as a percentage, and only in that
        // case is revenue computed and passed on.
        return charge.CalculType switch
        {
            "CT_Mnt" => charge.Valeur,
            "CT_Jour" => charge.Valeur * joursTravailles,
            _ => MontantSurBase(ChiffreAffaires(tjm, joursTravailles), joursTravailles, charge, charges)
        };
    }

    /// <summary>
    /// Montant d'un pourcentage appliqué à une base. La base est soit le chiffre d'affaires,
    /// soit la somme des charges précédentes dont le type est celui désigné par la base.
    /// </summary>
    public static decimal MontantSurBase(decimal chiffreAffaires, int joursTravailles, ChargeCalcul charge, IReadOnlyList<ChargeCalcul> charges)
    {
        if (TypesCharge.BaseChiffreAffaires(charge.CalculBase))
        {
            // Fixed types are handled here as well because this method is public and can be called
            // directly; a percentage of revenue, e.g. 20 on 10 000, gives 2 000.
            return charge.CalculType switch
            {
                "CT_Mnt" => charge.Valeur,
                "CT_Jour" => charge.Valeur * joursTravailles,
                _ => chiffreAffaires * charge.Valeur / 100m
            };
        }

        var baseCharge = 0m;
        foreach (var autre in charges)
        {
            // The type match ignores case. Only strictly lower Ordre counts, so a charge never
            // includes itself and each recursive call works on a lower Ordre.
            if (string.Equals(autre.ChargeType, charge.CalculBase, StringComparison.OrdinalIgnoreCase)
                && autre.Ordre < charge.Ordre)
            {
                baseCharge += autre.CalculType switch
                {
                    "CT_Mnt" => autre.Valeur,
                    "CT_Jour" => autre.Valeur * joursTravailles,
                    _ => MontantSurBase(chiffreAffaires, joursTravailles, autre, charges)
                };
            }
        }
        // With matching charges of 1 000 and 500 and a Valeur of 10, this gives 150; with no match
        // it gives 0.
        return baseCharge * charge.Valeur / 100m;
    }

    /// <summary>Total des charges (hors rémunérations).</summary>
    public static decimal TotalCharges(decimal tjm, int joursTravailles, IReadOnlyList<ChargeCalcul> charges)
    {
        // The full list is passed to Montant so percentage charges can find their base among all
        // charges, remuneration ones included.
        return charges
            .Where(charge => TypesCharge.Effectif(charge.ChargeType) != "REMUNERATION")
            .Sum(charge => Montant(charge, tjm, joursTravailles, charges));
    }

    /// <summary>Total des rémunérations.</summary>
    public static decimal TotalRemuneration(decimal tjm, int joursTravailles, IReadOnlyList<ChargeCalcul> charges)
    {
        return charges
            .Where(charge => TypesCharge.Effectif(charge.ChargeType) == "REMUNERATION")
            .Sum(charge => Montant(charge, tjm, joursTravailles, charges));
    }

    public static ResultatBusinessPlan Resultat(decimal tjm, int joursTravailles, IReadOnlyList<ChargeCalcul> charges)
    {
        var chiffreAffaires = ChiffreAffaires(tjm, joursTravailles);
        var totalCharges = TotalCharges(tjm, joursTravailles, charges);
        var totalRemuneration = TotalRemuneration(tjm, joursTravailles, charges);
        var bilanCharges = chiffreAffaires - totalCharges - totalRemuneration;
        // This adds remuneration back: revenue 100 000, charges 30 000 and remuneration 50 000
        // give a balance of 20 000, net income of 70 000 and a 70% ratio.
        var revenuNet = bilanCharges + totalRemuneration;
        // The ratio is 0 when revenue is not positive, which avoids dividing by zero.
        return new ResultatBusinessPlan(
            chiffreAffaires,
            totalCharges,
            totalRemuneration,
            bilanCharges,
            revenuNet,
            chiffreAffaires > 0 ? revenuNet / chiffreAffaires * 100m : 0m);
    }

    /// <summary>Présentation d'un montant, selon son type de calcul (€, € / J, ou %).</summary>
    public static string FormaterValeur(decimal valeur, string calculType)
    {
        // Unknown types fall back to a percentage, matching how Montant treats them.
        return calculType switch
        {
            "CT_Mnt" => $"{valeur:N2} {Configuration.Devise}",
            "CT_Jour" => $"{valeur:N2} /J",
            _ => $"{valeur:N2} %"
        };
    }

    /// <summary>
    /// Gives the unit label only, with the same mapping as FormaterValeur.
    /// </summary>
    public static string Unite(string calculType)
    {
        return calculType switch
        {
            "CT_Mnt" => Configuration.Devise,
            "CT_Jour" => Configuration.Devise + " / jour",
            _ => "%"
        };
    }
}

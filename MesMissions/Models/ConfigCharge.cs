namespace MesMissions.Models;

/// <summary>
/// Une charge du catalogue des business plans : montant fixe, taux sur une base, ou prix par jour.
/// </summary>
public class ConfigCharge
{
    /// <summary>
    /// Code stays empty for charges the user creates.
    /// </summary>
    public long IdConfigCharge { get; set; }

    /// <summary>Code court des charges par défaut ; vide pour une charge créée par l'utilisateur.</summary>
    public string Code { get; set; } = "";

    /// <summary>Code du paramètre CHARGE_TYPE : CHARGE ou REMUNERATION.</summary>
    public string ChargeType { get; set; } = "";
    public string ChargeLibelle { get; set; } = "";

    /// <summary>Mode de calcul (<see cref="Core.TypesCalculCharge"/>) : CT_Mnt, CT_Taux ou CT_Jour.</summary>
    public string TypeCalcul { get; set; } = "";

    /// <summary>Base d'un taux : un code CHARGE_TYPE, ou « - » / vide pour le chiffre d'affaires.</summary>
    public string BaseCalcul { get; set; } = "";

    /// <summary>Montant, taux (%) ou prix par jour, selon <see cref="TypeCalcul"/>.</summary>
    public decimal MontantCalcul { get; set; }
    /// <summary>
    /// With CT_Taux, MontantCalcul is a percentage of the base. For example, 20 on a turnover of
    /// 100000 gives 20000.
    /// </summary>
    public string Commentaire { get; set; } = "";
    public DateTime CreationDh { get; set; }
    public DateTime? ModifDh { get; set; }

    /// <summary>
    /// Le libellé est obligatoire.
    /// </summary>
    public string Valider()
    {
        // Only ChargeLibelle is checked. Type, mode and amount are not validated here.
        if (string.IsNullOrWhiteSpace(ChargeLibelle))
            return "Le libellé est obligatoire.";
        return "";
    }
}

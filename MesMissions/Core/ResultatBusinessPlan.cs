namespace MesMissions.Core;

/// <summary>
/// Le résultat d'une simulation de business plan : les totaux calculés et le
/// taux dont la rémunération nette dérive.
/// </summary>
public sealed record ResultatBusinessPlan(
  decimal ChiffreAffaires,
  decimal TotalCharges,
  decimal Remuneration,
  decimal Benefice,
  decimal RemunerationNette,
  decimal Taux)
{
  /// <summary>
  /// La rémunération nette répartie sur douze mois.
  /// </summary>
  public decimal RemunerationMensuelle => RemunerationNette / 12;
}

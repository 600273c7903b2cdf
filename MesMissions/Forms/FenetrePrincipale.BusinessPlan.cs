namespace MesMissions.Forms;

/// <summary>
/// Le business plan : l'écran des trois années dans le menu Suivi ; sa configuration (plans) et
/// le catalogue des charges dans le menu Paramétrage.
/// </summary>
public sealed partial class FenetrePrincipale
{
    partial void BrancherBusinessPlan()
    {
        // The plan screen itself goes under Suivi. Its settings and the charge catalogue go under
        // Paramétrage.
        Entree(_menuSuivi, "Business plan", () => Ouvrir<BusinessPlanForm>());
        Entree(_menuParametrage, "Business plans", () => Ouvrir<BusinessPlanConfigForm>());
        Entree(_menuParametrage, "Charges du business plan", () => Ouvrir<BusinessChargeListForm>());
    }
}

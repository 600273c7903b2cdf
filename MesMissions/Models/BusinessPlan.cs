namespace MesMissions.Models;

/// <summary>
/// Un business plan : un modèle (année 0, sans plan père) ou sa déclinaison pour une année.
/// </summary>
public class BusinessPlan
{
    /// <summary>
    /// A model has Annee 0 and IdBusinessPere 0; a yearly version points to its model.
    /// </summary>
    public long IdBusinessPlan { get; set; }
    public string Libelle { get; set; } = "";

    /// <summary>Année de la déclinaison ; 0 = modèle.</summary>
    public int Annee { get; set; }

    /// <summary>Le modèle dont le plan est la déclinaison ; 0 = racine.</summary>
    public long IdBusinessPere { get; set; }

    /// <summary>
    /// ChiffreAff is stored, not computed here. For example, a Tjm of 500 and 200 worked days give
    /// 100000.
    /// </summary>
    public decimal Tjm { get; set; }

    /// <summary>Jours travaillés sur l'année.</summary>
    public int NbjTravaille { get; set; }

    /// <summary>Chiffre d'affaires : TJM × jours travaillés.</summary>
    public decimal ChiffreAff { get; set; }
    public string Commentaire { get; set; } = "";
    public DateTime CreationDh { get; set; }
    public DateTime? ModifDh { get; set; }

    /// <summary>
    /// Le libellé est obligatoire.
    /// </summary>
    public string Valider()
    {
        // A libellé made only of blanks is refused. An empty return means valid.
        if (string.IsNullOrWhiteSpace(Libelle))
            return "Le libellé est obligatoire.";
        return "";
    }
}

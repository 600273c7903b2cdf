namespace MesMissions.Core;

/// <summary>
/// Types de calcul d'une charge ou d'une rémunération (CT_*) : montant fixe,
/// en % de la base, ou PU par jour.
/// </summary>
public sealed class TypesCalculCharge : Enumeration
{
  /// <summary>La charge est un montant fixe (CT_Mnt).</summary>
  public const string Montant = "CT_Mnt";

  /// <summary>La charge est un pourcentage de la base (CT_Taux).</summary>
  public const string Taux = "CT_Taux";

  /// <summary>La charge est un PU par jour (CT_Jour).</summary>
  public const string ParJour = "CT_Jour";

  /// <summary>
  /// Shared instance, so callers don't build their own. The class holds no state besides the fixed
  /// list below, so one instance serves every caller.
  /// </summary>
  public static readonly TypesCalculCharge Instance = new();

  /// <summary>
  /// Each entry pairs a stored code with its label. The codes are the constants above, so a
  /// CalculType saved as CT_Mnt, CT_Taux or CT_Jour finds its label here. A code added to this list
  /// without a matching constant (or the reverse) would leave stored values and labels out of step.
  /// </summary>
  public override IReadOnlyList<ValeurEnumeree> Valeurs { get; } =
  [
    new(Montant, "Montant fixe"),
    new(Taux, "Taux (%)"),
    new(ParJour, "PU par jour"),
  ];
}

/// <summary>
/// Types de charge du business plan : charge d'exploitation ou rémunération.
/// </summary>
public static class TypesCharge
{
  /// <summary>Nom des types de charge.</summary>
  public const string Type = "CHARGE_TYPE";

  /// <summary>Charge d'exploitation — valeur par défaut à l'affichage.</summary>
  public const string Charge = "CHARGE";

  /// <summary>Rémunération.</summary>
  public const string Remuneration = "REMUNERATION";

  /// <summary>
  /// Base de calcul portant sur le chiffre d'affaires (affiché tel quel pour
  /// que l'utilisateur le reconnaisse).
  /// </summary>
  public const string LibelleChiffreAffaires = "<Chiffre d'affaire>";

  /// <summary>
  /// Types proposés à l'affichage. La Charge, en tête, est la valeur par défaut.
  /// </summary>
  public static readonly IReadOnlyList<ValeurEnumeree> ParDefaut =
  [
    new(Charge, "Charge"),
    new(Remuneration, "Rémunération"),
  ];

  /// <summary>
  /// Le type effectif : La Charge à la place d'une valeur vide ou des
  /// marqueurs « - » et « -1 ».
  /// </summary>
  public static string Effectif(string? type) =>
    string.IsNullOrWhiteSpace(type) || type is "-" or "-1" ? Charge : type;

  /// <summary>
  /// La base de calcul désigne le chiffre d'affaires — la base vide ou les
  /// marqueurs « - » et « -1 » valent tous CA.
  /// </summary>
  public static bool BaseChiffreAffaires(string? base_) =>
    string.IsNullOrWhiteSpace(base_) || base_ is "-" or "-1";
}

/// <summary>
/// Un calcul d'une charge ou d'une rémunération : le type du calcul, son
/// libellé, sa base éventuelle et la valeur, rapportés à une configuration de
/// charge.
/// </summary>
public sealed class ChargeCalcul
{
  /// <summary>La charge du business plan à laquelle ce calcul appartient.</summary>
  public long IdBusinessCharge { get; set; }

  /// <summary>La configuration de charge concernée.</summary>
  public long IdConfigCharge { get; set; }

  /// <summary>Le type de charge (voir <see cref="TypesCharge"/>).</summary>
  public string ChargeType { get; set; } = "";

  /// <summary>Le libellé du calcul (« Loyer », « Salaire », etc.).</summary>
  public string Libelle { get; set; } = "";

  /// <summary>Le type de calcul (CT_Mnt, CT_Taux ou CT_Jour).</summary>
  public string CalculType { get; set; } = TypesCalculCharge.Montant;

  /// <summary>La base de calcul.</summary>
  public string CalculBase { get; set; } = "";

  /// <summary>L'ordre du calcul à l'affichage.</summary>
  public int Ordre { get; set; }

  /// <summary>La valeur du calcul.</summary>
  public decimal Valeur { get; set; }

  /// <summary>Une copie de ce calcul.</summary>
  public ChargeCalcul Copie() => (ChargeCalcul)MemberwiseClone();
}

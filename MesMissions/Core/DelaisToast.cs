namespace MesMissions.Core;

/// <summary>
/// La durée d'affichage du « toast » de confirmation — code stocké, libellé et durée.
/// </summary>
public static class DelaisToast
{
    /// <summary>La durée par défaut.</summary>
    public static readonly TimeSpan ParDefaut = TimeSpan.FromSeconds(4);

    /// <summary>Les durées proposées, du plus court au plus long.</summary>
    public static IReadOnlyList<(string Code, string Libelle, TimeSpan Duree)> Valeurs { get; } =
    [
        ("COURT",    "Court (2 s)",       TimeSpan.FromSeconds(2)),
        ("MOYEN",    "Moyen (4 s)",       TimeSpan.FromSeconds(4)),
        ("LONG",     "Long (6 s)",        TimeSpan.FromSeconds(6)),
        ("TRES_LONG","Très long (8 s)",   TimeSpan.FromSeconds(8)),
    ];

    /// <summary>
    /// These codes repeat the ones in Valeurs; both must carry the same strings.
    /// </summary>
    public const string Court   = "COURT";
    public const string Moyen   = "MOYEN";
    public const string Long    = "LONG";
    public const string TresLong = "TRES_LONG";

    /// <summary>La durée du code retenu ; le défaut pour un code inconnu ou absent.</summary>
    public static TimeSpan Retenu(string? code)
    {
        // With no match, FirstOrDefault yields a default tuple whose Duree is zero and Code null,
        // so a null or unknown code falls to ParDefaut below.
        TimeSpan duree = Valeurs.FirstOrDefault(valeur =>
            string.Equals(valeur.Code, code?.Trim(), StringComparison.OrdinalIgnoreCase)).Duree;

        return duree <= TimeSpan.Zero ? ParDefaut : duree;
    }

    /// <summary>Le code d'une durée — le milieu pour une durée inconnue.</summary>
    public static string Code(TimeSpan duree) =>
        Valeurs.FirstOrDefault(valeur => valeur.Duree == duree).Code ?? Moyen;
}

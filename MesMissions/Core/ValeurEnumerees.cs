namespace MesMissions.Core;

/// <summary>
/// Une énumération métier figée, en lecture seule : une liste de valeurs par code et libellé.
/// </summary>
public abstract class Enumeration
{
    /// <summary>Les valeurs de l'énumération, dans l'ordre d'affichage.</summary>
    public abstract IReadOnlyList<ValeurEnumeree> Valeurs { get; }

    /// <summary>La valeur portant ce code, ou null si aucune ne l'a.</summary>
    public ValeurEnumeree? ParCode(string? code) =>
        string.IsNullOrEmpty(code) ? null : Valeurs.FirstOrDefault(valeur => valeur.Code == code);

    /// <summary>
    /// Le libellé affiché pour un code donné, ou chaîne vide si le code est inconnu ou nul.
    /// </summary>
    public string Libelle(string? code) => ParCode(code)?.Libelle ?? "";
}

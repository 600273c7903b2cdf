namespace MesMissions.Core;

/// <summary>
/// Une valeur d'une énumération métier : un code stable (valeur de la colonne en base) et un libellé
/// affiché.
/// </summary>
public sealed record ValeurEnumeree(string Code, string Libelle)
{
    /// <summary>Le libellé, pour remplir directement un contrôle de saisie ou de liste.</summary>
    public override string ToString() => Libelle;
}

namespace MesMissions.Data;

/// <summary>
/// Description d'une colonne de la base, telle qu'elle doit apparaître dans le schéma attendu.
/// </summary>
public sealed record ColonneBdd(string Nom, string TypeSql, TypeDonnee Type, bool NonNull, bool ClePrimaire, string TableReferencee)
{
    /// <summary>
    /// An empty TableReferencee means the column has no foreign key.
    /// </summary>
    public bool CleEtrangere => TableReferencee.Length > 0;
}

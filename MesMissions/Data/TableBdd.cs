namespace MesMissions.Data;

/// <summary>
/// Une table de la base, telle que le schéma l'affiche : son nom, ses colonnes et le nombre de
/// ses liens (clés étrangères) vers d'autres tables.
/// </summary>
public sealed class TableBdd
{
    /// <summary>
    /// The list is kept as given, and NbLiens counts over it again on every read.
    /// </summary>
    public TableBdd(string nom, IReadOnlyList<ColonneBdd> colonnes)
    {
        Nom = nom;
        Colonnes = colonnes;
    }

    public string Nom { get; }
    public IReadOnlyList<ColonneBdd> Colonnes { get; }

    /// <summary>Nombre de colonnes qui renvoient à une autre table.</summary>
    public int NbLiens => Colonnes.Count(colonne => colonne.CleEtrangere);
}

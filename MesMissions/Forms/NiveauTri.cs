namespace MesMissions.Forms;

/// <summary>
/// Un niveau d'un tri de tableau : la colonne (sa propriété liée,
/// <see cref="DataGridViewColumn.DataPropertyName"/>) et le sens.
/// </summary>
/// <param name="Cle">La colonne triée, clé de la table des clés de tri.</param>
/// <param name="Ascendant">Vrai pour l'ordre croissant.</param>
public sealed record NiveauTri(string Cle, bool Ascendant = true);

namespace MesMissions.Ui;

/// <summary>Un élément d'une liste de choix : son code (mémorisé) et son libellé (affiché).</summary>
public sealed record ElementCombo(string Code, string Libelle);

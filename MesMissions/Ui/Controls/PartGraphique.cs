namespace MesMissions.Ui.Controls;

/// <summary>Une part d'un graphique (<see cref="Anneau"/>, <see cref="Histogramme"/>) : un libellé et son effectif.</summary>
public sealed record PartGraphique(string Libelle, int Valeur);

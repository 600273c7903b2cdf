namespace MesMissions.Data;

/// <summary>L'agenda d'un jour pour le tableau de bord : mention du jour (« [Férié] », « [Week-end] » ou vide),
/// lignes à afficher et pointages déjà saisis ce jour-là.</summary>
public sealed record AgendaDuJour(string Mention, List<LigneAgenda> Lignes, List<PointageDuJour> Pointages);

/// <summary>Une ligne de l'agenda du jour : le texte de la tuile, le détail de la bulle, et l'alerte (à pointer, non validé).</summary>
public sealed record LigneAgenda(string Texte, string Detail, bool Alerte);

/// <summary>Un pointage saisi le jour même, que le crayon de la tuile Agenda ouvre.</summary>
public sealed record PointageDuJour(long IdPointage, string Libelle, bool Valide, string Mission);

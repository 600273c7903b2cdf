namespace MesMissions.Core.Ia;

/// <summary>
/// Resultat d'un tour de dialogue : le texte que l'IA a adresse a l'utilisateur
/// et les outils qu'elle a demandes au passage.
/// </summary>
public sealed record EchangeIa(string Texte, IReadOnlyList<string> OutilsAppeles);

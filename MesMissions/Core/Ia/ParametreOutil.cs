namespace MesMissions.Core.Ia;

/// <summary>
/// Un parametre d'un outil de l'assistant : son nom et sa description.
/// </summary>
public sealed record ParametreOutil(string Nom, string Description);

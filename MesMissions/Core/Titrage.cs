namespace MesMissions.Core;

/// <summary>Marqueur de titre et son libellé.</summary>
public sealed record MarqueurTitre(string Marqueur, string Libelle);

namespace MesMissions.Core.Ia;

/// <summary>Chiffre d'affaires d'un mois.</summary>
public sealed record CaMois(
    string Mois,
    string MoisLibelle,
    decimal CaAcquis,
    decimal CaPrevisionnel,
    decimal RevenuSimule,
    string Devise);

namespace MesMissions.Core;

/// <summary>
/// Marqueurs de remplacement pour les emails de mailing.
/// Les marqueurs utilisent la syntaxe [~CODE~] pour éviter les conflits.
/// </summary>
public sealed class MailingOptions : Enumeration
{
    public static readonly MailingOptions Instance = new();

    /// <summary>
    /// Changing these delimiters leaves markers already saved in templates unreplaced.
    /// </summary>
    public const string Debut = "[~";
    public const string Fin = "~]";

    public const string DateDuJour = "DATE_J1";
    public const string ContactNom = "CONTACT_NOM";
    public const string ContactPrenom = "CONTACT_PRENOM";

    /// <summary>Construit le marqueur de remplacement complet (ex: "[~DATE_J1~]").</summary>
    public static string Marqueur(string code) => Debut + code + Fin;

    /// <summary>
    /// Remplace les marqueurs de mailing dans le HTML par les valeurs fournies.
    /// </summary>
    public static string Appliquer(string html, string prenom, string nom, DateTime aujourdhui)
    {
        // Replace is ordinal and case-sensitive and replaces every occurrence. A marker with any
        // other code stays in the text, and a null name removes its marker.
        return html
            .Replace(Marqueur(DateDuJour), aujourdhui.ToString("dd/MM/yyyy"))
            .Replace(Marqueur(ContactPrenom), prenom)
            .Replace(Marqueur(ContactNom), nom);
    }

    public override IReadOnlyList<ValeurEnumeree> Valeurs { get; } =
    [
        new(DateDuJour, "Date du jour 'JJ/MM/AAAA'"),
        new(ContactNom, "Nom du contact"),
        new(ContactPrenom, "Prénom du contact"),
    ];
}

/// <summary>Types de contrat, avec leurs valeurs par défaut.</summary>
public static class TypesContrat
{
    /// <summary>
    /// The codes in ParDefaut repeat Freelance and NonDefini; both must carry the same strings.
    /// </summary>
    public const string Type = "CONTRAT";
    public const string Freelance = "FREELANCE";
    public const string NonDefini = "NON_DEFINI";

    public static readonly IReadOnlyList<ValeurEnumeree> ParDefaut =
    [
        new("FREELANCE", "Freelance"),
        new("NON_DEFINI", "Non défini"),
    ];
}

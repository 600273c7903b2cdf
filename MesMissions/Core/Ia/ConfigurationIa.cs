namespace MesMissions.Core.Ia;

/// <summary>
/// L'assistant IA tel que le prevoit l'onglet Parametres : un fournisseur, un
/// modele, une cle d'API, une adresse et un protocole. Adresse et protocole
/// restent libres pour un fournisseur <c>PERSO</c> relie a une API OpenAI
/// compatible.
/// </summary>
/// <remarks>
/// Stockee dans les parametres, type d'enregistrement <c>IA_ASSIST</c>.
/// </remarks>
public sealed record ConfigurationIa(
    string Fournisseur,
    string Modele,
    string CleApi,
    string Adresse,
    string Protocole,
    string PromptSysteme)
{
    /// <summary>
    /// These keys name the stored records read by Charger; changing one leaves existing settings
    /// unread.
    /// </summary>
    public const string TypeParam = "IA_ASSIST";
    public const string CleFournisseur = "FOURNISSEUR";
    public const string CleModele = "MODELE";
    public const string CleApiParam = "CLE_API";
    public const string CleAdresse = "ADRESSE";
    public const string CleProtocole = "PROTOCOLE";
    public const string ClePromptSysteme = "PROMPT_SYS";
    public const string PromptSystemeDefaut =
        "Rôle : Tu travailles pour un candidat qui utilise ce logiciel pour suivre ses"
        + " candidatures de recherche d'emplois, pour des missions en freelance ou"
        + " autres types de contrat de travail";

    /// <summary>L'assistant est utilisable : il faut un fournisseur renseigne.</summary>
    public bool Active => Fournisseur.Length > 0;

    /// <summary>
    /// Missing settings read as empty strings, so with no provider saved Active is false.
    /// </summary>
    public static ConfigurationIa Charger()
    {
        var parametres = new MesMissions.Data.ParametreRepository();
        // The default applies only when the read id is not positive, so a saved empty prompt stays
        // empty.
        string promptSysteme = parametres.Lire(TypeParam, ClePromptSysteme, out long idPrompt, "");
        if (idPrompt <= 0)
        {
            promptSysteme = PromptSystemeDefaut;
        }

        return new ConfigurationIa(
            parametres.Lire(TypeParam, CleFournisseur, ""),
            parametres.Lire(TypeParam, CleModele, ""),
            parametres.Lire(TypeParam, CleApiParam, ""),
            parametres.Lire(TypeParam, CleAdresse, ""),
            parametres.Lire(TypeParam, CleProtocole, ""),
            promptSysteme);
    }
}

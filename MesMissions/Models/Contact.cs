using MesMissions.Core;

namespace MesMissions.Models;

/// <summary>
/// Un contact, rattaché à un tiers (LIAISON_TYPE = "TIERS").
/// </summary>
public class Contact
{
    /// <summary>
    /// A contact is tied to a tiers through LiaisonType and IdLiaison, not through an IdTiers
    /// field.
    /// </summary>
    public long IdContact { get; set; }

    /// <summary>Type de la fiche de rattachement : "TIERS".</summary>
    public string LiaisonType { get; set; } = "";

    /// <summary>Identifiant de la fiche de rattachement (le tiers).</summary>
    public long IdLiaison { get; set; }

    /// <summary>Code du paramètre FONCTION.</summary>
    public string Type { get; set; } = "";
    /// <summary>
    /// Only Nom is required; Prenom may stay empty.
    /// </summary>
    public string Nom { get; set; } = "";
    public string Prenom { get; set; } = "";
    public string Telephone1 { get; set; } = "";
    public string Telephone2 { get; set; } = "";
    public string AdresseMail { get; set; } = "";
    public string LinkedIn { get; set; } = "";

    /// <summary>Code du paramètre REG_LANGUE.</summary>
    public string RegLangue { get; set; } = "";

    /// <summary>Commentaire, en HTML.</summary>
    public string Commentaire { get; set; } = "";
    public DateTime CreationDh { get; set; }
    public DateTime? ModifDh { get; set; }

    /// <summary>Libellé du tiers de rattachement, lu par jointure (affichage seulement).</summary>
    public string TiersLibelle { get; set; } = "";

    /// <summary>Le prénom puis le nom.</summary>
    public string NomComplet => Libelles.Assembler(" ", Prenom, Nom);

    /// <summary>
    /// Le tiers de rattachement et le nom sont obligatoires.
    /// </summary>
    public string Valider()
    {
        // The link is checked before the name, so a contact with no tiers gets that message first,
        // even with no name. Zero and negative ids both count as missing.
        if (IdLiaison <= 0)
            return "Le contact doit être rattaché à un tiers.";
        if (string.IsNullOrWhiteSpace(Nom))
            return "Le nom est obligatoire.";
        return "";
    }
}

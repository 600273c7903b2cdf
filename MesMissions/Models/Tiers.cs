using MesMissions.Core;

namespace MesMissions.Models;

/// <summary>
/// Un tiers : ESN, employeur, donneur d'ordre, banque...
/// </summary>
public class Tiers
{
    public long IdTiers { get; set; }
    /// <summary>
    /// A new tiers starts with the type T_ESN.
    /// </summary>
    public string Type { get; set; } = "T_ESN";
    public string Libelle { get; set; } = "";
    public string Adresse { get; set; } = "";
    public string Commentaire { get; set; } = "";

    /// <summary>
    /// Le délai de règlement propre à ce tiers. Vide par défaut.
    /// </summary>
    public DelaiReglement DelaiReglement { get; set; } = DelaiReglement.Vide;
    public DateTime CreationDh { get; set; }
    public DateTime? ModifDh { get; set; }

    /// <summary>
    /// AdresseUneLigne drops empty and blank lines and trims the rest. "A\r\n\r\n  B " gives "A,
    /// B".
    /// </summary>
    public string TypeLibelle => TiersTypesEnum.Instance.Libelle(Type);

    /// <summary>L'adresse sur une ligne, ses lignes séparées par des virgules.</summary>
    public string AdresseUneLigne => string.Join(", ", Adresse.Split(
        ['\r', '\n'], StringSplitOptions.RemoveEmptyEntries).Select(l => l.Trim()).Where(l => l.Length > 0));

    /// <summary>
    /// Le libellé est obligatoire.
    /// </summary>
    public string Valider()
    {
        // Blanks alone do not count as a libellé. An empty return means valid.
        if (string.IsNullOrWhiteSpace(Libelle))
            return "Le libellé est obligatoire";
        return "";
    }
}

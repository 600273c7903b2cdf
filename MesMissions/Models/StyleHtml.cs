/*
 * Stores a user-defined text style as separate font, size, emphasis, colour and line-spacing
 * fields and turns them into an inline CSS declaration string through Css. Valider reuses Css to
 * decide whether any property is set.
 */
using System.Globalization;
using System.Text;

namespace MesMissions.Models;

/// <summary>Un style défini par l'utilisateur, appliqué comme un span.</summary>
public class StyleHtml
{
    /// <summary>Préfixe de la valeur du ruban.</summary>
    public const string PrefixeRuban = "perso:";

    public long IdStyleHtml { get; set; }
    public string Libelle { get; set; } = "";

    public string Police { get; set; } = "";
    public int Taille { get; set; }
    public bool Gras { get; set; }
    public bool Italique { get; set; }
    public bool Souligne { get; set; }
    public string Couleur { get; set; } = "";
    public string CouleurFond { get; set; } = "";

    public decimal Interligne { get; set; }
    public int Ordre { get; set; }
    public DateTime CreationDh { get; set; }
    public DateTime? ModifDh { get; set; }

    /// <summary>
    /// For id 12 this gives "perso:12"; an unsaved style with id 0 gives "perso:0".
    /// </summary>
    public string ValeurRuban => PrefixeRuban + IdStyleHtml;

    public string Css()
    {
        var regles = new StringBuilder();

        // Empty values are skipped, so an unset property adds nothing; each kept pair ends with a
        // semicolon, e.g. "font-weight:bold;".
        void Ajouter(string propriete, string valeur)
        {
            if (valeur.Length > 0)
                regles.Append(propriete).Append(':').Append(valeur).Append(';');
        }

        Ajouter("font-family", Police.Trim());
        // Zero or negative sizes are left out; 11 becomes "11pt".
        Ajouter("font-size", Taille > 0 ? Taille + "pt" : "");
        Ajouter("font-weight", Gras ? "bold" : "");
        Ajouter("font-style", Italique ? "italic" : "");
        Ajouter("text-decoration", Souligne ? "underline" : "");
        Ajouter("color", Couleur.Trim());
        Ajouter("background-color", CouleurFond.Trim());
        // Invariant culture keeps a dot separator whatever the user's locale, so 1.5 gives "1.5"
        // and 1.250 gives "1.25".
        Ajouter("line-height", Interligne > 0
            ? Interligne.ToString("0.##", CultureInfo.InvariantCulture)
            : "");
        return regles.ToString();
    }

    public string Valider()
    {
        if (string.IsNullOrWhiteSpace(Libelle))
            return "Le libellé est obligatoire.";
        // A style whose fields are all empty, zero or false yields an empty CSS string and is
        // rejected here.
        if (Css().Length == 0)
            return "Renseignez au moins une propriété : police, taille, couleur…";
        return "";
    }

    /// <summary>Ce que la liste des styles affiche : le libellé.</summary>
    public override string ToString() => Libelle;
}

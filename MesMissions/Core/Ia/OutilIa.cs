using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace MesMissions.Core.Ia;

/// Un outil exposé à l'IA. L'association (Nom, Executer) est l'unique source de vérité : le schéma
/// expédié au modèle et l'exécution locale sont dérivés du même objet, ce qui rend impossible de
/// proposer un outil qui ne serait pas exécutable.
public sealed record OutilIa(string Nom, string Libelle, string Description,
    IReadOnlyList<ParametreOutil> Parametres,
    Func<IReadOnlyDictionary<string, string>?, ResultatOutil> Executer)
{
    /// Le nom exact sous lequel l'outil est expédié à l'API.
    public string NomApi => TransposerNom(Nom);

    /// Les noms exposés à l'API doivent respecter [a-zA-Z0-9_-]{1,64}. Les accents sont retirés et
    /// les autres caractères interdits, dont les espaces, sont transposés en underscores.
    public static string TransposerNom(string nom)
    {
        // FormD splits accented letters into a base letter plus combining marks, so dropping the
        // marks keeps the base letter: "Créer mission" becomes "Creer_mission". Letters that don't
        // decompose to ASCII, like "ß", become an underscore.
        var normalise = string.Concat(nom.Normalize(System.Text.NormalizationForm.FormD)
            .Where(caractere => System.Globalization.CharUnicodeInfo.GetUnicodeCategory(caractere)
                                != System.Globalization.UnicodeCategory.NonSpacingMark)
            .Select(caractere => char.IsAsciiLetterOrDigit(caractere) || caractere is '-' or '_' ? caractere : '_'));
        // Names longer than 64 characters keep only their first 64, to fit the API limit.
        return normalise.Length <= 64 ? normalise : normalise[..64];
    }
}

using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace MesMissions.Core.Ia;

/// <summary>
/// Extraction des informations d'une mission depuis son texte (détail de la mission) : le prompt
/// qui demande les rubriques de <see cref="RubriquesMissionIa"/> dans un bloc JSON, puis la lecture
/// de la réponse (<see cref="ReponseIa.Analyser"/>) en <see cref="InfosMissionIa"/>.
/// </summary>
public static class AnalyseMissionIa
{
    /// <summary>
    /// Le texte ramené à l'essentiel : espaces répétés réduits, lignes vides en trop retirées,
    /// début et fin rognés.
    /// </summary>
    public static string Nettoyer(string texte)
    {
        // Null counts as empty, and a lone CR counts as a line break. Runs of spaces, tabs and
        // non-breaking spaces become one space, so "a \t b" gives "a b".
        var lignes = (texte ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Split('\n')
            .Select(ligne => Regex.Replace(ligne, @"[ \t\u00A0]+", " ").Trim());
        var resultat = new StringBuilder();
        // Starting at true drops leading blank lines. Later on, at most one blank line is kept
        // between paragraphs, so four line breaks in a row become two.
        bool ligneVidePrecedente = true;
        foreach (string ligne in lignes)
        {
            if (ligne.Length == 0)
            {
                if (!ligneVidePrecedente) resultat.Append('\n');
                ligneVidePrecedente = true;
                continue;
            }
            resultat.Append(ligne).Append('\n');
            ligneVidePrecedente = false;
        }
        // Trim removes the line break left after the last line.
        return resultat.ToString().Trim();
    }

    /// <summary>
    /// Le prompt d'extraction : les rubriques attendues, la forme du bloc JSON, puis le texte de la mission.
    /// </summary>
    public static string ConstruirePrompt(string texte)
    {
        var prompt = new StringBuilder();
        prompt.AppendLine("Voici le descriptif d'une mission proposée à un consultant indépendant.");
        prompt.AppendLine("Relève dans ce texte les informations suivantes : " + RubriquesMissionIa.Liste() + ".");
        prompt.AppendLine("Réponds d'abord par un bloc ```json ... ``` contenant un seul objet : une clé par "
            + "information, écrite exactement comme ci-dessus, et pour valeur le texte trouvé (chaîne vide si "
            + "l'information est absente).");
        prompt.AppendLine("Donne la date de démarrage au format JJ/MM/AAAA, ou « ASAP » pour un démarrage immédiat, "
            + "et la durée en mois par un nombre.");
        prompt.AppendLine("Après le bloc, ajoute en quelques lignes les remarques utiles qui ne tiennent dans aucune rubrique.");
        prompt.AppendLine();
        prompt.AppendLine("Texte de la mission :");
        prompt.AppendLine("\"\"\"");
        prompt.AppendLine(texte);
        prompt.Append("\"\"\"");
        return prompt.ToString();
    }

    /// <summary>
    /// La réponse lue : une information par rubrique (valeur vide si la réponse ne la donne pas), puis les
    /// clés en plus que la réponse apporte ; le texte qui suit le bloc en commentaires. Sans bloc JSON
    /// lisible, rien n'est retenu.
    /// </summary>
    public static InfosMissionIa Lire(string reponse)
    {
        // A null reply is read as empty; without a JSON block the result is InfosMissionIa.Vide.
        var (json, commentaire) = ReponseIa.Analyser(reponse ?? "");
        if (json is null) return InfosMissionIa.Vide;

        using (json)
        {
            // An array or a scalar at the root yields nothing.
            if (json.RootElement.ValueKind != JsonValueKind.Object) return InfosMissionIa.Vide;

            var valeurs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var ordre = new List<string>();
            foreach (JsonProperty propriete in json.RootElement.EnumerateObject())
            {
                string cle = propriete.Name.Trim();
                // Keys are trimmed and compared without case; the first occurrence wins.
                if (valeurs.ContainsKey(cle)) continue;
                valeurs[cle] = Valeur(propriete.Value);
                ordre.Add(cle);
            }

            var informations = new List<InformationIa>();
            var rubriques = RubriquesMissionIa.Toutes();
            // Every rubric is listed, in its own order, even when the reply lacks it. Extra keys
            // follow in the order of the reply.
            foreach (string rubrique in rubriques)
                informations.Add(new InformationIa(rubrique, valeurs.TryGetValue(rubrique, out string? valeur) ? valeur : ""));
            foreach (string cle in ordre.Where(cle => !rubriques.Contains(cle, StringComparer.OrdinalIgnoreCase)))
                informations.Add(new InformationIa(cle, valeurs[cle]));

            return new InfosMissionIa(informations, commentaire);
        }
    }

    /// <summary>Une valeur JSON en texte : les listes jointes par des virgules, null en vide.</summary>
    private static string Valeur(JsonElement element) => element.ValueKind switch
    {
        JsonValueKind.String => element.GetString()?.Trim() ?? "",
        JsonValueKind.Null or JsonValueKind.Undefined => "",
        JsonValueKind.Array => string.Join(", ", element.EnumerateArray().Select(Valeur).Where(texte => texte.Length > 0)),
        _ => element.GetRawText(),
    };
}

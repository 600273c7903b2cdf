using System.Text.Json;

namespace MesMissions.Core.Ia;

/// <summary>
///   Lit le bloc structuré de la réponse du modèle : le JSON entre <c>```json</c>
///   et <c>```</c>, le texte qui suit le bloc servant de commentaire.
/// </summary>
public static class ReponseIa
{
    private const string DebutBloc = "```json";
    private const string FinBloc = "```";

    /// <summary>JSON du bloc (null s'il manque ou est illisible) et commentaire nettoyé.</summary>
    public static (JsonDocument? Json, string Commentaire) Analyser(string reponse)
    {
        var debut = reponse.IndexOf(DebutBloc, StringComparison.OrdinalIgnoreCase);
        if (debut < 0) return (null, "");

        var debutJson = debut + DebutBloc.Length;
        // The closing fence is searched only after the opening tag, so the backticks of the
        // opening tag itself are never taken as the end.
        var fin = reponse.IndexOf(FinBloc, debutJson, StringComparison.Ordinal);
        // If either fence is missing, the result has no JSON and an empty comment, even when other
        // text is present.
        if (fin < 0) return (null, "");

        var json = Lire(reponse[debutJson..fin]);
        var commentaire =
            reponse[(fin + FinBloc.Length)..].Trim();

        return (json, commentaire);
    }

    /// <summary>
    /// Malformed or empty JSON returns null instead of throwing.
    /// </summary>
    private static JsonDocument? Lire(string texte)
    {
        try
        {
            return JsonDocument.Parse(texte);
        }
        catch (JsonException)
        {
            return null;
        }
    }
}

using System.Text.Json;

namespace MesMissions.Core.Ia;

/// <summary>
/// Le résultat d'un outil de l'assistant : réussi ou non, avec les données ou le message à
/// renvoyer au modèle.
/// </summary>
public sealed class ResultatOutil
{
    private ResultatOutil(bool reussi, object? donnees, string message)
    {
        EstReussi = reussi;
        Donnees = donnees;
        Message = message;
    }

    public bool EstReussi { get; }

    /// <summary>Les données rendues au modèle (sérialisées en JSON).</summary>
    public object? Donnees { get; }

    public string Message { get; }

    /// <summary>
    /// EnJson sends {"reussi":true,"donnees":…} on success, with null data as "donnees":null. On
    /// failure it sends {"reussi":false,"message":…}.
    /// </summary>
    public static ResultatOutil Reussi(object? donnees = null) => new(true, donnees, "");

    public static ResultatOutil Echoue(string message = "") => new(false, null, message);

    /// <summary>Le résultat tel qu'il part vers le modèle.</summary>
    public string EnJson() => JsonSerializer.Serialize(EstReussi
        ? (object)new { reussi = true, donnees = Donnees }
        : new { reussi = false, message = Message });
}

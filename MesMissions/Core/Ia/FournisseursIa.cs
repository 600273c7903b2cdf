namespace MesMissions.Core.Ia;

/// <summary>
/// Les fournisseurs proposes a l'assistant dans la combo Parametres. <c>PERSO</c>
/// n'a pas d'adresse fixe : l'utilisateur renseigne la sienne et son protocole.
/// </summary>
public sealed class FournisseursIa : Enumeration
{
    /// <summary>
    /// These codes are what gets stored under FOURNISSEUR; the labels are only for display.
    /// </summary>
    public const string Anthropic = "ANTHROPIC";
    public const string Google = "GOOGLE";
    public const string Mistral = "MISTRAL";
    public const string OpenAi = "OPENAI";
    public const string OpenRouter = "OPENROUTER";
    public const string XAi = "XAI";
    /// <summary>
    /// ProtocolesIa has no PERSO value, so this provider needs a protocol chosen separately.
    /// </summary>
    public const string Personnalise = "PERSO";

    public static readonly FournisseursIa Instance = new();

    public override IReadOnlyList<ValeurEnumeree> Valeurs { get; } =
    [
        new(Anthropic, "Anthropic (Claude)"),
        new(Google, "Google (Gemini)"),
        new(Mistral, "Mistral AI (Le chat)"),
        new(OpenAi, "OpenAI (ChatGPT)"),
        new(OpenRouter, "OpenRouter"),
        new(XAi, "xAI (Grok)"),
        new(Personnalise, "<Personnalisé> à configurer"),
    ];
}

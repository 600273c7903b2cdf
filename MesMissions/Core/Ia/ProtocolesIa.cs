/*
 * Lists the API protocols the assistant can use, each code paired with its display label and
 * exposed through the shared Instance. The codes match the FournisseursIa constants of the same
 * names, and PERSO has no protocol entry.
 */
namespace MesMissions.Core.Ia;

/// <summary>Les protocoles d'API parles par l'assistant.</summary>
public sealed class ProtocolesIa : Enumeration
{
    public const string OpenAi = "OPENAI";
    public const string Anthropic = "ANTHROPIC";
    public const string Google = "GOOGLE";
    public const string OpenRouter = "OPENROUTER";
    public const string Mistral = "MISTRAL";
    public const string XAi = "XAI";

    public static readonly ProtocolesIa Instance = new();

    public override IReadOnlyList<ValeurEnumeree> Valeurs { get; } =
    [
        new(OpenAi, "OpenAI"),
        new(Anthropic, "Anthropic"),
        new(Google, "Google"),
        new(OpenRouter, "OpenRouter"),
        new(Mistral, "Mistral"),
        new(XAi, "XAI"),
    ];
}

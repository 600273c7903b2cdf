/*
 * Pairs the author of a conversation message with its text.
 */
namespace MesMissions.Core.Ia;

public sealed record MessageIa(AuteurIa Auteur, string Texte);

/*
 * Lists the three authors a message can have: Utilisateur, Assistant and Outil.
 */
namespace MesMissions.Core.Ia;

public enum AuteurIa {
    Utilisateur,
    Assistant,
    Outil,
}

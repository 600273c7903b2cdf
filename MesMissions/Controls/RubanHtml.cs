/*
 * Declares two named choices, Simple and Complet, with no behaviour attached.
 */
namespace MesMissions.Controls;

public enum RubanHtml {
    Simple,
    Complet,
}

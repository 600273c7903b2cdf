namespace MesMissions.Ui.Controls;

/// <summary>
/// Un élément posé sur un jour du <see cref="CalendrierMois"/> : un pointage, une prévision…
/// Son objet d'origine est gardé dans <see cref="Reference"/>.
/// </summary>
public class ElementCalendrier
{
    /// <param name="date">Jour de l'élément.</param>
    /// <param name="libelle">Texte de la bande.</param>
    /// <param name="couleur">Couleur de la bande.</param>
    /// <param name="reference">Objet représenté (pointage, ligne de prévision…).</param>
    /// <param name="avecAction">Élément à compléter par une action (une prévision à pointer) : tracé estompé.</param>
    /// <param name="detail">Texte de l'info-bulle.</param>
    /// <param name="marques">Lignes de détail montrées sous le libellé en vue semaine.</param>
    /// <param name="valeur">Heures comptées dans le total du jour.</param>
    public ElementCalendrier(DateTime date, string libelle, Color couleur, object? reference,
        bool avecAction = false, string detail = "", IReadOnlyList<string>? marques = null, decimal valeur = 0m)
    {
        // The date is stored as given, including any time part.
        Date = date;
        Libelle = libelle;
        Couleur = couleur;
        // May be null when the element represents no underlying object.
        Reference = reference;
        // Elements still awaiting an action are the ones drawn faded.
        Estompe = avecAction;
        InfoBulle = detail;
        // This may be null; readers must handle a missing list.
        Details = marques;
        // With the default of 0, the element adds nothing to the day's total.
        Heures = valeur;
    }

    public DateTime Date { get; }
    public string Libelle { get; }
    public Color Couleur { get; }
    public object? Reference { get; }

    /// <summary>Tracé en contour seul, texte atténué.</summary>
    public bool Estompe { get; }

    public string InfoBulle { get; }
    public IReadOnlyList<string>? Details { get; }
    public decimal Heures { get; }
}

/// <summary>Demande de menu contextuel sur le calendrier : l'élément visé (ou aucun) et la position du clic.</summary>
public sealed record MenuCalendrier(ElementCalendrier? Element, Point Position);

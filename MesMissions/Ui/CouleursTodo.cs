namespace MesMissions.Ui;

/// <summary>Les couleurs des catégories de la todo liste.</summary>
public static class CouleursTodo
{
    /// <summary>
    /// La couleur d'une catégorie, stockée en HTML (« #RRGGBB ») comme celles de l'agenda ;
    /// une catégorie sans couleur lisible prend la surface neutre du thème.
    /// </summary>
    public static Color De(string couleur)
        => CouleursAgenda.Analyser(couleur) ?? Theme.Couleurs.SurfaceTresHaute;
}

namespace MesMissions.Ui;

/// <summary>Les mesures communes des écrans construits en code.</summary>
public static class Taille
{
    /// <summary>
    /// Hauteur d'un champ de saisie (<c>ChampTexte</c>, <c>ChampListe</c>…) : son libellé au-dessus
    /// et sa zone de saisie.
    /// </summary>
    public const int Champ = 50;
}

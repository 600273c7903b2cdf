namespace MesMissions.Ui.Controls;

/// <summary>
/// Une carte du kanban telle que le tableau l'affiche : titre, aperçu du texte, date,
/// intervenant, l'étape (la colonne) qui la porte et sa catégorie avec sa couleur ("#RRGGBB").
/// </summary>
public sealed record CarteKanban(long Id, string Titre, string Apercu, DateTime? Date, string Intervenant,
    string Liste, string Categorie, string Couleur);

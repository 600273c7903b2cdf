namespace MesMissions.Models;

/// <summary>
/// Une catégorie de cartes du kanban, avec sa couleur.
/// </summary>
public class CategorieTodo
{
    public long IdTodoCategorie { get; set; }
    public string Libelle { get; set; } = "";

    /// <summary>Couleur au format « #RRGGBB ».</summary>
    public string Couleur { get; set; } = "#5B6B7C";
    /// <summary>
    /// Ordre sets the rank of the category among the others.
    /// </summary>
    public int Ordre { get; set; }
    public DateTime CreationDh { get; set; }
    public DateTime? ModifDh { get; set; }

    /// <summary>
    /// Le libellé est obligatoire.
    /// </summary>
    public string Valider()
    {
        // Blanks alone do not count as a libellé. An empty return means valid.
        if (string.IsNullOrWhiteSpace(Libelle))
            return "Le libellé est obligatoire.";
        return "";
    }
}

namespace MesMissions.Models;

/// <summary>
/// Une étape (une colonne) du kanban des todos.
/// </summary>
public class EtapeTodo
{
    /// <summary>
    /// Nom is the key cards use, so renaming it affects the cards that use it.
    /// </summary>
    public long IdTodoEtape { get; set; }

    /// <summary>Nom technique, clé des cartes (ex. « Liste_AFaire »).</summary>
    public string Nom { get; set; } = "";
    public string Libelle { get; set; } = "";
    public int Ordre { get; set; }
    public DateTime CreationDh { get; set; }
    public DateTime? ModifDh { get; set; }

    /// <summary>
    /// Le libellé et le nom sont obligatoires.
    /// </summary>
    public string Valider()
    {
        // Libellé is checked first; only one message is returned at a time.
        if (string.IsNullOrWhiteSpace(Libelle))
            return "Le libellé est obligatoire.";
        if (string.IsNullOrWhiteSpace(Nom))
            return "Le nom de l'étape est obligatoire.";
        return "";
    }
}

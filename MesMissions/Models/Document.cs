namespace MesMissions.Models;

/// <summary>
/// Un document libre, mis en forme en HTML, rangé dans une catégorie.
/// </summary>
public class Document
{
    /// <summary>
    /// Ordre ranks the document inside its own category only.
    /// </summary>
    public long IdDocument { get; set; }
    public string Titre { get; set; } = "";

    /// <summary>Rang dans sa catégorie.</summary>
    public int Ordre { get; set; }

    /// <summary>Contenu, en HTML.</summary>
    public string Valeur { get; set; } = "";

    /// <summary>Catégorie du document ; 0 = sans catégorie.</summary>
    public long IdDocCategorie { get; set; }

    /// <summary>L'éditeur s'ouvre avec le ruban complet.</summary>
    public bool RubanComplet { get; set; }

    /// <summary>Le document s'ouvre dans une fenêtre libre.</summary>
    public bool FenetreLibre { get; set; }
    public DateTime CreationDh { get; set; }
    public DateTime? ModifDh { get; set; }
}

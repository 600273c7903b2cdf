/*
 * Holds one document category: its id, label, sort order, and creation and modification
 * timestamps.
 */
namespace MesMissions.Models;

/// <summary>
/// Une catégorie de documents.
/// </summary>
public class DocCategorie
{
    public long IdDocCategorie { get; set; }
    public string Libelle { get; set; } = "";
    public int Ordre { get; set; }
    public DateTime CreationDh { get; set; }
    public DateTime? ModifDh { get; set; }
}

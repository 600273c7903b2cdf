using MesMissions.Core;

namespace MesMissions.Models;

/// <summary>
/// Une carte du kanban.
/// </summary>
public class Todo
{
    public long IdTodoList { get; set; }
    public string Titre { get; set; } = "";
    public string Texte { get; set; } = "";

    /// <summary>Nom de l'étape (la colonne) de la carte.</summary>
    public string ListeNom { get; set; } = "";

    /// <summary>Date d'échéance de la carte.</summary>
    public DateTime? Date { get; set; }

    public string Intervenant { get; set; } = "";
    public int Indice { get; set; }
    public long IdTodoCategorie { get; set; }
    /// <summary>
    /// A new card starts with DateAuto on.
    /// </summary>
    public bool DateAuto { get; set; } = true;
    public string FenetreInterne { get; set; } = "";
    public bool CarteInvisible { get; set; }
    public int CouleurFond { get; set; }
    public int CouleurTexte { get; set; }

    public DateTime CreationDh { get; set; }
    public DateTime? ModifDh { get; set; }

    /// <summary>
    /// Le titre et l'étape sont obligatoires.
    /// </summary>
    public string Valider()
    {
        // Trimming means a whitespace-only title is rejected. The title is checked before the
        // step, and only the first error is returned.
        if (Titre.Trim().Length == 0)
            return "Le titre est obligatoire.";
        // Any non-blank name passes, including ones outside ListesTodo.ParDefaut.
        if (ListeNom.Trim().Length == 0)
            return "L'étape est obligatoire.";
        return "";
    }
}

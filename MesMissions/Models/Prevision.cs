using MesMissions.Core;

namespace MesMissions.Models;

/// <summary>
/// Une prévision d'un consultant, rattachée à une mission
/// (date_debut..date_fin).
/// </summary>
public class Prevision
{
    public long IdPrevision { get; set; }
    public long IdMission { get; set; }
    public string Type { get; set; } = "";

    public string Statut { get; set; } = "";
    public DateTime? DateDebut { get; set; }
    public DateTime? DateFin { get; set; }
    public string Commentaire { get; set; } = "";
    public DateTime CreationDh { get; set; }
    public DateTime? ModifDh { get; set; }

    /// <summary>
    /// Jours ouvrés de l'étendue, calculés, pas stockés. 0 quand l'une des
    /// deux dates manque.
    /// </summary>
    public int DureeJoursOuvres
    {
        get
        {
            // Both nullables are unwrapped in one test, so a single missing date gives 0 rather
            // than a partial count.
            if (DateDebut is not { } debut || DateFin is not { } fin)
                return 0;
            return OutilsDate.DifferenceEnJoursOuvres(debut, fin);
        }
    }
}

/*
 * Lists the dashboard tiles that can be hidden, pairing each tile with a display label and a
 * parameter key.
 */
using MesMissions.Data;

namespace MesMissions.Core;

/// <summary>Les tuiles du tableau de bord qui peuvent être masquées.</summary>
public static class TuilesTableauBord
{
    /// <summary>
    /// Tiles that are not in this array have no entry here, so this list cannot hide them.
    /// </summary>
    public static readonly Reglable[] Masquables =
    {
        new(TuileTdb.DateDuJour, "Date du jour", "TDB_DATE_DU_JOUR"),
        new(TuileTdb.MissionsEnAttente, "Missions en attente", "TDB_MISSIONS_EN_ATTENTE"),
        new(TuileTdb.Relances, "Relances à effectuer", "TDB_RELANCES"),
        new(TuileTdb.CaPrevisionnel, "CA prévisionnel", "TDB_CA_PREVISIONNEL"),
        new(TuileTdb.Notes, "Notes du téléphone", "TDB_NOTES"),
    };

    public readonly record struct Reglable(TuileTdb Tuile, string Libelle, string Cle);
}

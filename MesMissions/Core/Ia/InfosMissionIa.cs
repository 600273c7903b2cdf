/*
 * Pairs a list of AI information items with comment text; the empty value builds a new list on
 * each access.
 */
using System.Collections.Generic;

namespace MesMissions.Core.Ia;

public sealed record InfosMissionIa(List<InformationIa> Informations, string Commentaires)
{
    /// <summary>
    /// Vide
    /// </summary>
    public static InfosMissionIa Vide { get { return new InfosMissionIa(new List<InformationIa>(), ""); } }
}

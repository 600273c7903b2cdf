/*
 * Two immutable records describe a drop onto a named destination list.
 */
using System.Windows.Forms;

namespace MesMissions.Ui.Controls;

public sealed record DepotKanban(CarteKanban Carte, string ListeDestination, int Indice, long IdDevant);

/// <summary>
/// Carries unparsed Windows Forms data instead of a card.
/// </summary>
public sealed record DepotExterneKanban(IDataObject Donnees, string ListeDestination);

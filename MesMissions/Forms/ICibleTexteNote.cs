using MesMissions.Models;
using System.Windows.Forms;

namespace MesMissions.Forms;

/// <summary>
/// The check is made for the control under the cursor, not for a screen point.
/// </summary>
public interface ICibleTexteNote {
    /// Indique si, sous le curseur, une note glissée sera déposée dans ce champ.
    bool NoteDeposeeDansLeTexte(Control sousLeCurseur, NoteMobile note);
}

using MesMissions.Ui;

namespace MesMissions.Forms;

public partial class ProspectionListForm
{
    /// <summary>
    /// Vrai quand la liste est restreinte au-delà de son état de départ : une action, un texte, une date de
    /// fin, ou un début autre que celui par défaut (<see cref="DebutParDefaut"/>).
    /// </summary>
    internal bool FiltreActif()
        => Combos.CodeSelectionne(_filtreAction).Length > 0
           || _filtreTexte.Texte.Trim().Length > 0
           || _dateFin.Date is not null
           || _dateDebut.Date != DebutParDefaut();
}

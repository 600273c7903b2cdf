using MesMissions.Core;

namespace MesMissions.Ui;

/// <summary>
/// Les bornes du mode d'évaluation (<see cref="ModeEvaluation"/>) vues de l'interface : avant de
/// créer une mission, un tiers ou un contact, l'écran demande s'il est bloqué. Le refus est
/// expliqué ici, l'appelant n'a qu'à renoncer.
/// </summary>
public static class LimiteEvaluation
{
    /// <summary>Vrai, refus affiché, quand une mission de plus dépasserait la borne d'évaluation.</summary>
    public static bool BloqueMission(IWin32Window proprietaire) => Bloque(proprietaire, ModeEvaluation.RefusMission());

    /// <summary>Vrai, refus affiché, quand un tiers de plus dépasserait la borne d'évaluation.</summary>
    public static bool BloqueTiers(IWin32Window proprietaire) => Bloque(proprietaire, ModeEvaluation.RefusTiers());

    /// <summary>Vrai, refus affiché, quand un contact de plus dépasserait la borne d'évaluation.</summary>
    public static bool BloqueContact(IWin32Window proprietaire) => Bloque(proprietaire, ModeEvaluation.RefusContact());

    /// <summary>
    /// <paramref name="refus"/> vient de <see cref="ModeEvaluation"/> : vide tant que la licence est
    /// valide ou que le compte en base reste sous la borne.
    /// </summary>
    private static bool Bloque(IWin32Window proprietaire, string refus)
    {
        if (refus.Length == 0)
        {
            return false;
        }

        MessageBox.Show(proprietaire, refus, ModeEvaluation.LibelleTuile, MessageBoxButtons.OK, MessageBoxIcon.Information);
        return true;
    }
}

using MesMissions.Ui.Controls;

namespace MesMissions.Forms;

/// <summary>
/// Branche la commande « Configurer… » d'une liste déroulante de codes à
/// l'écran de gestion de sa table : la liste est rechargée quoi qu'il
/// advienne — une suppression peut avoir retiré l'entrée en cours — puis le
/// code sélectionné est retrouvé s'il subsiste.
/// </summary>
public static class ParametrageCombo
{
    /// <summary>
    /// <paramref name="recharger"/> doit recharger la liste depuis sa table
    /// et poser <c>ChampListe.Valeurs</c> en conséquence.
    /// </summary>
    public static void Brancher(
        ChampListe combo,
        string type,
        string titre,
        Action recharger)
    {
        combo.Parametrable = true;
        combo.ConfigurationDemandee += (_, _) =>
        {
            // The code is captured before the dialogue, because recharger replaces the list's
            // values.
            var code = combo.Code;
            using (var configForm = new ParamConfigForm(type, titre))
            {
                // The dialogue's result is ignored, since any edit or delete may have changed the
                // table.
                configForm.ShowDialog(combo.FindForm());
            }
            recharger();
            // The previous code is restored without raising an event, so the reload does not look
            // like a user change.
            combo.SelectionnerSansEvenement(code);
        };
    }
}

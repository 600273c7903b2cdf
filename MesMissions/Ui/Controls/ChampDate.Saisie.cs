using MesMissions.Core;

namespace MesMissions.Ui.Controls;

public partial class ChampDate
{
    /// <summary>
    /// Vrai si la saisie est vide (pas de date) ou se lit comme une date, éventuellement partielle
    /// (« 23 », « 23/04 » : le mois et l'année manquants sont ceux du jour) ; faux pour un jour ou un
    /// mois impossible (« 31/02 », « 12/13/2026 »). Le cadre passe alors en couleur d'erreur, et
    /// <see cref="Date"/> vaut <see langword="null"/> sans que le champ soit vide.
    /// </summary>
    [System.ComponentModel.Browsable(false)]
    public bool SaisieValide =>
        string.IsNullOrWhiteSpace(_saisie.Text) || OutilsDate.AnalyserSaisie(_saisie.Text) is not null;
}

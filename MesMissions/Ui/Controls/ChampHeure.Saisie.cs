using MesMissions.Core;

namespace MesMissions.Ui.Controls;

public partial class ChampHeure
{
    /// <summary>
    /// Vrai si la saisie est vide (pas d'heure) ou se lit comme une heure de la journée
    /// (« 8 », « 8: », « 08:30 ») ; faux pour une heure ou des minutes hors bornes (« 25:00 »,
    /// « 10:75 »). Le cadre passe alors en couleur d'erreur, et <see cref="Heure"/> vaut
    /// <see langword="null"/> sans que le champ soit vide.
    /// </summary>
    [System.ComponentModel.Browsable(false)]
    public bool SaisieValide =>
        string.IsNullOrWhiteSpace(_saisie.Text) || OutilsHeure.AnalyserSaisie(_saisie.Text) is not null;
}

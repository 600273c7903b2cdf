using MesMissions.Core;
using MesMissions.Data;

namespace MesMissions.Forms;

/// <summary>
/// La todo liste et les rappels dans la fenêtre principale : les tuiles « Todo liste » et
/// « Rappels » du tableau de bord, le paramétrage de la todo liste, et la minuterie qui
/// réveille les rappels échus.
/// </summary>
public sealed partial class FenetrePrincipale
{
    /// <summary>Toutes les 15 secondes : un rappel s'affiche au plus tard 15 s après son heure d'alerte.</summary>
    private const int IntervalleRappels = 15_000;

    private readonly System.Windows.Forms.Timer _minuterieRappels = new() { Interval = IntervalleRappels };
    private bool _reveilEnCours;

    partial void BrancherTodo()
    {
        _tableauBord.TodoDemandee += (_, _) => Ouvrir<TodoListForm>();
        _tableauBord.RappelsDemandes += (_, _) => Ouvrir<RappelListForm>();
        Entree(_menuParametrage, "Todo liste…", ParametrerTodo);

        _minuterieRappels.Tick += (_, _) => ReveillerRappels();
        // The timer starts on Shown, not in the constructor, so no alert opens before the window
        // is visible. It is stopped on close.
        Shown += (_, _) => _minuterieRappels.Start();
        FormClosed += (_, _) => _minuterieRappels.Stop();
    }

    /// <summary>Étapes et catégories ; la tuile « Todo liste » compte les étapes cochées.</summary>
    private void ParametrerTodo()
    {
        using var parametrage = new TodoParametrageForm(OngletTodoParametrage.Etapes);
        parametrage.ShowDialog(this);
        if (parametrage.QuelqueChoseAChange) _tableauBord.Recharger();
    }

    /// <summary>
    /// Affiche chaque rappel échu : fenêtre modale pour un rappel bloquant, sinon fenêtre
    /// posée au premier plan. L'alerte marque le rappel affiché ; repoussé, il revient à sa
    /// nouvelle échéance.
    /// </summary>
    private void ReveillerRappels()
    {
        // Pendant une alerte modale, la minuterie continue de battre.
        if (_reveilEnCours) return;
        // The flag is cleared in finally, so a failing repository call or alert does not block
        // every later tick.
        _reveilEnCours = true;
        try
        {
            var rappels = new RappelRepository().AReveiller(DateTime.Now);
            foreach (var rappel in rappels)
            {
                // A non-blocking alert is not disposed here. It stays open after the loop, and
                // closing a modeless form disposes it.
                var alerte = new RappelAlerteForm(rappel.IdRappel);
                if (rappel.Type == RappelTypes.Bloquant)
                {
                    // ShowDialog blocks this loop, so later rappels wait until the blocking alert
                    // is closed.
                    using (alerte) alerte.ShowDialog(this);
                }
                else
                {
                    alerte.FormClosed += (_, _) => _tableauBord.Recharger();
                    alerte.Show(this);
                }
            }
            // The dashboard is reloaded once for the batch. Each non-blocking alert reloads it
            // again when closed.
            if (rappels.Count > 0) _tableauBord.Recharger();
        }
        finally
        {
            _reveilEnCours = false;
        }
    }
}

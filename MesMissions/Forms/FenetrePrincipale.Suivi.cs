using MesMissions.Core;
using MesMissions.Ui;

namespace MesMissions.Forms;

/// <summary>
/// Le suivi du temps : agenda et pointages, prévisionnel, statistiques ; les tuiles du tableau
/// de bord qui y mènent, et les premières fenêtres AGENDA et PREVISIONNEL.
/// </summary>
public sealed partial class FenetrePrincipale
{
    partial void BrancherSuivi()
    {
        Entree(_menuSuivi, "Agenda", () => OuvrirAgenda(OngletAgenda.Agenda));
        Entree(_menuSuivi, "Prévisionnel", () => Ouvrir<PrevisionListForm>());
        Entree(_menuSuivi, "Statistiques", () => Ouvrir<StatistiqueForm>());

        _premieresFenetres[PremieresFenetres.Agenda] = () => OuvrirAgenda(OngletAgenda.Agenda);
        _premieresFenetres[PremieresFenetres.Previsionnel] = () => Ouvrir<PrevisionListForm>();

        _tableauBord.AgendaDemande += (_, _) => OuvrirAgenda(OngletAgenda.Agenda);
        _tableauBord.PointageDemande += (_, idPointage) => OuvrirPointage(idPointage);
        _tableauBord.PrevisionnelDemande += (_, _) => Ouvrir<PrevisionListForm>();
        // The unvalidated-pointages tile opens the agenda on its Pointages tab, not on today.
        _tableauBord.PointagesNonValidesDemandes += (_, _) => OuvrirAgenda(OngletAgenda.Pointages);
    }

    /// <summary>Ouvre (ou active) l'agenda sur un onglet ; sur l'agenda, revient au jour du jour.</summary>
    private void OuvrirAgenda(OngletAgenda onglet)
    {
        AgendaForm? agenda = Ouvrir<AgendaForm>();
        if (agenda is null) return;
        agenda.AfficherOnglet(onglet);
        // Only the Agenda tab jumps to today. Opening on Pointages leaves the shown day alone.
        if (onglet == OngletAgenda.Agenda) agenda.AllerAujourdhui();
    }

    /// <summary>Ouvre un pointage du jour (crayon de la tuile agenda), puis rafraîchit ce qui le montre.</summary>
    private void OuvrirPointage(long idPointage)
    {
        using var fiche = new PointageDetailForm(idPointage);
        // A cancelled edit refreshes nothing.
        if (fiche.ShowDialog(this) != DialogResult.OK) return;
        _tableauBord.Recharger();
        // Several agendas may be open, and each one showing this pointage is refreshed.
        foreach (AgendaForm agenda in MdiChildren.OfType<AgendaForm>())
            agenda.RafraichirPointage(idPointage);
    }
}

/*
 * Wires the missions, events, prospection and planning screens into the Missions menu, and tiers,
 * contacts and the mail directory into the Contacts menu. It registers the mission list as a
 * possible first window, and routes the dashboard's mission and event requests to those lists with
 * the requested filter applied.
 */
using MesMissions.Core;

namespace MesMissions.Forms;

/// <summary>Les missions, leurs évènements, les tiers, les contacts et l'annuaire des mails.</summary>
public sealed partial class FenetrePrincipale
{
    partial void BrancherMissions()
    {
        Entree(_menuMissions, "Liste des missions", () => Ouvrir<MissionListForm>());
        Entree(_menuMissions, "Évènements", () => Ouvrir<EvenementListForm>());
        Entree(_menuMissions, "Prospection", () => Ouvrir<ProspectionListForm>());
        Entree(_menuMissions, "Planning", () => Ouvrir<PlanningForm>());

        Entree(_menuContacts, "Tiers", () => Ouvrir<TiersListForm>());
        Entree(_menuContacts, "Contacts", () => Ouvrir<ContactListForm>());
        Entree(_menuContacts, "Annuaire mail", () => Ouvrir<AnnuaireMailForm>());

        _premieresFenetres[PremieresFenetres.Missions] = () => Ouvrir<MissionListForm>();

        // The null-conditional skips applying the filter when Ouvrir yields no window.
        _tableauBord.MissionsDemandees += (_, filtreStatut) => Ouvrir<MissionListForm>()?.AppliquerFiltreStatut(filtreStatut);
        _tableauBord.EvenementsDemandes += (_, codeAction) => Ouvrir<EvenementListForm>()?.AppliquerFiltreAction(codeAction);
    }
}

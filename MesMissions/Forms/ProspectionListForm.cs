/*
 * Shows prospection events as cards, filtered by action, date range and text. The constructor
 * builds the list, toolbar and status bar and presets the start date; on Load the action combo is
 * filled before the first reload. Each reload queries the repository with the current filters,
 * refreshes the contact and file-count lookups read by the card factory, replaces the cards,
 * updates the summary and restores a selection. Opening, deleting and resetting all end in a
 * reload.
 */
using MesMissions.Core;
using MesMissions.Data;
using MesMissions.Models;
using MesMissions.Ui;
using MesMissions.Ui.Controls;

namespace MesMissions.Forms;

/// <summary>
/// Écran "<b>Évènements de prospection</b>" : la liste des actions prospectives avec les filtres de la
/// consultation (action, période, texte). Elle s'ouvre sur les prospections des six derniers mois ;
/// un évènement plus ancien reste consultable en élargissant la période.
/// </summary>
public partial class ProspectionListForm : Form
{
    /// <summary>
    /// The card factory reads _contacts and _fichiers when each card is built, so both must be
    /// refreshed before Definir is called, which is the order Recharger keeps.
    /// </summary>
    private readonly ListeCartes<Evenement> _liste;

    public const int LargeurDeuxColonnes = 2000;
    public const int MoisAffichesParDefaut = 6;

    private readonly EvenementRepository _depot = new();

    private readonly ChampListe _filtreAction = new() { Libelle = "Action" };
    private readonly ChampDate _dateDebut = new() { Libelle = "Du" };
    private readonly ChampDate _dateFin = new() { Libelle = "Au" };
    private readonly ChampTexte _filtreTexte = new() { Libelle = "Filtre (contient…)" };

    /// <summary>
    /// Rebuilt as a new dictionary on every reload rather than updated in place.
    /// </summary>
    private Dictionary<long, Contact> _contacts = new();
    /// <summary>
    /// File count per event id; an event with no entry gets 0 through GetValueOrDefault.
    /// </summary>
    private Dictionary<long, int> _fichiers = new();
    private readonly Label _resume = new();

    public ProspectionListForm()
    {
        Text = "Évènements de prospection";
        Width = 1180;
        Height = 720;
        MinimumSize = new Size(880, 520);
        StartPosition = FormStartPosition.CenterParent;

        // The lambda captures the fields themselves, so cards built after a reload see the
        // dictionaries Recharger just assigned.
        _liste = new ListeCartes<Evenement>(evenement => new CarteEvenement(
            evenement, CarteEvenement.ComposerContacts(evenement, 0L, _contacts),
            _fichiers.GetValueOrDefault(evenement.IdEventx)));

        // The fill list is added first so it docks last and takes whatever space the top toolbar
        // and bottom status bar leave.
        Controls.Add(ConstruireListe());
        Controls.Add(ConstruireBarreOutils());
        Controls.Add(ConstruireBarreEtat());
        Theme.Appliquer(this);
        // Set before Load so the first query already uses the six-month window; the end date stays
        // empty, leaving the period open-ended.
        _dateDebut.Date = DebutParDefaut();
        // The action combo must be filled before Recharger reads its selected code.
        Load += (_, _) =>
        {
            ChargerFiltres();
            Recharger();
        };
    }

    /// <summary>
    /// Une ligne de filtres (action · du · au · filtre · Réinitialiser · Rafraîchir · Outil de mailing),
    /// puis une ligne de commandes (<c>Nouveau</c>, <c>Modifier</c>, <c>Supprimer</c>). Modifier/Supprimer
    /// visent la prospection sélectionnée.
    /// </summary>
    private Control ConstruireBarreOutils()
    {
        // Height 150 covers the 10 px top padding plus the 74 px filter row and the 56 px command
        // row.
        Panel barre = new() { Dock = DockStyle.Top, Height = 150, Padding = new Padding(10, 10, 10, 0) };
        Panel filtres = new() { Dock = DockStyle.Top, Height = 74 };

        _filtreAction.SetBounds(0, 0, 220, 50);
        _dateDebut.SetBounds(236, 0, 150, 50);
        _dateFin.SetBounds(398, 0, 150, 50);
        filtres.Controls.Add(_filtreAction);
        filtres.Controls.Add(_dateDebut);
        filtres.Controls.Add(_dateFin);

        _filtreTexte.SetBounds(568, 0, 280, 50);
        // Only the text field reloads on validation; this form attaches no change handler to the
        // action or date fields, which apply on Rafraîchir.
        _filtreTexte.ValidationDemandee += (_, _) => Recharger();
        filtres.Controls.Add(_filtreTexte);

        BoutonMaterial reinitialiser = new() { Text = "Réinitialiser", Variante = VarianteBouton.Contour, Location = new Point(868, 18) };
        reinitialiser.Click += (_, _) => ReinitialiserFiltres();
        filtres.Controls.Add(reinitialiser);

        BoutonMaterial rafraichir = new() { Text = "Rafraîchir", Variante = VarianteBouton.Contour, Location = new Point(1008, 18) };
        rafraichir.Click += (_, _) => Recharger();
        filtres.Controls.Add(rafraichir);

        // The mailing button goes at child index 0 of the container that holds the screen buttons.
        Control outils = BoutonsEcran.AjouterADroite(filtres, this, 18).Parent!;
        BoutonMaterial mailing = new()
        {
            Text = "Outil de mailing",
            Variante = VarianteBouton.Teinte,
            Margin = new Padding(0, 18, 10, 0),
        };
        mailing.Click += (_, _) => OuvrirMailing();
        outils.Controls.Add(mailing);
        outils.Controls.SetChildIndex(mailing, 0);

        FlowLayoutPanel commandes = new() { Dock = DockStyle.Top, Height = 56 };
        BoutonMaterial nouveau = new() { Text = "Nouveau", Variante = VarianteBouton.Rempli };
        BoutonMaterial modifier = new() { Text = "Modifier", Variante = VarianteBouton.Teinte };
        BoutonMaterial supprimer = new() { Text = "Supprimer", Variante = VarianteBouton.Contour };
        nouveau.Click += (_, _) => Ouvrir(null);
        modifier.Click += (_, _) => Ouvrir(ProspectionSelectionnee());
        supprimer.Click += (_, _) => Supprimer(ProspectionSelectionnee());
        commandes.Controls.AddRange(new Control[] { nouveau, modifier, supprimer });

        // Both rows dock to the top, so filtres, added later, docks first and sits above
        // commandes.
        barre.Controls.Add(commandes);
        barre.Controls.Add(filtres);
        return barre;
    }

    private Control ConstruireListe()
    {
        Panel panel = new()
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(10, 10, 10, 10),
        };
        _liste.Dock = DockStyle.Fill;
        _liste.TexteListeVide = "Aucune prospection.";
        _liste.LargeurDeuxColonnes = LargeurDeuxColonnes;
        _liste.ElementActive += (_, _) => Ouvrir(ProspectionSelectionnee());
        panel.Controls.Add(_liste);
        return panel;
    }

    private Control ConstruireBarreEtat()
    {
        _resume.Dock = DockStyle.Bottom;
        _resume.Height = 34;
        _resume.AutoSize = false;
        _resume.Padding = new Padding(10, 10, 0, 0);
        return _resume;
    }

    /// <summary>
    /// DateTime.Today has no time part, so the window starts at midnight six calendar months back.
    /// </summary>
    public static DateTime DebutParDefaut() => DateTime.Today.AddMonths(-MoisAffichesParDefaut);

    private void ChargerFiltres()
    {
        Combos.ChargerEnumeration(_filtreAction, ActionsEvent.Instance, "Toutes les actions");
    }

    private void Recharger(long idASelectionner = 0L)
    {
        // An id of 0 means "keep the current selection"; it is read before Definir replaces the
        // cards.
        if (idASelectionner == 0L)
        {
            idASelectionner = ProspectionSelectionnee()?.IdEventx ?? 0L;
        }

        // A date field whose entry is not valid gives no bound instead of blocking the query.
        DateTime? debut = _dateDebut.SaisieValide ? _dateDebut.Date : null;
        DateTime? fin = _dateFin.SaisieValide ? _dateFin.Date : null;

        List<Evenement> evenements = _depot.Lister(
            Combos.CodeSelectionne(_filtreAction), PorteeEvenement.ProspectionSeule, 0L,
            _filtreTexte.Texte, debut, fin);
        _contacts = CarteEvenement.ContactsParId();
        _fichiers = Ged.CompterParFiche("EVENTX");
        _liste.Definir(evenements);

        _resume.ForeColor = Theme.Couleurs.SurSurfaceAttenue;
        // With 0 results, the message says whether the filters are the cause.
        _resume.Text = evenements.Count switch
        {
            0 => FiltreActif() ? "Aucune prospection ne correspond aux filtres." : "Aucune prospection.",
            1 => "1 prospection",
            _ => $"{evenements.Count} prospections",
        };
        Selectionner(idASelectionner);
    }

    private void Selectionner(long idEvent)
    {
        // Ids of 0 or below are ignored, leaving the list as Definir set it.
        if (idEvent > 0L)
        {
            _liste.Selectionner(evenement => evenement.IdEventx == idEvent);
        }
    }

    private Evenement? ProspectionSelectionnee() => _liste.Selection;

    private void ReinitialiserFiltres()
    {
        _filtreTexte.Texte = "";
        _filtreAction.Index = 0;
        _dateDebut.Date = DebutParDefaut();
        _dateFin.Date = null;
        Recharger();
    }

    private void Ouvrir(Evenement? evenement)
    {
        using EvenementDetailForm fiche = new(evenement?.IdEventx ?? 0L, 0L);
        // A dialog closed without OK still triggers a reload when its files changed, so the file
        // counts on the cards stay current.
        if (fiche.ShowDialog(this) == DialogResult.OK || fiche.FichiersModifies)
        {
            // A saved record's id wins, so a new event saved as 42 is selected; otherwise the
            // opened event, e.g. 7, is reselected.
            Recharger(fiche.IdEvenementEnregistre > 0L ? fiche.IdEvenementEnregistre : evenement?.IdEventx ?? 0L);
        }
    }

    private void Supprimer(Evenement? evenement)
    {
        if (evenement is null)
        {
            MessageBox.Show("Sélectionnez une prospection.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // The prompt shows the date, the action label and a mention built from the event's file
        // count.
        if (MessageBox.Show(
                "Confirmez-vous la suppression de cet évènement ?\n\n"
                + OutilsDate.VersChaine(evenement.EventDate, "d", "") + " — " + evenement.ActionLibelle
                + Ged.MentionSuppression(Ged.Compter("EVENTX", evenement.IdEventx)),
                Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
        {
            return;
        }
        _depot.Supprimer(evenement.IdEventx);
        // After the row is deleted, the labels stored for this event id are cleared too.
        Libelles.Vider("EVENTX", evenement.IdEventx);
        Recharger();
    }

    private void OuvrirMailing()
    {
        // A non-null result means the window was opened as an MDI child, so the modal fallback is
        // skipped.
        if (FenetresMdi.Ouvrir<ProspectionMailingForm>() is not null)
        {
            return;
        }
        using ProspectionMailingForm mailing = new();
        mailing.ShowDialog(this);
    }
}

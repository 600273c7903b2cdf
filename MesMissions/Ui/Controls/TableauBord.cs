/*
 * A Windows Forms panel that lays out a single row of dashboard tiles, fills them from
 * repositories and configuration, and turns tile clicks into public events for the host to handle.
 * The constructor only sets icons and titles, wires the events and applies tile visibility; data
 * appears only once Recharger runs for today's date. Layout is recomputed in OnLayout through
 * Disposer. ChargerAgenda fills _pointagesDuJour, which the agenda tile's action then reads.
 * ChargerVersion fills _bulleVersion, which the mouse handlers put back as the Version tooltip.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using MesMissions.Core;
using MesMissions.Data;
using MesMissions.Models;
using static MesMissions.Ui.Theme;

namespace MesMissions.Ui.Controls
{
    /// <summary>
    /// Premier onglet de MESMISSIONS : une rangée de tuiles, compteurs ou listes puisés dans la base.
    /// </summary>
    public sealed class TableauBord : Panel, IControleTheme
    {
        /// <summary>
        /// Minimum tile width in pixels; once it applies, the row can be wider than the panel and
        /// AutoScroll adds a horizontal scrollbar.
        /// </summary>
        private const int LargeurMini = 140;

        /// <summary>Site de l'éditeur ouvert d'un clic sur l'embléme de la tuile Version.</summary>
        private const string SiteEditeur = "https://www.talbelor.example/";

        /// <summary>Aide de la tuile Version lorsque la souris survole l'embléme.</summary>
        private const string BulleSiteEditeur = "Accès au site web « https://www.talbelor.example »";

        /// <summary>
        /// Created once per panel and reused by every reload.
        /// </summary>
        private readonly TableauBordRepository _depot = new TableauBordRepository();
        private readonly EvenementRepository _evenements = new EvenementRepository();

        private readonly WidgetTdb _date = new WidgetTdb();
        private readonly WidgetTdb _agenda = new WidgetTdb();
        private readonly WidgetTdb _missionsEnAttente = new WidgetTdb();
        private readonly WidgetTdb _relances = new WidgetTdb();
        private readonly WidgetTdb _rappels = new WidgetTdb();
        private readonly WidgetTdb _todo = new WidgetTdb();
        private readonly WidgetTdb _notes = new WidgetTdb();
        /// <summary>
        /// Keeps "Version" until the first reload; it is restored whenever the pointer leaves the
        /// emblem or the tile.
        /// </summary>
        private string _bulleVersion = "Version";
        private readonly WidgetTdb _version = new WidgetTdb();
        private readonly WidgetTdb _ca = new WidgetTdb();
        /// <summary>
        /// One ToolTip shared by all tiles; the loaders later replace the title text that the
        /// constructor sets.
        /// </summary>
        private readonly ToolTip _bulles = new ToolTip();
        /// <summary>
        /// Guard for Recharger: a call made while a reload is running returns at once and is not
        /// queued.
        /// </summary>
        private bool _rechargementEnCours;
        /// <summary>
        /// Today's pointages from the last agenda load; the pencil action and the choice menu both
        /// read this list.
        /// </summary>
        private List<PointageDuJour> _pointagesDuJour = new List<PointageDuJour>();
        /// <summary>
        /// Last menu shown, kept so it can be disposed before a new one is built.
        /// </summary>
        private ContextMenuStrip _menuPointages;

        public TableauBord()
        {
            AutoScroll = true;
            BackColor = Color.Transparent;
            // Tiles are added in the order of Tuiles, which is also their left-to-right order in
            // Disposer.
            Controls.AddRange(Tuiles.Cast<Control>().ToArray());

            _date.Picto = Icone.Calendrier;
            _date.Titre = "Date du jour";

            _agenda.Picto = Icone.Calendrier;
            _agenda.Titre = "Agenda du jour";
            // A click on the tile body opens the agenda; the pencil action is handled inside this
            // panel by ModifierPointageDuJour.
            _agenda.Active += (_, _) => AgendaDemande?.Invoke(this, EventArgs.Empty);
            _agenda.ActionActivee += (_, _) => ModifierPointageDuJour();

            _missionsEnAttente.Picto = Icone.Mallette;
            _missionsEnAttente.Titre = "Missions en attente";
            // The status code string is passed unchanged to the host, which chooses the filter.
            _missionsEnAttente.Active += (_, _) => MissionsDemandees?.Invoke(this, "S_Attente");

            _relances.Picto = Icone.Historique;
            _relances.Titre = "Relances à effectuer";
            _relances.Active += (_, _) => EvenementsDemandes?.Invoke(this, "A_Relancer");

            _rappels.Picto = Icone.Alerte;
            _rappels.Titre = "Rappels";
            _rappels.Active += (_, _) => RappelsDemandes?.Invoke(this, EventArgs.Empty);

            _todo.Picto = Icone.Liste;
            _todo.Titre = "Todo liste";
            _todo.Active += (_, _) => TodoDemandee?.Invoke(this, EventArgs.Empty);

            _notes.Picto = Icone.Telephone;
            _notes.Titre = "Notes";
            _notes.ActionPicto = Icone.Releve;
            _notes.Active += (_, _) => NotesDemandees?.Invoke(this, EventArgs.Empty);
            _notes.ActionActivee += (_, _) => ReleveDemandee?.Invoke(this, EventArgs.Empty);

            _version.Picto = Icone.Etiquette;
            _version.Titre = "Version";
            _version.Embleme = Emblemes.Talbelor;
            // A click on the emblem opens the publisher's site through Outils.OuvreLien, with the
            // second argument passed as given.
            _version.EmblemeActive += (_, _) => Outils.OuvreLien(SiteEditeur, "http;ftp");
            // While the pointer moves, the tooltip switches between the site text and the version
            // text; leaving restores the version text.
            _version.MouseMove += SurVersionSurvolee;
            _version.MouseLeave += (_, _) => PoserBulleVersion(_bulleVersion);

            _ca.Picto = Icone.Euro;
            _ca.Titre = "CA prévisionnel";
            _ca.Active += (_, _) => PrevisionnelDemande?.Invoke(this, EventArgs.Empty);
            _ca.ActionEnAlerte = true;
            // The CA tile's action raises PointagesNonValidesDemandes; its icon is only set by
            // ChargerCa when there is something to report.
            _ca.ActionActivee += (_, _) => PointagesNonValidesDemandes?.Invoke(this, EventArgs.Empty);

            // La bulle reprend le titre complet de chaque tuile.
            foreach (var tuile in Tuiles)
                _bulles.SetToolTip(tuile, tuile.Titre);

            // Visibility is applied at construction so hidden tiles take no space before the first
            // reload.
            AppliquerLaConfiguration();
        }

        /// <summary>Rétablit la visibilité des tuiles selon la configuration, puis redistribue leur place.</summary>
        private void AppliquerLaConfiguration()
        {
            _date.Visible = Configuration.TuileAffichee(TuileTdb.DateDuJour);
            _missionsEnAttente.Visible = Configuration.TuileAffichee(TuileTdb.MissionsEnAttente);
            _relances.Visible = Configuration.TuileAffichee(TuileTdb.Relances);
            _ca.Visible = Configuration.TuileAffichee(TuileTdb.CaPrevisionnel);
            _notes.Visible = Configuration.TuileAffichee(TuileTdb.Notes);
            // Forces OnLayout, so the remaining tiles widen into the space freed by hidden ones.
            PerformLayout();
        }

        public event EventHandler<string> MissionsDemandees;
        public event EventHandler<string> EvenementsDemandes;
        public event EventHandler TodoDemandee;
        public event EventHandler AgendaDemande;
        /// <summary>
        /// Carries the IdPointage of the pointage to open.
        /// </summary>
        public event EventHandler<long> PointageDemande;
        public event EventHandler PrevisionnelDemande;
        public event EventHandler PointagesNonValidesDemandes;
        public event EventHandler NotesDemandees;
        public event EventHandler ReleveDemandee;
        public event EventHandler RappelsDemandes;
        public event EventHandler LicenceDemandee;

        /// <summary>
        /// Builds a new array on each access; _ca comes before _version, so the version tile is
        /// always last in the row.
        /// </summary>
        private WidgetTdb[] Tuiles => new[] { _date, _agenda, _missionsEnAttente, _relances, _rappels, _todo, _notes, _ca, _version };

        public void RafraichirTheme()
        {
            // Reassigns the emblem from Emblemes after a theme change, then repaints the panel.
            _version.Embleme = Emblemes.Talbelor;
            Invalidate();
        }

        protected override void OnLayout(LayoutEventArgs e)
        {
            base.OnLayout(e);
            // Runs on every resize and on each PerformLayout, so tile bounds are always set by
            // hand after the base layout.
            Disposer();
        }

        /// <summary>Répartit les tuiles visibles sur toute la largeur du panneau, sur une rangée.</summary>
        private void Disposer()
        {
            WidgetTdb[] tuiles = Tuiles.Where(tuile => tuile.Visible).ToArray();
            // With no visible tile there is nothing to place.
            if (tuiles.Length == 0)
                return;
            const int intervalle = 10;
            // Example: 1000 px wide, no padding, 6 visible tiles gives (1000 - 50) / 6 = 158 px;
            // with 9 tiles (1000 - 80) / 9 = 102 is raised to 140, so the row reaches 1340 px and
            // scrolls. The integer division leaves any remainder unused on the right.
            int largeur = Math.Max(LargeurMini, (ClientSize.Width - Padding.Horizontal - intervalle * (tuiles.Length - 1)) / tuiles.Length);
            // Tiles fill the client height minus vertical padding, clamped to zero for very small
            // panels.
            int hauteur = Math.Max(0, ClientSize.Height - Padding.Vertical);
            int x = Padding.Left;
            foreach (WidgetTdb tuile in tuiles)
            {
                tuile.SetBounds(x, Padding.Top, largeur, hauteur);
                x += largeur + intervalle;
            }
        }

        public void Recharger()
        {
            if (_rechargementEnCours)
                return;
            _rechargementEnCours = true;
            try
            {
                // Configuration is applied again first, so visibility changed since construction
                // takes effect before the data is loaded.
                AppliquerLaConfiguration();
                // A single date is taken so that every tile uses the same day, even if midnight
                // passes during the reload.
                var date = DateTime.Today;
                ChargerDate(date);
                ChargerAgenda(date);
                ChargerCompteurs(date);
                ChargerVersion();
                ChargerCa(date);
                // Each tile is refreshed only after all of its lines, alerts and icons have been
                // set.
                foreach (var tuile in Tuiles)
                    tuile.Actualiser();
            }
            finally
            {
                // Runs even if a loader throws, so later reloads are not blocked for good.
                _rechargementEnCours = false;
            }
        }

        private void ChargerDate(DateTime date)
        {
            // French formatting is fixed, whatever the system culture.
            var culture = CultureInfo.GetCultureInfo("fr-FR");
            // The third line is the ISO 8601 week number, so days in early January can belong to
            // week 52 or 53 of the previous year.
            _date.Lignes = new[]
            {
                new LigneValeur(culture.TextInfo.ToTitleCase(date.ToString("dddd", culture))),
                new LigneValeur(culture.TextInfo.ToTitleCase(date.ToString("d MMMM yyyy", culture))),
                new LigneValeur("S. " + ISOWeek.GetWeekOfYear(date), StyleValeur.Attenuee),
            };
        }

        private void ChargerAgenda(DateTime date)
        {
            AgendaDuJour agenda = _depot.Agenda(date);
            var lignes = new List<LigneValeur>();
            // The mention takes one of the three available lines.
            if (agenda.Mention.Length > 0)
                lignes.Add(new LigneValeur(agenda.Mention, StyleValeur.Attenuee));
            // At most three lines: with a mention, Take(3 - 1) leaves room for two entries. Each
            // entry in alert is coloured red.
            foreach (LigneAgenda ligne in agenda.Lignes.Take(3 - lignes.Count))
                lignes.Add(new LigneValeur("- " + ligne.Texte, StyleValeur.Normale, ligne.Alerte ? Theme.Couleurs.Erreur : null));
            _agenda.Lignes = lignes;
            // The alert considers every agenda entry, including those beyond the three shown.
            _agenda.Alerte = agenda.Lignes.Any(ligne => ligne.Alerte);
            _pointagesDuJour = agenda.Pointages;
            // The pencil appears only when there are pointages today; Icone.Aucune hides the
            // action.
            _agenda.ActionPicto = _pointagesDuJour.Count > 0 ? Icone.Crayon : Icone.Aucune;
            // The tooltip lists the detail of every entry with a non-empty detail, not only the
            // entries that are displayed.
            var detail = agenda.Lignes.Where(ligne => ligne.Detail.Length > 0).Select(ligne => ligne.Detail).ToList();
            if (_pointagesDuJour.Count > 0)
                detail.Add("Le crayon ouvre le détail du pointage.");
            // When no entry has a detail and there is no pointage, the tooltip becomes an empty
            // string.
            _bulles.SetToolTip(_agenda, string.Join(Environment.NewLine, detail));
        }

        /// <summary>Ouvre directement le détail du pointage unique du jour, sinon propose le choix parmi plusieurs.</summary>
        private void ModifierPointageDuJour()
        {
            // Zero pointages does nothing, one opens it directly, several show a choice menu.
            if (_pointagesDuJour.Count == 0)
                return;
            if (_pointagesDuJour.Count == 1)
            {
                PointageDemande?.Invoke(this, _pointagesDuJour[0].IdPointage);
                return;
            }
            // The previous menu is disposed before it is replaced, so only one menu is held at a
            // time.
            _menuPointages?.Dispose();
            _menuPointages = MenuDesPointages();
            // Anchored at the agenda tile's right edge, 10 px down, and opening below and to the
            // left so it stays over the tile.
            _menuPointages.Show(_agenda, new Point(_agenda.Width, 10), ToolStripDropDownDirection.BelowLeft);
        }

        private ContextMenuStrip MenuDesPointages()
        {
            var menu = Menus.Contextuel();
            // A disabled header item that serves as the menu's question.
            menu.Items.Add("Quel pointage modifier ?").Enabled = false;
            menu.Items.Add(new ToolStripSeparator());
            foreach (PointageDuJour pointage in _pointagesDuJour)
            {
                // The item text is the mission and the label joined by a dash, followed by the
                // validation state; an empty label is shown as "(sans libellé)".
                string libelle = Libelles.Assembler(" ",
                    Libelles.Assembler(" — ", pointage.Mission, pointage.Libelle.Length > 0 ? pointage.Libelle : "(sans libellé)"),
                    pointage.Valide ? "[Validé]" : "[Non validé]");
                // Each handler raises PointageDemande with the id of its own item.
                long id = pointage.IdPointage;
                menu.Items.Add(libelle, null, (_, _) => PointageDemande?.Invoke(this, id));
            }
            return menu;
        }

        private void ChargerCompteurs(DateTime date)
        {
            _missionsEnAttente.Lignes = Compteur(_depot.CompterMissions("S_Attente"));
            // Counts "A_Relancer" events up to the given date; the other arguments are passed as
            // they are.
            _relances.Lignes = Compteur(_evenements.CompterParAction(0, date, 3, "A_Relancer"));
            _rappels.Lignes = Compteur(_depot.CompterRappels());
            _todo.Lignes = LignesTodo();
            ChargerNotes();
        }

        /// <summary>Affiche le nombre de notes laissées par le téléphone, en alerte s'il y en a une.</summary>
        private void ChargerNotes()
        {
            // The repository is created on each call, unlike _depot, which is kept.
            int total = new NoteMobileRepository().CompterEnAttente();
            _notes.Lignes = Compteur(total);
            _notes.Alerte = total > 0;
            // The wording depends on the count: zero, exactly one, or several notes.
            _bulles.SetToolTip(_notes, Libelles.Assembler(Environment.NewLine,
                total == 0 ? "Aucune note du téléphone en attente." : total == 1 ? "1 note du téléphone en attente." : $"{total} notes du téléphone en attente.",
                "La flèche relève les notes envoyées par le téléphone."));
        }

        private LigneValeur[] LignesTodo()
        {
            // One line per step, with its label on the left and its count in red; each step runs
            // its own CompterTodo query.
            return new TodoEtapeRepository().EtapesTableauBord()
                .Select(etape => new LigneValeur(etape.Libelle, StyleValeur.Normale, null, _depot.CompterTodo(etape.Nom).ToString(), Theme.Couleurs.Erreur))
                .ToArray();
        }

        /// <summary>
        /// Zero yields no line, so the tile shows no number; 4 yields a single large red "4".
        /// </summary>
        private static LigneValeur[] Compteur(int valeur) => valeur == 0 ? Array.Empty<LigneValeur>() : new[] { new LigneValeur(valeur.ToString(), StyleValeur.Grande, Theme.Couleurs.Erreur) };

        /// <summary>Affiche la version et la date de validité de la licence.</summary>
        private void ChargerVersion()
        {
            string version = Application.ProductVersion;
            // Drops anything after '+' in the product version: "1.4.0+build" becomes "1.4.0". A
            // '+' in first position is left in place because the test is > 0.
            int separateur = version.IndexOf('+');
            if (separateur > 0)
                version = version[..separateur];

            // La tuile n'ouvre la fiche de licence qu'en mode évaluation.
            _version.Active -= SurVersionActivee;
            // The handler is removed first so repeated reloads never stack it; it is added back
            // only in evaluation mode.
            if (ModeEvaluation.Actif)
                _version.Active += SurVersionActivee;
            // In debug mode the title is tagged and the tile is put in alert.
            _version.Titre = Configuration.ModeDebug ? "Version [DEBUG]" : "Version";
            _version.Alerte = Configuration.ModeDebug;

            DateTime? limite = SecuriteLicence.DateValiditeEnregistree();
            string alerte = SecuriteLicence.AlerteDate(limite);
            // A null limit means no licence date is stored, and the tile shows the evaluation
            // label instead.
            string libelleDate = limite is null ? "Version d'évaluation" : "Jusqu'au " + OutilsDate.VersChaine(limite, "d");
            // The date line is red unless a limit exists and AlerteDate returned an empty text.
            _version.Lignes = new[]
            {
                new LigneValeur(version),
                new LigneValeur(libelleDate, StyleValeur.Attenuee, limite is not null && alerte.Length == 0 ? null : Theme.Couleurs.Erreur),
            };
            string titulaire = SecuriteLicence.Titulaire();
            // Parts that do not apply are passed as empty strings.
            _bulleVersion = Libelles.Assembler(Environment.NewLine,
                "Version " + version,
                limite is null ? "" : "Licence jusqu'au " + OutilsDate.VersChaine(limite, "d"),
                titulaire.Length > 0 ? "Titulaire : " + titulaire : "",
                alerte,
                ModeEvaluation.Actif ? "Version d'évaluation : " + ModeEvaluation.ResumeLimites : "");
            // Applied at once so the tooltip is up to date without the pointer moving.
            PoserBulleVersion(_bulleVersion);
        }

        /// <summary>Demande l'ouverture de la fiche de licence.</summary>
        private void SurVersionActivee(object expediteur, EventArgs evenement) => LicenceDemandee?.Invoke(this, EventArgs.Empty);

        /// <summary>Bascule la bulle sur le site de l'éditeur quand la souris est sur son embléme.</summary>
        private void SurVersionSurvolee(object expediteur, MouseEventArgs evenement) => PoserBulleVersion(_version.SurLEmbleme(evenement.Location) ? BulleSiteEditeur : _bulleVersion);

        /// <summary>Change la bulle seulement quand elle change : la réaffecter fermerait la bulle ouverte.</summary>
        private void PoserBulleVersion(string texte)
        {
            // Without this comparison each MouseMove would reset the text and close the open
            // tooltip.
            if (_bulles.GetToolTip(_version) != texte)
                _bulles.SetToolTip(_version, texte);
        }

        /// <summary>
        /// Affiche le CA du mois des seuls pointages validés et, en grisé, le total prévu s'il diffère.
        /// Le triangle signale les pointages non validés ou ceux d'un mois clos hors récapitulatif.
        /// </summary>
        private void ChargerCa(DateTime date)
        {
            var culture = CultureInfo.GetCultureInfo("fr-FR");
            (decimal valide, decimal total) = _depot.CaPrevisionnelMois(date);
            var lignes = new List<LigneValeur>
            {
                new LigneValeur(culture.TextInfo.ToTitleCase(date.ToString("MMMM yyyy", culture)), StyleValeur.Attenuee),
                new LigneValeur(Montant(valide), StyleValeur.Grande),
            };
            var info = new List<string> { "CA validé : " + Configuration.FormateMontant(valide) + " (pointages validés seulement)" };
            // The grey total line appears only when unvalidated pointages or forecasts change the
            // amount: valide 12000 and total 15500 show "12 000" in large type and "total 15 500"
            // below, each followed by Configuration.Devise.
            if (total != valide)
            {
                lignes.Add(new LigneValeur("total " + Montant(total), StyleValeur.Attenuee));
                info.Add("CA total : " + Configuration.FormateMontant(total) + " (pointages validés et non validés + prévisions)");
            }

            (int nbValider, string detailValider) = _depot.AlertesPointages(date);
            if (nbValider > 0)
            {
                info.Add(nbValider == 1 ? "1 pointage non validé !" : $"{nbValider} pointages non validés !");
                info.Add(detailValider);
            }

            (int nbHorsRecap, string detailHorsRecap) = _depot.AlertesPointagesHorsRecap(date);
            if (nbHorsRecap > 0)
            {
                info.Add(nbHorsRecap == 1 ? "1 pointage d'un mois clos hors récapitulatif !" : $"{nbHorsRecap} pointages d'un mois clos hors récapitulatif !");
                info.Add(detailHorsRecap);
            }

            // Either kind of pointage problem puts the tile in alert and shows the triangle.
            bool alerte = nbValider > 0 || nbHorsRecap > 0;
            if (alerte)
                info.Add("Le triangle ouvre la liste des pointages.");
            // Icone.Aucune hides the action, so the triangle can only be clicked when there is an
            // alert.
            _ca.ActionPicto = alerte ? Icone.Alerte : Icone.Aucune;
            _ca.Alerte = alerte;
            _ca.Lignes = lignes;
            _bulles.SetToolTip(_ca, string.Join(Environment.NewLine, info));
        }

        /// <summary>
        /// Math.Round rounds halves to the even number by default, so 1234.5 becomes 1234, then
        /// "N0" in fr-FR groups the thousands: "1 234" followed by the currency.
        /// </summary>
        private static string Montant(decimal valeur) => Math.Round(valeur, 0).ToString("N0", CultureInfo.GetCultureInfo("fr-FR")) + " " + Configuration.Devise;
    }
}

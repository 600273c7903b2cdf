using System.Data;
using System.Drawing.Drawing2D;
using System.Globalization;
using MesMissions.Core;
using MesMissions.Data;
using MesMissions.Models;
using MesMissions.Ui;
using MesMissions.Ui.Controls;
using GedFiles;

namespace MesMissions.Forms;

/// <summary>Agenda des jours travaillés.</summary>
public partial class AgendaForm : Form
{
	/// <summary>Dupliquer un pointage sur un jour déjà pointé.</summary>
	public const string CodeDialogueDoublon = "POINTAGE_DUPLIQUER_DOUBLON";
	/// <summary>Valider une sélection de pointages.</summary>
	public const string CodeDialogueValidation = "POINTAGE_VALIDER_SELECTION";

	/// <summary>
	/// Stays false until the first Load has filled the filters and the lists. A tab change before
	/// that, from AfficherOnglet for instance, reloads nothing.
	/// </summary>
	private bool _ongletsPrets;
	private const int EcartAvantOnglets = 5;

	private const int TailleAlerteOnglet = 16;

	private readonly PointageRepository _depot = new PointageRepository();
	private readonly RecapMoisRepository _depotRecaps = new RecapMoisRepository();
	private readonly PrevisionRepository _depotPrevisions = new PrevisionRepository();
	private readonly MissionRepository _depotMissions = new MissionRepository();
	private readonly ParametreRepository _parametres = new ParametreRepository();
	private const string TypeParamAgenda = "AGENDA";
	private const string CleCouleursStatut = "COULEURS_STATUT";
	private const string CleSemainePrecedente = "SEMAINE_PRECEDENTE";
	private const string CleEtendue = "ETENDUE";
	private const string ClePrevisions = "AFFICHER_PREVISIONS";

	private readonly TabControl _onglets = new TabControl();
	private TabPage _ongletPointages = new TabPage();
	private readonly CalendrierMois _calendrier = new CalendrierMois { Etendu = true };
	private readonly CheckBox _afficherPrevisions = new CheckBox { Text = "Afficher les prévisions", AutoSize = true };
	private readonly CheckBox _couleursStatut = new CheckBox { Text = "Couleurs selon les statuts", AutoSize = true };
	/// <summary>
	/// Shared top of the row holding the extent selector, Nouveau pointage and Supprimer, so the
	/// three line up.
	/// </summary>
	private const int LigneDesActions = 64;
	private readonly ChampListe _missionDemarree = new ChampListe { Libelle = "Mission démarrée" };
	private readonly Label _mois = new Label();
	private readonly Label _semaine = new Label();
	private readonly SelecteurSegmente _etendue = new SelecteurSegmente();
	private const int LargeurEtendue = 140;
	private const int LargeurPeriode = 226;
	private readonly CheckBox _semainePrecedente = new CheckBox { AutoSize = true };
	private readonly ChampTexte _selection = new ChampTexte { Libelle = "Sélection", MultiLignes = true, LectureSeule = true };
	private ContextMenuStrip? _menuPointage;
	private readonly BoutonMaterial _supprimerSelection = new BoutonMaterial { Text = "Supprimer", Variante = VarianteBouton.Contour, Enabled = false };
	private readonly Carte _blocCaMensuel = new Carte { Titre = "CA mensuel" };
	private readonly Label _caAcquis = new Label();
	private readonly Label _caPrevisionnel = new Label();
	private readonly Label _revenuPrevisionnel = new Label();

	private readonly ChampListe _filtreMission = new ChampListe { Libelle = "Mission" };
	private readonly ChampListe _filtreValide = new ChampListe { Libelle = "Validé" };
	private readonly CheckBox _horsRecap = new CheckBox { Text = "Hors récapitulatif seulement", AutoSize = true, Checked = true };
	private readonly ListePointages _pointages = new ListePointages();
	private readonly Label _resumePointages = new Label();
	private readonly Carte _blocSelection = new Carte { Titre = "Sélection" };
	private readonly Label _totalSelection = new Label();

	private readonly ChampListe _filtreTiers = new ChampListe { Libelle = "Client / ESN" };
	private readonly ChampListe _filtreRecapValide = new ChampListe { Libelle = "Validé" };
	private readonly ChampListe _filtreFacture = new ChampListe { Libelle = "Facturé" };
	private readonly ListeRecaps _recaps = new ListeRecaps();
	private readonly Label _resumeRecaps = new Label();

	private readonly BoutonMaterial _fermer = new BoutonMaterial { Text = "Fermer", Variante = VarianteBouton.Contour, Anchor = AnchorStyles.Top | AnchorStyles.Right };

	/// <summary>
	/// Rebuilt by every ChargerAgenda. The rank picks a series colour, so a mission keeps its
	/// colour only as long as the order of the mission list stays the same.
	/// </summary>
	private Dictionary<long, int> _rangMissions = new Dictionary<long, int>();
	/// <summary>
	/// Code-to-label maps for PREV_TYPE and PREV_STT. ChargerAgenda refreshes them before it builds
	/// any forecast text.
	/// </summary>
	private Dictionary<string, string> _typesPrevision = new Dictionary<string, string>();
	private Dictionary<string, string> _statutsPrevision = new Dictionary<string, string>();

	/// <summary>Construit la fenêtre.</summary>
	public AgendaForm()
	{
		Text = "Agenda des jours travaillés";
		Width = 1320;
		Height = 800;
		MinimumSize = new Size(1000, 620);
		StartPosition = FormStartPosition.CenterParent;

		Controls.Add(ConstruireOnglets());

		//Le bouton Fermer reste ancré à la barre des actions, posé sur l'onglet affiché.
		_fermer.Click += (_, _) => Close();
		// Fermer moves into the new tab's action bar, then only that tab reloads.
		_onglets.SelectedIndexChanged += (_, _) => { PlacerFermer(); RechargerLOngletAffiche(); };
		PlacerFermer();
		// Sizes are final only once the form is shown. Placing Fermer again then sets it against
		// the bar's real right edge.
		Shown += (_, _) => PlacerFermer();

		Ui.Theme.Appliquer(this);
		// Load handlers run in the order they were added, so the recap sort is restored before the
		// recap list loads below.
		Load += (_, _) => _recaps.ChargerTri();
		Load += (_, _) =>
		{
			// The filters are filled first, because the loads read their codes.
			ChargerFiltres();
			RechargerTout();
			MettreAJourPeriode();
			// Set last, so the tab-change handler reloads only once every list exists.
			_ongletsPrets = true;
		};
	}

	/// <summary>Recharge l'onglet affiché : rien n'est rechargé d'un onglet à l'autre.</summary>
	private void RechargerLOngletAffiche()
	{
		if (!_ongletsPrets)
		{
			return;
		}
		switch (_onglets.SelectedIndex)
		{
			case (int)OngletAgenda.Agenda:
				RechargerLAgenda();
				break;

			case (int)OngletAgenda.Pointages:
				ChargerPointages();
				break;

			case (int)OngletAgenda.Recapitulatifs:
				ChargerRecaps();
				break;
		}
	}

	/// <summary>Recharge l'agenda en gardant l'élément retenu par le curseur, quand il existe encore.</summary>
	private void RechargerLAgenda()
	{
		// Keep the reference, not the element. ChargerAgenda builds new elements, so the match
		// below is made by id.
		object? retenu = _calendrier.ElementSelectionne?.Reference;
		ChargerAgenda();
		if (retenu == null)
		{
			return;
		}
		// Only pointages and forecasts can be found again. Anything else, or an item gone since
		// the reload, shows the cursor day instead.
		ElementCalendrier? element =
			retenu is Pointage p ? _calendrier.SelectionnerElement(c => c.Reference is Pointage a && a.IdPointage == p.IdPointage)
			: retenu is LignePrevisionGantt r ? _calendrier.SelectionnerElement(c => c.Reference is LignePrevisionGantt a && a.IdPrevision == r.IdPrevision)
			: null;
		AfficherSelection(element);
	}

	/// <summary>Ouvre l'agenda sur l'un de ses trois onglets.</summary>
	/// <param name="onglet">Onglet d'accueil.</param>
	public void AfficherOnglet(OngletAgenda onglet) => _onglets.SelectedIndex = (int)onglet;

	/// <summary>Revient au mois courant pour voir la journée du jour.</summary>
	public void AllerAujourdhui()
	{
		_calendrier.Afficher(DateTime.Today);
		AfficherSelection(DateTime.Today);
	}

	/// <summary>Recharge la liste pour refléter les modifications faites ailleurs, puis retrouve ce pointage.</summary>
	/// <param name="idPointage">Pointage retrouvé, 0 pour ne rien retrouver.</param>
	public void RafraichirPointage(long idPointage)
	{
		RechargerTout();
		RetrouverPointage(idPointage);
	}

	/// <summary>Accroche le bouton Fermer à la barre des actions de l'onglet affiché.</summary>
	private void PlacerFermer()
	{
		// Before the form is shown, SelectedTab can be null, and the first page stands in for it.
		TabPage? page = _onglets.SelectedTab ?? (_onglets.TabPages.Count > 0 ? _onglets.TabPages[0] : null);
		if (page == null)
		{
			return;
		}

		//La barre des actions de l'onglet : le bouton Rafraîchir n'existe que dans cette barre.
		BoutonMaterial? barre = Descendants(page).OfType<BoutonMaterial>().FirstOrDefault(bouton => bouton.Text == "Rafraîchir");
		Control? panneau = barre?.Parent;
		if (panneau == null)
		{
			return;
		}
		// A control has a single parent, so adding Fermer to this bar takes it out of the previous
		// tab's bar.
		if (_fermer.Parent != panneau)
		{
			panneau.Controls.Add(_fermer);
		}
		// Right-aligned on the bar and level with Rafraîchir, using the bar's width at the time of
		// the call.
		_fermer.Location = new Point(panneau.Width - _fermer.Width, barre!.Top);
	}

	/// <summary>Contrôles d'un onglet, récursivement.</summary>
	private static IEnumerable<Control> Descendants(Control racine)
	{
		// Depth-first: each control comes before its own children.
		foreach (Control enfant in racine.Controls)
		{
			yield return enfant;
			foreach (Control c in Descendants(enfant))
			{
				yield return c;
			}
		}
	}

	/// <summary>Construit les trois onglets : une colonne, un seul outil à la fois.</summary>
	private Control ConstruireOnglets()
	{
		Panel cadre = new Panel { Dock = DockStyle.Fill, Padding = new Padding(0, 5, 0, 0) };
		_onglets.Dock = DockStyle.Fill;
		_onglets.Padding = new Point(TailleAlerteOnglet, 6);
		_onglets.ShowToolTips = true;

		TabPage ongletAgenda = new TabPage("Agenda");
		ongletAgenda.Controls.Add(ConstruireAgenda());

		_ongletPointages = new TabPage("Liste des pointages");
		_ongletPointages.Controls.Add(ConstruirePointages());

		// The list holds one image, at index 0. SignalerOngletPointages switches it on and off.
		_onglets.ImageList = new ImageList { ColorDepth = ColorDepth.Depth32Bit, ImageSize = new Size(TailleAlerteOnglet, TailleAlerteOnglet) };
		_onglets.ImageList.Images.Add(AlerteOnglet());

		TabPage ongletRecaps = new TabPage("Récap. mensuels");
		ongletRecaps.Controls.Add(ConstruireRecaps());

		// The order must match the OngletAgenda values, because SelectedIndex is cast to and from
		// that enum.
		_onglets.TabPages.AddRange(new[] { ongletAgenda, _ongletPointages, ongletRecaps });
		cadre.Controls.Add(_onglets);
		return cadre;
	}

	/// <summary>Pictogramme d'alerte affiché en tête de l'onglet : index 0 de <see cref="TabControl.ImageList"/>.</summary>
	private static Bitmap AlerteOnglet()
	{
		// The ImageList keeps this bitmap, so it is not disposed here.
		Bitmap bitmap = new Bitmap(TailleAlerteOnglet, TailleAlerteOnglet);
		using Graphics graphique = Graphics.FromImage(bitmap);
		Icones.Dessiner(graphique, Icone.Alerte, new RectangleF(0, 0, TailleAlerteOnglet, TailleAlerteOnglet), Ui.Theme.Couleurs.Erreur, Color.Transparent);
		return bitmap;
	}

	/// <summary>Signale dans l'onglet et en info-bulle les pointages d'un mois clos que rien ne couvre : les lister pour décider.</summary>
	private void SignalerOngletPointages()
	{
		(int nombre, string detail) = new TableauBordRepository().AlertesPointagesHorsRecap(DateTime.Today);
		// An ImageIndex of -1 removes the picture from the tab.
		_ongletPointages.ImageIndex = nombre > 0 ? 0 : -1;
		_ongletPointages.ToolTipText = nombre == 0
			? ""
			: Libelles.Assembler(Environment.NewLine,
				nombre == 1
					? "1 pointage d'un mois clos hors récapitulatif !"
					: $"{nombre} pointages d'un mois clos hors récapitulatif !",
				detail);
	}

	/// <summary>Construit l'onglet Agenda.</summary>
	private Control ConstruireAgenda()
	{
		// WinForms docks from the last added control backwards. The filter row goes at the very
		// top, the navigation bar under it, and the calendar, added first, fills what remains.
		Panel haut = new Panel { Dock = DockStyle.Fill, Padding = new Padding(10) };
		_calendrier.Dock = DockStyle.Fill;
		// On a period change, the labels are updated first, then the previous-week option's
		// visibility, then the data reloads for the new range.
		_calendrier.MoisModifie += (_, _) => { MettreAJourPeriode(); AccorderLaSemainePrecedente(); ChargerAgenda(); };
		_calendrier.DateChoisie += (_, _) => MettreAJourPeriode();
		_calendrier.ElementChoisi += (_, element) => AfficherSelection(element);
		_calendrier.JourActive += (_, date) => NouveauPointage(date);
		_calendrier.MenuDemande += (_, demande) => OuvrirMenuCalendrier(demande);
		_calendrier.ElementActive += (_, element) => OuvrirElement(element);

		haut.Controls.Add(_calendrier);
		haut.Controls.Add(ConstruireBarreAgenda());
		haut.Controls.Add(ConstruireFiltresAgenda());
		return haut;
	}

	/// <summary>Construit la ligne des contrôles liés aux filtres d'affichage des pointages.</summary>
	private Control ConstruireFiltresAgenda()
	{
		Panel ligne = new Panel { Dock = DockStyle.Top, Height = 62 };

		_afficherPrevisions.Location = new Point(0, 24);
		// The stored value is set before the handler is attached, so loading it neither writes it
		// back nor reloads the agenda.
		_afficherPrevisions.Checked = _parametres.LireBooleen(TypeParamAgenda, ClePrevisions, true);
		_afficherPrevisions.CheckedChanged += (_, _) =>
		{
			_parametres.Ecrire(TypeParamAgenda, ClePrevisions, _afficherPrevisions.Checked ? "1" : "0");
			ChargerAgenda();
		};

		// TailleAlerteOnglet (16 px) also serves as the top offset of the buttons in this row.
		BoutonMaterial reinitialiser = new BoutonMaterial { Text = "Réinitialiser", Variante = VarianteBouton.Contour, Location = new Point(300, TailleAlerteOnglet) };
		reinitialiser.Click += (_, _) => ReinitialiserFiltresAgenda();
		// This caption also marks the bar that PlacerFermer looks for.
		BoutonMaterial rafraichirAgenda = new BoutonMaterial { Text = "Rafraîchir", Variante = VarianteBouton.Contour, Location = new Point(440, TailleAlerteOnglet) };
		rafraichirAgenda.Click += (_, _) => ChargerAgenda();

		ligne.Controls.AddRange(new Control[] { _afficherPrevisions, reinitialiser, rafraichirAgenda });
		return ligne;
	}

	/// <summary>N'affiche l'option « Dès la semaine précédente » qu'en vue sur deux semaines.</summary>
	private void AccorderLaSemainePrecedente()
	{
		// The option is only hidden in other modes: its stored value and the calendar setting are
		// kept.
		_semainePrecedente.Visible = _calendrier.Mode == ModeCalendrier.DeuxSemaines;
	}

	/// <summary>Hauteur de la sélection : cinq lignes de texte, plus les marges au-dessus et en dessous.</summary>
	private static int HauteurSelection => TailleAlerteOnglet + 5 * Typographie.Corps.Height + TailleAlerteOnglet;

	/// <summary>Construit la barre de navigation du calendrier de l'agenda.</summary>
	private Control ConstruireBarreAgenda()
	{
		// The bar is 8 px taller than the larger of the selection height and 94 px. With a 17 px
		// body line: 16 + 85 + 16 = 117, so 125.
		Panel barre = new Panel { Dock = DockStyle.Top, Height = 8 + Math.Max(HauteurSelection, 94) };

		BoutonMaterial precedent = BoutonFleche("‹");
		precedent.Location = new Point(0, 6);
		precedent.Click += (_, _) => _calendrier.DecalerPeriode(-1);

		BoutonMaterial suivant = BoutonFleche("›");
		suivant.Location = new Point(42, 6);
		suivant.Click += (_, _) => _calendrier.DecalerPeriode(1);

		_mois.SetBounds(90, 0, LargeurPeriode, 40);
		_mois.AutoSize = false;
		_mois.Font = Typographie.TitreGrand;
		_mois.TextAlign = ContentAlignment.MiddleLeft;

		BoutonMaterial aujourdhui = new BoutonMaterial { Text = "Aujourd'hui", Variante = VarianteBouton.Contour, Location = new Point(326, 3) };
		aujourdhui.Click += (_, _) => AllerAujourdhui();

		_semaine.SetBounds(94, 40, 134, 22);
		_semaine.AutoSize = false;
		_semaine.TextAlign = ContentAlignment.MiddleLeft;

		// Segment indexes 0, 1 and 2 are cast straight to ModeCalendrier, so the segments must
		// follow that enum's order.
		_etendue.Definir(new[] { "1 s.", "2 s.", "Mois" }, 0);
		new ToolTip().SetToolTip(_etendue, "Étendue affichée : une semaine, deux semaines, ou le mois entier");
		//Sur la même ligne que Nouveau pointage et que Supprimer : un segmenté de 34 px seul sur une ligne de 40 la déborderait de 6 px.
		_etendue.SetBounds(306, LigneDesActions, LargeurEtendue, 34);
		// A missing or unknown stored name falls back to the month view.
		ModeCalendrier mode = Enum.TryParse(_parametres.Lire(TypeParamAgenda, CleEtendue, ""), out ModeCalendrier memorise)
			? memorise
			: ModeCalendrier.Mois;
		_calendrier.Mode = mode;
		// Restoring the mode raises no event, so the setting is not rewritten. The handler is
		// attached only afterwards anyway.
		_etendue.SelectionnerSansEvenement((int)mode);
		_etendue.SelectionModifiee += (_, _) =>
		{
			ModeCalendrier choisi = (ModeCalendrier)_etendue.IndexSelectionne;
			_parametres.Ecrire(TypeParamAgenda, CleEtendue, choisi.ToString());
			_calendrier.Mode = choisi;
		};
		_semainePrecedente.Location = new Point(232, 42);
		_semainePrecedente.Text = "Dès la semaine précédente";
		_semainePrecedente.Checked = _parametres.LireBooleen(TypeParamAgenda, CleSemainePrecedente, false);
		// Applied before the handler is attached, like the other stored options, so loading writes
		// nothing.
		_calendrier.CommencerSemainePrecedente = _semainePrecedente.Checked;
		// The visibility depends on the mode set just above, so this call must come after it.
		AccorderLaSemainePrecedente();
		_semainePrecedente.CheckedChanged += (_, _) =>
		{
			_parametres.Ecrire(TypeParamAgenda, CleSemainePrecedente, _semainePrecedente.Checked ? "1" : "0");
			_calendrier.CommencerSemainePrecedente = _semainePrecedente.Checked;
		};
		new ToolTip().SetToolTip(_semainePrecedente, "La grille commence une semaine plus tôt : la semaine écoulée reste sous les yeux");

		_couleursStatut.Location = new Point(96, 70);
		_couleursStatut.Checked = _parametres.LireBooleen(TypeParamAgenda, CleCouleursStatut, true);
		_couleursStatut.CheckedChanged += (_, _) =>
		{
			_parametres.Ecrire(TypeParamAgenda, CleCouleursStatut, _couleursStatut.Checked ? "1" : "0");
			ChargerAgenda();
		};

		_missionDemarree.SetBounds(450, 4, 440, 50);
		//Accès direct à la fiche de la mission démarrée choisie.
		_missionDemarree.IconeAction = Icone.Mallette;
		_missionDemarree.InfoBulleAction = "Détail de la mission";
		_missionDemarree.ActionDemandee += (_, _) => OuvrirMissionDemarree();
		new ToolTip().SetToolTip(_missionDemarree, "Missions au statut « Démarré » en cours de saisie");

		//Les deux actions, toujours bien visibles en haut à droite de la fiche.
		int ligneActions = LigneDesActions;
		BoutonMaterial nouveau = new BoutonMaterial { Text = "Nouveau pointage", Variante = VarianteBouton.Rempli, Location = new Point(450, ligneActions) };
		nouveau.Click += (_, _) => NouveauPointage(_calendrier.Selection ?? DateTime.Today);

		// Placed after the preferred width of Nouveau pointage plus a 10 px gap, so a longer
		// caption pushes Supprimer to the right.
		_supprimerSelection.Location = new Point(450 + nouveau.PreferredSize.Width + 10, ligneActions);
		_supprimerSelection.Click += (_, _) => SupprimerElementRetenu();
		new ToolTip().SetToolTip(_supprimerSelection, "Supprimer le pointage retenu dans le calendrier");

		//Le CA mensuel à droite de la sélection, toujours visible.
		Panel droite = new Panel { Dock = DockStyle.Right, Width = 260 };
		_selection.Top = 4;
		_selection.Height = HauteurSelection;

		// Every resize of the bar recomputes the selection's width. The call below sets it once
		// for the initial size.
		barre.Resize += (_, _) => EtendreSelection(barre, droite, 900);
		droite.Controls.Add(ConstruireCaMensuel());

		barre.Controls.AddRange(new Control[] { precedent, suivant, _mois, aujourdhui, _semaine, _etendue, _semainePrecedente, _couleursStatut, _missionDemarree, nouveau, _selection, _supprimerSelection, droite });
		EtendreSelection(barre, droite, 900);
		return barre;
	}

	/// <summary>Panneau du CA mensuel, à droite de l'agenda.</summary>
	private Control ConstruireCaMensuel()
	{
		_blocCaMensuel.EcartBas = 0;
		// The card starts 16 px below the selection's top and ends level with its bottom.
		_blocCaMensuel.SetBounds(0, _selection.Top + TailleAlerteOnglet, 260, HauteurSelection - TailleAlerteOnglet);
		_blocCaMensuel.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;

		//Une grille plutôt que des libellés côte à côte : les montants de même largeur sont alignés sur la même marge.
		TableLayoutPanel lignes = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 3 };
		// One row per amount: the label on the left, the value right-aligned in the second column,
		// which stretches.
		void Ligne(string titre, Label valeur, int rang)
		{
			// The three rows share the height equally.
			lignes.RowStyles.Add(new RowStyle(SizeType.Percent, 100f / 3));
			Label libelle = new Label { Text = titre, Dock = DockStyle.Fill, AutoSize = false, Font = Typographie.CorpsPetit, ForeColor = Ui.Theme.Couleurs.SurSurfaceAttenue, TextAlign = ContentAlignment.MiddleLeft, Margin = new Padding(0) };
			valeur.Dock = DockStyle.Fill;
			valeur.AutoSize = false;
			valeur.Font = Typographie.Libelle;
			valeur.TextAlign = ContentAlignment.MiddleRight;
			valeur.Margin = new Padding(0);
			lignes.Controls.Add(libelle, 0, rang);
			lignes.Controls.Add(valeur, 1, rang);
		}
		lignes.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
		lignes.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
		Ligne("Acquis", _caAcquis, 0);
		Ligne("Prévisionnel", _caPrevisionnel, 1);
		Ligne("Revenu estimé", _revenuPrevisionnel, 2);

		_blocCaMensuel.Controls.Add(lignes);
		return _blocCaMensuel;
	}

	/// <summary>Étend la sélection jusqu'au panneau du CA mensuel.</summary>
	/// <param name="barre">Barre de navigation.</param>
	/// <param name="panneauCa">Panneau du CA mensuel.</param>
	/// <param name="x">Bord gauche de la sélection.</param>
	private void EtendreSelection(Control barre, Control panneauCa, int x)
	{
		// Example: a 1300 px bar, minus the 260 px card, a 10 px gap and the 900 px left edge,
		// leaves 130 px, which is raised to the 200 px minimum.
		int largeur = barre.Width - panneauCa.Width - 10 - x;
		_selection.SetBounds(x, _selection.Top, Math.Max(200, largeur), _selection.Height);
	}

	/// <summary>Remet les filtres liés à l'agenda à leur état par défaut.</summary>
	private void ReinitialiserFiltresAgenda()
	{
		// Only the forecast box is reset. If it was ticked, its handler stores "0" and reloads,
		// and the call below reloads in every case.
		_afficherPrevisions.Checked = false;
		ChargerAgenda();
	}

	/// <summary>Ouvre la mission démarrée choisie dans la barre de l'agenda.</summary>
	private void OuvrirMissionDemarree()
	{
		// "0" (time off outside any mission) parses, but it gives id 0, which OuvrirMission
		// ignores.
		if (!long.TryParse(_missionDemarree.Code, out long id))
		{
			return;
		}
		OuvrirMission(id);
	}

	/// <summary>Ouvre la fiche d'une mission, qu'elle soit déjà ouverte ou non.</summary>
	/// <param name="idMission">Mission à ouvrir, 0 pour ne rien faire.</param>
	private void OuvrirMission(long idMission)
	{
		if (idMission <= 0)
		{
			return;
		}
		// When OuvrirOuActiver returns null, the fiche opens as a modal dialog instead.
		if (FenetresMdi.OuvrirOuActiver(() => new MissionDetailForm(idMission),
			fenetre => fenetre.IdMissionOuverte == idMission) != null)
		{
			return;
		}
		using MissionDetailForm fiche = new MissionDetailForm(idMission);
		fiche.ShowDialog(this);
	}

	/// <summary>Bouton carré de navigation du calendrier.</summary>
	/// <param name="texte">Symbole affiché ("‹" ou "›").</param>
	private static BoutonMaterial BoutonFleche(string texte) => new BoutonMaterial
	{
		Text = texte,
		Variante = VarianteBouton.Contour,
		AutoSize = false,
		Font = Typographie.Titre,
		MinimumSize = new Size(34, 34),
		Size = new Size(34, 34)
	};

	/// <summary>Construit l'onglet Liste des pointages (filtres impactés : mission, validé, hors récap ; plus les contrôles de sélection).</summary>
	private Control ConstruirePointages()
	{
		Panel fenetre = new Panel { Dock = DockStyle.Fill, Padding = new Padding(10) };
		_pointages.Dock = DockStyle.Fill;
		_pointages.Preparer(true, true);
		_pointages.SelectionModifiee += (_, _) => CompterSelection();
		_pointages.Ouvrir += (_, ligne) => OuvrirPointage(ligne.IdPointage);

		fenetre.Controls.Add(_pointages);
		fenetre.Controls.Add(ConstruireBarrePointages());
		fenetre.Controls.Add(BarreEtat(_resumePointages));
		return fenetre;
	}

	/// <summary>Hauteur du bloc de sélection.</summary>
	private static int HauteurBlocSelection => Carte.Hauteur("Sélection", 50);

	/// <summary>Construit la barre des filtres et des actions de l'onglet Liste des pointages.</summary>
	private Control ConstruireBarrePointages()
	{
		// The height is the sum of the filter row (74), the selection card and the action row
		// (56), the three Top children docked inside.
		Panel barre = new Panel { Dock = DockStyle.Top, Height = 74 + HauteurBlocSelection + 56 };

		//Les filtres.
		Panel filtres = new Panel { Dock = DockStyle.Top, Height = 74 };
		_filtreMission.SetBounds(0, 0, 380, 50);
		_filtreValide.SetBounds(396, 0, 200, 50);
		_horsRecap.Location = new Point(616, 24);

		BoutonMaterial reinitialiser = new BoutonMaterial { Text = "Réinitialiser", Variante = VarianteBouton.Contour, Location = new Point(860, TailleAlerteOnglet) };
		reinitialiser.Click += (_, _) => ReinitialiserFiltresPointages();
		BoutonMaterial rafraichir = new BoutonMaterial { Text = "Rafraîchir", Variante = VarianteBouton.Contour, Location = new Point(1000, TailleAlerteOnglet) };
		rafraichir.Click += (_, _) => ChargerPointages();
		filtres.Controls.AddRange(new Control[] { _filtreMission, _filtreValide, _horsRecap, reinitialiser, rafraichir });

		//Les actions.
		FlowLayoutPanel actions = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 56 };
		BoutonMaterial nouveau = new BoutonMaterial { Text = "Nouveau", Variante = VarianteBouton.Rempli };
		BoutonMaterial modifier = new BoutonMaterial { Text = "Modifier", Variante = VarianteBouton.Teinte };
		BoutonMaterial supprimer = new BoutonMaterial { Text = "Supprimer", Variante = VarianteBouton.Contour };
		nouveau.Click += (_, _) => NouveauPointage(DateTime.Today);
		modifier.Click += (_, _) => OuvrirPointage(PointageSelectionne());
		supprimer.Click += (_, _) => SupprimerPointage(PointageSelectionne());
		foreach (BoutonMaterial bouton in new[] { nouveau, modifier, supprimer })
		{
			bouton.Margin = new Padding(0, 0, 10, 0);
		}
		actions.Controls.AddRange(new Control[] { nouveau, modifier, supprimer });

		// Added in reverse of the display order, because the last added Top control docks highest:
		// filters, then the selection, then the actions.
		barre.Controls.Add(actions);
		barre.Controls.Add(ConstruireSelection());
		barre.Controls.Add(filtres);
		return barre;
	}

	/// <summary>Construit le bloc de sélection des pointages, toujours visible au-dessus des actions.</summary>
	private Control ConstruireSelection()
	{
		_blocSelection.Dock = DockStyle.Top;
		_blocSelection.Height = HauteurBlocSelection;

		Panel ligne1 = new Panel { Dock = DockStyle.Top, Height = 50 };
		// The 16 px offset is reused as the y of every control in this row.
		int ligne = TailleAlerteOnglet;
		BoutonMaterial toutSelectionner = BoutonSelection("+", "Tout sélectionner", 0, ligne);
		toutSelectionner.Click += (_, _) => DefinirSelection(_ => true);
		BoutonMaterial inverser = BoutonSelection("+/-", "Inverser la sélection", 52, ligne);
		inverser.Click += (_, _) => DefinirSelection(ligneEnCours => !ligneEnCours.Selection);
		BoutonMaterial annuler = BoutonSelection("-", "Annuler la sélection", 104, ligne);
		annuler.Click += (_, _) => DefinirSelection(_ => false);
		BoutonMaterial selectionAuto = BoutonSelection("Auto.", "", 156, ligne);
		selectionAuto.Width = 70;
		selectionAuto.Click += (_, _) => SelectionAutomatique();
		new ToolTip().SetToolTip(selectionAuto, "Sélection automatique (pointages hors récapitulatif, validés, pour une seule mission et un seul mois)");
		BoutonMaterial rattacher = new BoutonMaterial { Text = "Ajouter à un récap.", Variante = VarianteBouton.Contour, Location = new Point(246, ligne) };
		rattacher.Click += (_, _) => RattacherAuRecap();
		new ToolTip().SetToolTip(rattacher, "Ouvrir le récapitulatif correspondant (mois, client et mission) avec les pointages sélectionnés — ils y sont ajoutés à la validation de la fiche");

		_totalSelection.SetBounds(430, ligne, 300, 34);
		_totalSelection.AutoSize = false;
		_totalSelection.TextAlign = ContentAlignment.MiddleLeft;
		_totalSelection.Font = Typographie.Libelle;
		BoutonMaterial validerSelection = new BoutonMaterial { Text = "Valider", Variante = VarianteBouton.Teinte, Location = new Point(746, ligne) };
		validerSelection.Click += (_, _) => ValiderSelection();

		ligne1.Controls.AddRange(new Control[] { toutSelectionner, inverser, annuler, selectionAuto, rattacher, _totalSelection, validerSelection });
		_blocSelection.Controls.Add(ligne1);
		return _blocSelection;
	}

	/// <summary>Bouton carré de la liste des sélections.</summary>
	private static BoutonMaterial BoutonSelection(string texte, string bulle, int x, int y)
	{
		BoutonMaterial bouton = new BoutonMaterial { Text = texte, Variante = VarianteBouton.Contour, AutoSize = false, Location = new Point(x, y) };
		bouton.MinimumSize = new Size(34, 34);
		bouton.Size = new Size(46, 34);
		if (bulle.Length > 0)
		{
			new ToolTip().SetToolTip(bouton, bulle);
		}
		return bouton;
	}

	/// <summary>Construit l'onglet Récapitulatifs mensuels.</summary>
	private Control ConstruireRecaps()
	{
		Panel fenetre = new Panel { Dock = DockStyle.Fill, Padding = new Padding(10) };
		_recaps.Dock = DockStyle.Fill;
		_recaps.Preparer(true);
		_recaps.Ouvrir += (_, ligne) => OuvrirFicheRecap(ligne.IdRecap);
		_recaps.TriModifie += (_, _) => ChargerRecaps();
		fenetre.Controls.Add(_recaps);
		fenetre.Controls.Add(ConstruireBarreRecaps());
		fenetre.Controls.Add(BarreEtat(_resumeRecaps));

		return fenetre;
	}

	/// <summary>Construit la barre des filtres et des actions de l'onglet Récapitulatifs mensuels.</summary>
	private Control ConstruireBarreRecaps()
	{
		//Les filtres et les actions.
		Panel barre = new Panel { Dock = DockStyle.Top, Height = 140 };
		Panel filtres = new Panel { Dock = DockStyle.Top, Height = 74 };
		_filtreTiers.SetBounds(0, 0, 380, 50);
		_filtreRecapValide.SetBounds(396, 0, 200, 50);
		_filtreFacture.SetBounds(612, 0, 200, 50);

		BoutonMaterial reinitialiser = new BoutonMaterial { Text = "Réinitialiser", Variante = VarianteBouton.Contour, Location = new Point(860, TailleAlerteOnglet) };
		reinitialiser.Click += (_, _) => ReinitialiserFiltresRecaps();
		BoutonMaterial rafraichirRecaps = new BoutonMaterial { Text = "Rafraîchir", Variante = VarianteBouton.Contour, Location = new Point(1000, TailleAlerteOnglet) };
		rafraichirRecaps.Click += (_, _) => ChargerRecaps();

		filtres.Controls.AddRange(new Control[] { _filtreTiers, _filtreRecapValide, _filtreFacture, reinitialiser, rafraichirRecaps });

		FlowLayoutPanel actions = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 56 };
		BoutonMaterial modifierRecap = new BoutonMaterial { Text = "Modifier", Variante = VarianteBouton.Teinte };
		BoutonMaterial supprimerRecap = new BoutonMaterial { Text = "Supprimer", Variante = VarianteBouton.Contour };
		BoutonMaterial tri = new BoutonMaterial { Text = "Tri", Variante = VarianteBouton.Contour };
		BoutonMaterial outils = new BoutonMaterial { Text = "Outils", Variante = VarianteBouton.Contour };
		modifierRecap.Click += (_, _) => _recaps.OuvrirCourante();
		supprimerRecap.Click += (_, _) => SupprimerRecap(_recaps.Courante);
		tri.Click += (_, _) => _recaps.OuvrirTri(this);
		outils.Click += (_, _) => AfficherOutilsRecap(outils);
		new ToolTip().SetToolTip(outils, "Outils liés à un récapitulatif mensuel");

		BoutonMaterial[] boutons = { modifierRecap, supprimerRecap, tri, outils };
		foreach (BoutonMaterial bouton in boutons)
		{
			bouton.Margin = new Padding(0, 0, 10, 0);
		}
		actions.Controls.AddRange(boutons);
		barre.Controls.Add(actions);
		barre.Controls.Add(filtres);
		return barre;
	}

	/// <summary>Barre d'état qui résume les filtres de l'onglet, en bas de l'onglet.</summary>
	private static Control BarreEtat(Label resume)
	{
		resume.Dock = DockStyle.Bottom;
		resume.Height = 30;
		resume.AutoSize = false;
		resume.Padding = new Padding(10, 5, 0, 0);
		return resume;
	}

	/// <summary>Charge les listes des filtres.</summary>
	private void ChargerFiltres()
	{
		// Code "0" stands for time off outside any mission. NouveauPointage then receives mission
		// 0.
		List<ElementCombo> missionsEnCours = new List<ElementCombo> { new ElementCombo("0", "<Absence hors mission>") };
		// Only started missions can be picked here. The list filter below also keeps finished
		// ones.
		missionsEnCours.AddRange(_depotMissions.Lister("S_Démarré").Select(mission => new ElementCombo(mission.IdMission.ToString(CultureInfo.InvariantCulture), Libelles.Assembler(" — ", mission.Libelle, mission.TiersLibelle))));
		_missionDemarree.Definir(missionsEnCours);

		// "-" does not parse as a number, so ChargerPointages reads mission 0 for "all missions".
		List<ElementCombo> missions = new List<ElementCombo> { new ElementCombo("-", "Toutes les missions") };
		missions.AddRange(_depotMissions.Lister().Where(mission => mission.Statut == "S_Démarré" || mission.Statut == "S_Terminé").Select(mission => new ElementCombo(mission.IdMission.ToString(CultureInfo.InvariantCulture), Libelles.Assembler(" — ", mission.Libelle, mission.TiersLibelle))));
		_filtreMission.Definir(missions);

		// These codes must match the FiltreValidation names, which the loaders parse with
		// Enum.TryParse.
		List<ElementCombo> validations = new List<ElementCombo>
		{
			new ElementCombo("Tous", "Tous"),
			new ElementCombo("Valides", "Validés"),
			new ElementCombo("NonValides", "Non validés")
		};
		_filtreValide.Definir(validations);
		// The recap filter gets an array copy of the same three choices.
		_filtreRecapValide.Definir(validations.ToArray());
		// ChargerRecaps turns "-" into null, meaning no billing filter.
		_filtreFacture.Definir(new[]
		{
			new ElementCombo("-", "Tous"),
			new ElementCombo("1", "Facturés"),
			new ElementCombo("0", "Non facturés")
		});

		List<ElementCombo> tiers = new List<ElementCombo> { new ElementCombo("-", "Tous les tiers") };
		tiers.AddRange(new TiersRepository().ListerTout().Select(t => new ElementCombo(t.IdTiers.ToString(CultureInfo.InvariantCulture), t.Libelle)));
		_filtreTiers.Definir(tiers);
	}

	/// <summary>Recharge toutes les listes.</summary>
	private void RechargerTout()
	{
		ChargerAgenda();
		ChargerPointages();
		ChargerRecaps();
	}

	/// <summary>Charge les jours travaillés du mois.</summary>
	private void ChargerAgenda()
	{
		//Marge autour de la période affichée, pour ne rien couper en bord de grille.
		DateTime debut = _calendrier.DebutPeriode.AddDays(-7);
		// Example: a grid from 3 to 30 June loads 27 May to 14 July.
		DateTime fin = _calendrier.FinPeriode.AddDays(14);
		List<ElementCalendrier> elements = new List<ElementCalendrier>();
		Dictionary<long, string> missions = LibellesMissions();
		// Refreshed here, before the forecast texts below need them.
		_typesPrevision = LibellesParam("PREV_TYPE");
		_statutsPrevision = LibellesParam("PREV_STT");
		//Rang des missions par id pour attribuer à chacune une couleur dédiée, distincte des couleurs de statut.
		_rangMissions = _depotMissions.Lister().Select((m, rang) => (m.IdMission, rang)).ToDictionary(paire => paire.IdMission, paire => paire.rang);

		if (_afficherPrevisions.Checked)
		{
			foreach (LignePrevisionGantt ligne in _depotPrevisions.ListerPourGantt())
			{
				// One element per working day of the forecast. Days outside the loaded window,
				// week-ends and holidays are skipped, but the loop still walks every day of a long
				// forecast.
				for (DateTime jour = ligne.DateDebut; jour <= ligne.DateFin; jour = jour.AddDays(1))
				{
					if (jour < debut || jour > fin || OutilsDate.EstWeekEnd(jour) || OutilsDate.EstFerie(jour))
					{
						continue;
					}
					elements.Add(new ElementCalendrier(jour,
						"Prévision — " + ligne.Mission,
						Ui.Theme.Couleurs.Secondaire,
						ligne,
						true,
						DetailPrevision(ligne, jour),
						new[] { TypePrevision(ligne), StatutPrevision(ligne) },
						0m));
				}
			}
		}

		foreach (Pointage p in _depot.Lister(idMission: 0, validation: FiltreValidation.Tous, horsRecapSeulement: false, debut: debut, fin: fin))
		{
			// A pointage without a date cannot be placed on the grid.
			if (p.Date is not DateTime jour)
			{
				continue;
			}

			string mission = missions.GetValueOrDefault(p.IdMission, "");
			CategoriePointage categorie = Categoriser(p);
			//Le texte porte les mêmes renseignements que la couleur qui le distingue : sans cela, deux missions aux couleurs proches se confondent.
			elements.Add(new ElementCalendrier(jour, Libelles.Assembler(" — ", p.Libelle, Heures(p), MentionFacturation(p)), CouleurPointage(p, categorie), p,
				avecAction: false,
				detail: Libelles.Assembler(Environment.NewLine,
					Libelles.Assembler(" — ", p.Libelle, mission, Heures(p), MentionFacturation(p)),
					LibelleCategorie(p),
					Outils.HtmlVersTexteLignes(p.Commentaire, 3)),
				marques: new[] { mission.Length > 0 ? mission : "(hors mission)", LibelleCategorie(p) },
				valeur: p.NbHeures));
		}
		// Replaces every element at once, forecasts and pointages together.
		_calendrier.DefinirElements(elements);
		AfficherCaPrevisionnel();

		//Rien de sélectionné par le calendrier : la barre garde le jour du curseur.
		AfficherSelection(_calendrier.Selection ?? DateTime.Today);
	}

	/// <summary>Catégorie d'un pointage qui détermine sa couleur de statut.</summary>
	/// <param name="pointage">Pointage.</param>
	private CategoriePointage Categoriser(Pointage pointage)
	{
		// With status colours off, every pointage lands here, and CouleurPointage then uses the
		// mission's colour instead.
		if (!_couleursStatut.Checked || pointage.IdMission <= 0)
		{
			return CategoriePointage.HorsMission;
		}
		// Four categories: on a recap or not, each split by validated or not.
		bool surRecap = pointage.IdRecapMois > 0;
		bool valide = pointage.Valide;
		if (surRecap && valide)
		{
			return CategoriePointage.SurRecapValide;
		}
		if (surRecap)
		{
			return CategoriePointage.SurRecapNonValide;
		}
		return valide ? CategoriePointage.HorsRecapValide : CategoriePointage.HorsRecapNonValide;
	}

	/// <summary>Libellé en clair de la catégorie d'un pointage.</summary>
	/// <param name="pointage">Pointage.</param>
	private static string LibelleCategorie(Pointage pointage)
	{
		// Unlike Categoriser, this text ignores the colour option, so the status stays readable
		// when the colours follow missions.
		if (pointage.IdMission <= 0)
		{
			return "Hors mission";
		}
		return (pointage.IdRecapMois > 0 ? "Sur récap." : "Hors récap.") + (pointage.Valide ? " / Validé" : " / Non validé");
	}

	/// <summary>Mention affichée dans le calendrier et le détail pour un pointage non facturé.</summary>
	/// <param name="pointage">Pointage.</param>
	private static string MentionFacturation(Pointage pointage) => pointage.NonFacture ? "Non facturé" : "";

	/// <summary>Couleur affichée pour un pointage : propre à la saisie, sinon par catégorie, sinon par mission.</summary>
	/// <param name="pointage">Pointage.</param>
	/// <param name="categorie">Catégorie calculée.</param>
	private Color CouleurPointage(Pointage pointage, CategoriePointage categorie)
	{
		//La couleur de la saisie outrepasse les filtres d'affichage : le choix du rédacteur s'impose.
		if (CouleursAgenda.DuPointage(pointage) is { } propre)
		{
			return propre;
		}
		if (!_couleursStatut.Checked)
		{
			//Sans couleurs par statut, les pointages prennent la couleur de leur mission.
			return CouleurMission(pointage.IdMission);
		}
		return CouleursAgenda.De(categorie);
	}

	/// <summary>Couleur dédiée d'une mission, distincte des couleurs de statut.</summary>
	/// <param name="idMission">Mission, 0 pour hors mission.</param>
	private Color CouleurMission(long idMission)
	{
		// Pointages outside any mission, and missions missing from the rank map, get the neutral
		// surface colour.
		return idMission <= 0 || !_rangMissions.TryGetValue(idMission, out int rang) ? Ui.Theme.Couleurs.SurfaceTresHaute : CouleursSeries.Couleur(rang);
	}

	/// <summary>Heures d'un pointage en clair : vide quand il n'en a pas, on ne marque rien plutôt qu'un zéro.</summary>
	private static string Heures(Pointage pointage) => pointage.NbMinutes > 0 ? Libelles.Heures(pointage.NbHeures) : "";

	/// <summary>Affiche la période sur son libellé, taille rétrécie si elle déborde la zone du libellé.</summary>
	/// <param name="texte">Libellé de période.</param>
	private void AfficherPeriode(string texte)
	{
		_mois.Text = texte;
		// Fonts are tried from the largest to the smallest. If even the smallest overflows, it
		// stays set.
		foreach (Font police in new[] { Typographie.TitreGrand, Typographie.Titre, Typographie.TitrePetit })
		{
			_mois.Font = police;
			if (TextRenderer.MeasureText(texte, police).Width <= _mois.Width)
			{
				break;
			}
		}
	}

	/// <summary>Met à jour la période (mois ou semaine) affichée dans la barre de navigation.</summary>
	private void MettreAJourPeriode()
	{
		AfficherPeriode(_calendrier.LibellePeriode);
		if (_calendrier.Mode == ModeCalendrier.Mois)
		{
			// In month view, the week is that of the cursor day, or of MoisAffiche when no day is
			// chosen.
			DateTime semaine = _calendrier.Selection ?? _calendrier.MoisAffiche;
			_semaine.Text = $"Semaine {ISOWeek.GetWeekOfYear(semaine)}";
		}
		//La grille peut couvrir plusieurs semaines : le libellé indique alors la première et la dernière.
		else
		{
			// ISO numbering restarts in January, so a grid across the new year can read "Semaines
			// 52 à 1".
			int premiere = ISOWeek.GetWeekOfYear(_calendrier.DebutPeriode);
			int derniere = ISOWeek.GetWeekOfYear(_calendrier.FinPeriode);
			_semaine.Text = premiere == derniere ? $"Semaine {premiere}" : $"Semaines {premiere} à {derniere}";
		}
		_semaine.ForeColor = Ui.Theme.Couleurs.SurSurfaceAttenue;
	}

	/// <summary>Affiche le détail de l'élément cliqué dans la colonne Sélection.</summary>
	/// <param name="element">Élément cliqué, null pour montrer le jour retenu.</param>
	private void AfficherSelection(ElementCalendrier? element)
	{
		// With no element, the overload for the retained day takes over.
		if (element == null)
		{
			AfficherSelection(_calendrier.Selection ?? DateTime.Today);
			return;
		}

		MettreAJourPeriode();
		// A forecast shows its detail for the clicked day, since each day has its own element.
		_selection.Texte = element.Reference switch
		{
			Pointage p => DetailPointage(p),
			LignePrevisionGantt r => DetailPrevision(r, element.Date),
			_ => element.Libelle
		};
		MettreAJourSuppression();
	}

	private void MettreAJourSuppression()
	{
		// Only a pointage can be deleted from the agenda. Forecasts and plain days disable the
		// button.
		_supprimerSelection.Enabled = _calendrier.ElementSelectionne?.Reference is Pointage;
	}

	/// <summary>Détail d'un pointage sur plusieurs lignes, pour la colonne Sélection.</summary>
	/// <param name="pointage">Pointage.</param>
	private string DetailPointage(Pointage pointage)
	{
		// A pointage without a date falls back to the cursor day, then to today.
		DateTime jour = pointage.Date ?? _calendrier.Selection ?? DateTime.Today;
		return Libelles.Assembler(Environment.NewLine,
			Libelles.Assembler(" — ", OutilsDate.VersChaine(jour, "d"), pointage.Libelle, Heures(pointage), MentionFacturation(pointage)),
			LibellesMissions().GetValueOrDefault(pointage.IdMission, "(hors mission)"),
			LibelleCategorie(pointage),
			Outils.HtmlVersTexteLignes(pointage.Commentaire, 3));
	}

	/// <summary>Détail d'une prévision sur plusieurs lignes, pour la colonne Sélection.</summary>
	/// <param name="prevision">Ligne de prévision.</param>
	/// <param name="jour">Jour affiché.</param>
	private string DetailPrevision(LignePrevisionGantt prevision, DateTime jour)
	{
		return Libelles.Assembler(Environment.NewLine,
			"Prévision — " + OutilsDate.VersChaine(jour, "d"),
			prevision.Mission,
			TypePrevision(prevision),
			StatutPrevision(prevision),
			$"Du {OutilsDate.VersChaine(prevision.DateDebut, "d")} au {OutilsDate.VersChaine(prevision.DateFin, "d")}");
	}

	/// <summary>Libellé du type d'une prévision, pour le détail et la bulle.</summary>
	/// <param name="prevision">Ligne de prévision.</param>
	private string TypePrevision(LignePrevisionGantt prevision)
	{
		// A code with no label is shown as it is.
		return "Type : " + (prevision.Type.Length == 0 ? "<aucun>" : _typesPrevision.GetValueOrDefault(prevision.Type, prevision.Type));
	}

	/// <summary>Libellé du statut d'une prévision, pour le détail et la bulle.</summary>
	/// <param name="prevision">Ligne de prévision.</param>
	private string StatutPrevision(LignePrevisionGantt prevision)
	{
		return "Statut : " + (prevision.Statut.Length == 0 ? "<aucun>" : _statutsPrevision.GetValueOrDefault(prevision.Statut, prevision.Statut));
	}

	/// <summary>Affiche dans la colonne Sélection les pointages du jour choisi.</summary>
	/// <param name="date">Date sélectionnée.</param>
	private void AfficherSelection(DateTime date)
	{
		MettreAJourPeriode();
		Dictionary<long, string> missions = LibellesMissions();
		List<string> lignes = new List<string>();
		// A holiday takes precedence over a week-end.
		if (OutilsDate.EstFerie(date))
		{
			lignes.Add("[Férié]");
		}
		else if (OutilsDate.EstWeekEnd(date))
		{
			lignes.Add("[Week-end]");
		}
		// The day is read straight from the database, not from the elements on the grid.
		foreach (Pointage p in _depot.Lister(idMission: 0, validation: FiltreValidation.Tous, horsRecapSeulement: false, debut: date, fin: date))
		{
			lignes.Add(Libelles.Assembler(" — ", p.Libelle, missions.GetValueOrDefault(p.IdMission, "(hors mission)"), Heures(p), p.Valide ? "Validé" : "Non validé", MentionFacturation(p)));
		}
		if (lignes.Count == 0)
		{
			lignes.Add("Aucun pointage.");
		}
		_selection.Texte = string.Join(Environment.NewLine, lignes);
		MettreAJourSuppression();
	}

	/// <summary>Mois en clair.</summary>
	/// <param name="mois">Mois.</param>
	private static string MoisEnClair(DateTime mois) => mois.ToString("MMM yyyy", CultureInfo.CurrentCulture);

	/// <summary>Affiche le panneau latéral du chiffre d'affaires mensuel.</summary>
	private void AfficherCaPrevisionnel()
	{
		(decimal acquis, decimal prevu) = new TableauBordRepository().CaPrevisionnelMois(_calendrier.MoisAffiche);
		// The simulated revenue comes from the forecast amount only.
		decimal revenu = ReglesMetier.RevenuSimule(prevu);
		//Le titre suit le mois affiché : ce montant est celui du mois, pas du jour du curseur.
		_blocCaMensuel.Titre = "CA mensuel — " + MoisEnClair(_calendrier.MoisAffiche);
		_caAcquis.Text = Configuration.FormateMontant(acquis);
		_caPrevisionnel.Text = Configuration.FormateMontant(prevu);
		_revenuPrevisionnel.Text = Configuration.FormateMontant(revenu);
		// All colours are reset on every call, then the revenue alone gets the accent colour.
		foreach (Label label in new Label[] { _caAcquis, _caPrevisionnel, _revenuPrevisionnel })
		{
			label.ForeColor = Ui.Theme.Couleurs.SurSurface;
		}
		_revenuPrevisionnel.ForeColor = Ui.Theme.Couleurs.Principale;
	}

	/// <summary>Charge les pointages selon les filtres.</summary>
	/// <param name="idASelectionner">Pointage à retrouver après coup, 0 pour garder la ligne du curseur.</param>
	private void ChargerPointages(long idASelectionner = 0)
	{
		// Results are discarded: an unparsable code leaves the enum's default value, and mission
		// 0.
		_ = Enum.TryParse(_filtreValide.Code, out FiltreValidation filtre);
		_ = long.TryParse(_filtreMission.Code, out long idMission);
		//La liste se renouvelle toute entière : le curseur de l'ancienne visite n'a plus de raison d'être.
		_pointages.Charger(idMission, filtre, _horsRecap.Checked, idASelectionner);
		_resumePointages.ForeColor = Ui.Theme.Couleurs.SurSurfaceAttenue;
		_resumePointages.Text = _pointages.Resume;

		// The tab's alert is recomputed on every load of this list.
		SignalerOngletPointages();
		CompterSelection();
	}

	/// <summary>Lignes actuellement chargées dans l'onglet Liste des pointages.</summary>
	private List<LignePointage> LignesPointages() => _pointages.Lignes;

	/// <summary>Applique le choix à chaque pointage et rafraîchit l'affichage d'un coup.</summary>
	/// <param name="choix">Renvoie true pour sélectionner la ligne, false pour la désélectionner.</param>
	private void DefinirSelection(Func<LignePointage, bool> choix)
	{
		_pointages.DefinirSelection(choix);
	}

	/// <summary>Sélection automatique : pointages hors récapitulatif, validés, pour une seule mission et un seul mois.</summary>
	private void SelectionAutomatique()
	{
		List<LignePointage> lignes = LignesPointages();
		if (lignes.Count == 0)
		{
			MessageBox.Show("La liste des pointages doit contenir au minimum une ligne.", this.Text, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
			return;
		}

		// The earliest validated pointage that has a mission and is not yet on a recap sets the
		// mission and the month.
		LignePointage? premier = lignes.Where(ligne => !ligne.SurRecap && ligne.IdMission > 0 && ligne.Valide).OrderBy(ligne => ligne.DateValeur).FirstOrDefault();
		if (premier == null)
		{
			MessageBox.Show("Aucun pointage valide !", this.Text, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
			return;
		}

		DateTime mois = premier.DateValeur;
		// Replaces the whole selection, unticking lines that do not match. If the earliest is
		// mission 7 in March, only mission 7's validated, unattached March lines stay ticked.
		DefinirSelection(ligne => !ligne.SurRecap && ligne.IdMission == premier.IdMission && ligne.Valide && ligne.DateValeur.Year == mois.Year && ligne.DateValeur.Month == mois.Month);
	}

	/// <summary>Sélection retenue : pointages cochés ou, le cas échéant, le pointage sélectionné dans la liste.</summary>
	private List<LignePointage> SelectionEffective()
	{
		// Ticked lines win. The cursor line counts only when nothing is ticked.
		List<LignePointage> cochees = LignesPointages().Where(ligne => ligne.Selection).ToList();
		if (cochees.Count > 0)
		{
			return cochees;
		}
		LignePointage? selectionne = PointageSelectionne();
		return selectionne == null ? new List<LignePointage>() : new List<LignePointage> { selectionne };
	}

	/// <summary>Calcule les sommes et le titre du bloc Sélection selon les lignes retenues.</summary>
	private void CompterSelection()
	{
		List<LignePointage> lignes = LignesPointages();
		// Unlike SelectionEffective, the totals count ticked lines only, never the cursor line.
		List<LignePointage> retenues = lignes.Where(ligne => ligne.Selection).ToList();

		decimal nbJours = retenues.Sum(ligne => ligne.JoursValeur);
		_blocSelection.Titre = $"Sélection ({retenues.Count} / {lignes.Count}) : {Libelles.Jours(nbJours)}";

		_totalSelection.ForeColor = Ui.Theme.Couleurs.SurSurface;
		_totalSelection.Text = "CA total HT : " + Configuration.FormateMontant(retenues.Sum(ligne => ligne.CaValeur));
	}

	/// <summary>Valide les pointages retenus (cochés, ou à défaut, la ligne sélectionnée).</summary>
	private void ValiderSelection()
	{
		List<LignePointage> retenues = SelectionEffective();
		if (retenues.Count == 0)
		{
			MessageBox.Show("Aucune sélection.", this.Text, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
			return;
		}
		string question = retenues.Count > 1
		? $"Confirmez-vous l'activation de l'option « Validé » sur les { retenues.Count} éléments sélectionnés ?"
		: $"Confirmez-vous l'activation de l'option « Validé » sur l'élément sélectionné ?";
		if (!DialogueConfirmationForm.Demander(this, CodeDialogueValidation, "Validation d'une sélection de pointages", this.Text, question))
		{
			return;
		}
		// Applied to the whole batch in one call, then every tab reloads.
		_depot.DefinirValidation(retenues.Select(ligne => ligne.IdPointage), true);
		RechargerTout();
	}

	/// <summary>Pointage sélectionné dans la liste.</summary>
	private LignePointage? PointageSelectionne() => _pointages.Courante;

	/// <summary>Charge les récapitulatifs selon les filtres.</summary>
	/// <param name="idASelectionner">Récapitulatif à retrouver après coup, 0 pour garder la ligne du curseur.</param>
	private void ChargerRecaps(long idASelectionner = 0)
	{
		_ = Enum.TryParse(_filtreRecapValide.Code, out FiltreValidation filtre);
		bool? facture = _filtreFacture.Code switch { "1" => true, "0" => false, _ => null };
		_ = long.TryParse(_filtreTiers.Code, out long idTiers);
		//La liste se renouvelle toute entière : le curseur de l'ancienne visite n'a plus de raison d'être.
		_recaps.Charger(idTiers, 0, filtre, facture, idASelectionner);
		_resumeRecaps.ForeColor = Ui.Theme.Couleurs.SurSurfaceAttenue;
		_resumeRecaps.Text = _recaps.Resume;
	}

	/// <summary>Libellés des missions, par identifiant.</summary>
	private Dictionary<long, string> LibellesMissions() =>
		_depotMissions.Lister().ToDictionary(mission => mission.IdMission, mission => Libelles.Assembler(" — ", mission.Libelle, mission.TiersLibelle));

	/// <summary>TJM retenu de chaque mission, par identifiant.</summary>
	private Dictionary<long, int> TjmParMission() =>
		_depotMissions.Lister().ToDictionary(mission => mission.IdMission, mission => mission.TjmRetenu > 0 ? mission.TjmRetenu : Configuration.TjmParDefaut);

	/// <summary>Libellés d'un type de paramètres, par code.</summary>
	/// <param name="type">Type de paramètres.</param>
	private Dictionary<string, string> LibellesParam(string type) =>
		_parametres.Lister(type).GroupBy(parametre => parametre.Code).ToDictionary(groupe => groupe.Key, groupe => groupe.First().Valeur);

	/// <summary>Crée un pointage pour une mission.</summary>
	/// <param name="date">Date du pointage.</param>
	/// <param name="idMissionImposee">Mission imposée à la fenêtre, 0 pour celle de la mission démarrée.</param>
	/// <param name="libellePrevision">Libellé proposé pour le pointage.</param>
	private void NouveauPointage(DateTime date, long idMissionImposee = 0, string? libellePrevision = null)
	{
		long idMission;
		// The imposed mission comes first, then the started mission picked in the bar, else 0 for
		// time off outside any mission.
		idMission = idMissionImposee > 0 ? idMissionImposee : long.TryParse(_missionDemarree.Code, out long mission) ? mission : 0;
		using PointageDetailForm fenetre = new PointageDetailForm(0, date, idMission, libellePrevision);
		if (fenetre.ShowDialog(this) != DialogResult.OK)
		{
			return;
		}
		RechargerTout();
		// After the reload, the grid moves to the new pointage's date.
		_calendrier.Afficher(date);
	}

	/// <summary>Ouvre le pointage de l'élément, ou en crée un depuis la prévision choisie.</summary>
	/// <param name="element">Élément du calendrier.</param>
	private void OuvrirElement(ElementCalendrier element)
	{
		(long idPointage, long idMissionPrevue) = CibleElement(element);
		if (idPointage > 0)
		{
			OuvrirPointage(idPointage);
			return;
		}
		string? libelle;
		// null for a pointage, "" for a forecast without a type.
		libelle = element.Reference is LignePrevisionGantt prevision ? LibelleDuType(prevision) : null;
		NouveauPointage(element.Date, idMissionPrevue, libelle);
	}

	/// <summary>Libellé d'un type de prévision, vide pour une prévision sans type.</summary>
	/// <param name="prevision">Prévision.</param>
	private string? LibelleDuType(LignePrevisionGantt prevision)
	{
		// "-" is treated like an empty type and proposes no label.
		return prevision.Type.Length == 0 || prevision.Type == "-"
			? ""
			: _typesPrevision.GetValueOrDefault(prevision.Type, prevision.Type);
	}

	/// <summary>Cible d'un élément du calendrier : pointage existant, ou mission d'une prévision.</summary>
	/// <param name="element">Élément du calendrier.</param>
	private static (long IdPointage, long IdMissionPrevue) CibleElement(ElementCalendrier element)
	{
		switch (element.Reference)
		{
			case Pointage p:
				return (p.IdPointage, 0);

			case LignePrevisionGantt r:
				return (0, r.IdMission);

			default:
				return (0, 0);
		}
	}

	/// <summary>Ouvre le pointage d'une ligne.</summary>
	/// <param name="ligne">Ligne du pointage.</param>
	private void OuvrirPointage(LignePointage? ligne)
	{
		if (ligne == null)
		{
			return;
		}
		OuvrirPointage(ligne.IdPointage);
	}

	/// <summary>Ouvre un pointage par sa clé, pour pouvoir le retrouver à la fermeture.</summary>
	/// <param name="idPointage">Clé du pointage.</param>
	private void OuvrirPointage(long idPointage)
	{
		if (idPointage <= 0)
		{
			return;
		}
		using PointageDetailForm fenetre = new PointageDetailForm(idPointage);
		if (fenetre.ShowDialog(this) != DialogResult.OK)
		{
			return;
		}
		RafraichirPointage(idPointage);
	}

	/// <summary>Menu contextuel d'un élément du calendrier, à la position du clic droit.</summary>
	/// <param name="demande">Demande de menu du calendrier.</param>
	private void OuvrirMenuCalendrier(MesMissions.Ui.Controls.MenuCalendrier demande)
	{
		switch (demande.Element?.Reference)
		{
			case Pointage:
				OuvrirMenuPointage(demande);
				break;

			case LignePrevisionGantt prevision:
				OuvrirMenuPrevision(prevision, demande.Position);
				break;
		}
	}

	/// <summary>Menu contextuel d'une prévision du calendrier.</summary>
	/// <param name="prevision">Prévision visée.</param>
	/// <param name="position">Position du clic dans le calendrier.</param>
	private void OuvrirMenuPrevision(LignePrevisionGantt prevision, Point position)
	{
		// The previous menu is disposed before a new one is built, so at most one is held in the
		// field.
		_menuPointage?.Dispose();
		_menuPointage = Ui.Menus.Contextuel();
		//L'en-tête précise de quelle mission est cette prévision : les prévisions se chevauchent souvent.
		_menuPointage.Items.Add(TitreMenuPrevision(prevision)).Enabled = false;
		_menuPointage.Items.Add(new ToolStripSeparator());
		// Greyed out when the forecast has no mission.
		_menuPointage.Items.Add("Afficher la mission", null, (_, _) => OuvrirMission(prevision.IdMission)).Enabled = prevision.IdMission > 0;
		_menuPointage.Show(_calendrier, position);
	}

	/// <summary>Libellé du menu contextuel d'une prévision : mission et période de la ligne visée.</summary>
	/// <param name="prevision">Prévision visée.</param>
	private static string TitreMenuPrevision(LignePrevisionGantt prevision)
	{
		return Libelles.Assembler(" - ",
			prevision.Mission,
			$"Prévision du {OutilsDate.VersChaine(prevision.DateDebut, "d")} au {OutilsDate.VersChaine(prevision.DateFin, "d")}");
	}

	/// <summary>Menu contextuel d'un pointage du calendrier, à la position du clic droit.</summary>
	/// <param name="demande">Demande de menu du calendrier.</param>
	private void OuvrirMenuPointage(MesMissions.Ui.Controls.MenuCalendrier demande)
	{
		if (demande.Element?.Reference is not Pointage pointage)
		{
			return;
		}

		_menuPointage?.Dispose();
		_menuPointage = Ui.Menus.Contextuel();
		//Un simple repère, pour ne pas se tromper de pointage.
		_menuPointage.Items.Add(Libelles.Assembler(" — ", LibellesMissions().GetValueOrDefault(pointage.IdMission, ""), pointage.Libelle.Length > 0 ? pointage.Libelle : "(sans libellé)", OutilsDate.VersChaine(pointage.Date, "d"))).Enabled = false;
		_menuPointage.Items.Add(new ToolStripSeparator());

		// A pointage already on a recap offers to open that recap rather than attach it.
		if (pointage.IdRecapMois > 0)
		{
			_menuPointage.Items.Add("Ouvrir le récap. mensuel", null, (_, _) => OuvrirFicheRecap(pointage.IdRecapMois));
		}
		else
		{
			// A pointage without a date uses today for the month check in RattacherAuRecap.
			_menuPointage.Items.Add("Ajouter au récap. mensuel", null, (_, _) => RattacherAuRecap(new[] { new PointageARattacher(pointage.IdPointage, pointage.IdMission, pointage.Date ?? DateTime.Today) }));
		}
		_menuPointage.Items.Add("Dupliquer au…", null, (_, _) => DupliquerPointage(pointage));
		_menuPointage.Items.Add("Supprimer", null, (_, _) => SupprimerPointage(pointage.IdPointage, pointage.IdRecapMois > 0, pointage.Libelle, OutilsDate.VersChaine(pointage.Date, "d")));
		_menuPointage.Show(_calendrier, demande.Position);
	}

	/// <summary>Affiche le mois du pointage et le sélectionne dans la grille.</summary>
	/// <param name="idPointage">Pointage à retrouver, 0 pour ne rien retrouver.</param>
	private void RetrouverPointage(long idPointage)
	{
		// Moves the grid to the pointage's period first, so its element exists to be selected. An
		// id of 0 or an unknown id matches nothing, and the day is shown instead.
		if (_depot.TrouveParId(idPointage)?.Date is DateTime date)
		{
			_calendrier.Afficher(date);
		}
		ElementCalendrier? element = _calendrier.SelectionnerElement(candidat => candidat.Reference is Pointage p && p.IdPointage == idPointage);
		AfficherSelection(element);
	}

	/// <summary>Supprime un pointage choisi dans la liste.</summary>
	/// <param name="ligne">Ligne du pointage.</param>
	private void SupprimerPointage(LignePointage? ligne)
	{
		if (ligne != null)
		{
			SupprimerPointage(ligne.IdPointage, ligne.SurRecap, ligne.Libelle, ligne.DateLibelle);
		}
	}

	/// <summary>Supprime le pointage retenu dans la grille, par le bouton Supprimer.</summary>
	private void SupprimerElementRetenu()
	{
		if (_calendrier.ElementSelectionne?.Reference is not Pointage pointage)
		{
			return;
		}
		SupprimerPointage(pointage.IdPointage, pointage.IdRecapMois > 0, pointage.Libelle, OutilsDate.VersChaine(pointage.Date ?? DateTime.Today, "d"));
	}

	/// <summary>Duplique un pointage à la date demandée, et le montre dans la grille.</summary>
	/// <param name="pointage">Pointage à dupliquer.</param>
	private void DupliquerPointage(Pointage pointage)
	{
		if (pointage.IdPointage <= 0)
		{
			return;
		}
		// The proposed target is the day after the source.
		DateTime dateSource = pointage.Date ?? DateTime.Today;
		using SelectionDateForm saisie = new SelectionDateForm(
			"Dupliquer le pointage",
			"Nouvelle date",
			dateSource.AddDays(1),
			$"{(pointage.Libelle.Length > 0 ? pointage.Libelle : "(sans libellé)")} — du {OutilsDate.VersChaine(dateSource, "d")}");
		if (saisie.ShowDialog(this) != DialogResult.OK || saisie.DateRetenue is not DateTime dateCible)
		{
			return;
		}
		//Si la mission n'a aucun pointage ce jour-là, la duplication ne demande pas confirmation.
		if (_depot.TrouveParMissionEtDate(pointage.IdMission, dateCible) != null && !DialogueConfirmationForm.Demander(this, CodeDialogueDoublon,
			"Duplication d'un pointage sur un jour déjà pointé", this.Text,
			"Cette mission a déjà un pointage le " + OutilsDate.VersChaine(dateCible, "d") + "." + Environment.NewLine + Environment.NewLine
			+ "Dupliquer quand même ?"))
		{
			return;
		}
		long idDouble = _depot.Dupliquer(pointage.IdPointage, dateCible);
		// A result of 0 or less means no copy was made, and the grid stays as it is.
		if (idDouble <= 0)
		{
			return;
		}

		//Le double est visible tout de suite, à sa date, et sélectionné dans la grille.
		_calendrier.Afficher(dateCible);
		RechargerTout();
		RetrouverPointage(idDouble);
		Toast.Afficher(this, "Pointage dupliqué au " + OutilsDate.VersChaine(dateCible, "d"));
	}

	/// <summary>Supprime un pointage non rattaché à un récapitulatif.</summary>
	/// <param name="idPointage">Pointage.</param>
	/// <param name="surRecap">Vrai si le pointage est rattaché à un récapitulatif.</param>
	/// <param name="libelle">Libellé du pointage.</param>
	/// <param name="date">Date en clair du pointage.</param>
	private void SupprimerPointage(long idPointage, bool surRecap, string libelle, string date)
	{
		if (idPointage <= 0)
		{
			return;
		}
		// A pointage on a recap is refused before any confirmation is asked.
		if (surRecap)
		{
			MessageBox.Show("Ce pointage est rattaché à un récapitulatif : détachez-le d'abord.", this.Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
			return;
		}
		if (MessageBox.Show($"Supprimer le pointage « {libelle} » du {date} ?", this.Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
		{
			return;
		}
		_depot.Supprimer(idPointage);
		RechargerTout();
	}

	/// <summary>Rattache au récapitulatif mensuel les pointages cochés, ou à défaut celui de la ligne sélectionnée.</summary>
	private void RattacherAuRecap() => RattacherAuRecap(SelectionEffective().Select(ligne => new PointageARattacher(ligne.IdPointage, ligne.IdMission, ligne.DateValeur)).ToList());

	/// <summary>Ouvre le récapitulatif du mois, du client et de la mission de ces pointages, avec ces pointages à rattacher.</summary>
	/// <param name="pointages">Pointages à rattacher.</param>
	private void RattacherAuRecap(IReadOnlyList<PointageARattacher> pointages)
	{
		if (pointages.Count == 0)
		{
			MessageBox.Show("Aucune sélection.", this.Text, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
			return;
		}

		//La fiche du récapitulatif porte un seul client et une seule mission : la sélection doit couvrir un seul mois, un seul client, une seule mission.
		PointageARattacher premier = pointages[0];
		// The month is taken from the first pointage and normalised to day 1.
		DateTime mois = new DateTime(premier.Date.Year, premier.Date.Month, 1);
		// A single mismatch in mission, year or month refuses the whole batch.
		if (pointages.Any(pointage => pointage.IdMission != premier.IdMission || pointage.Date.Year != mois.Year || pointage.Date.Month != mois.Month))
		{
			MessageBox.Show("La sélection porte sur plusieurs missions ou plusieurs mois." + Environment.NewLine
				+ "Un récapitulatif ne couvre qu'une mission sur un mois : utilisez « Auto. » pour ne retenir qu'un lot cohérent.", this.Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
			return;
		}

		//Le client vient de la mission, comme pour le contrôle de réconciliation du mois.
		Mission? mission = _depotMissions.TrouveParId(premier.IdMission);
		if (mission == null)
		{
			MessageBox.Show("Ce pointage n'est rattaché à aucune mission connue." + Environment.NewLine
				+ "Un récapitulatif porte sur une mission : il ne peut pas l'accueillir.", this.Text, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
			return;
		}

		//Le récapitulatif du mois, du client et de la mission s'il existe, sinon un récapitulatif neutre à créer dans la fiche.
		RecapMois? recap = _depotRecaps.TrouveParPeriode(mois, mission.IdTiers, mission.IdMission);
		// An id of 0 makes RecapDetailForm start a new recap.
		long idRecap = recap?.IdRecapMois ?? 0;

		OuvrirFicheRecap(idRecap, pointages.Select(pointage => pointage.IdPointage).ToList());
	}

	/// <summary>Ouvre la fiche d'un récapitulatif mensuel.</summary>
	/// <param name="idRecap">Récapitulatif, 0 pour en créer un neutre.</param>
	/// <param name="pointagesAAjouter">Pointages à rattacher dès l'ouverture de la fiche.</param>
	private void OuvrirFicheRecap(long idRecap, IReadOnlyList<long>? pointagesAAjouter = null)
	{
		using RecapDetailForm fenetre = new RecapDetailForm(idRecap, pointagesAAjouter);
		if (fenetre.ShowDialog(this) == DialogResult.OK)
		{
			// The lists reload only when the fiche was confirmed.
			RechargerTout();
		}
	}

	/// <summary>Ouvre un récapitulatif par sa ligne.</summary>
	/// <param name="ligne">Ligne du récapitulatif.</param>
	private void OuvrirRecap(LigneRecap? ligne)
	{
		if (ligne == null)
		{
			return;
		}
		OuvrirFicheRecap(ligne.IdRecap);
	}

	/// <summary>Supprime un récapitulatif.</summary>
	/// <param name="ligne">Ligne du récapitulatif.</param>
	private void SupprimerRecap(LigneRecap? ligne)
	{
		if (ligne == null)
		{
			return;
		}
		if (MessageBox.Show("Supprimer le récapitulatif de " + ligne.MoisLibelle + " ?" + Environment.NewLine
			+ "Les pointages rattachés redeviendront libres.", this.Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
		{
			return;
		}
		_depotRecaps.Supprimer(ligne.IdRecap);
		RechargerTout();
	}

	/// <summary>Affiche les outils liés au récapitulatif sélectionné.</summary>
	/// <param name="origine">Contrôle d'où part l'affichage.</param>
	private void AfficherOutilsRecap(Control origine)
	{
		LigneRecap? ligne = _recaps.Courante;
		if (ligne == null)
		{
			MessageBox.Show("Aucun récapitulatif sélectionné.", this.Text, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
			return;
		}

		ContextMenuStrip menu = Ui.Menus.Contextuel();
		menu.Items.Add(new ToolStripMenuItem(Libelles.RecapMois(ligne.IdRecap, Libelles.FormatRecap.MoisMission)) { Enabled = false });
		menu.Items.Add(new ToolStripSeparator());
		menu.Items.Add("Exporter le récapitulatif…", null, (_, _) => ExporterRecap(ligne.IdRecap));
		menu.Items.Add("Recalculer les totaux", null, (_, _) => RecalculerRecap());
		menu.Show(origine, new Point(0, origine.Height));
	}

	/// <summary>Récapitulatif mensuel mis en forme pour le copier-coller, affiché dans un encart.</summary>
	/// <param name="idRecap">Récapitulatif.</param>
	private void ExporterRecap(long idRecap)
	{
		RapportRecap rapport;
		string titre;
		using (RecapExportForm choix = new RecapExportForm(idRecap))
		{
			if (choix.ShowDialog(this) != DialogResult.OK)
			{
				return;
			}
			rapport = choix.Rapport();
			titre = choix.TitreExport;
		}
		// An empty report opens no window.
		if (rapport.EstVide)
		{
			return;
		}
		using TexteAfficheForm affichage = new TexteAfficheForm(titre, rapport.EnHtml(), rapport.EnTexte());
		affichage.ShowDialog(this);
	}

	/// <summary>Recalcule les totaux d'un récapitulatif.</summary>
	private void RecalculerRecap()
	{
		LigneRecap? ligne = _recaps.Courante;
		if (ligne == null)
		{
			return;
		}
		_depotRecaps.MajTotaux(ligne.IdRecap);
		RechargerTout();
	}

	/// <summary>Remet les filtres de l'onglet Liste des pointages à leur état par défaut.</summary>
	private void ReinitialiserFiltresPointages()
	{
		// Index 0 is "Toutes les missions" or "Tous" in each combo.
		_filtreMission.Index = 0;
		_filtreValide.Index = 0;
		_horsRecap.Checked = true;
		ChargerPointages();
	}

	/// <summary>Remet les filtres de l'onglet Récapitulatifs mensuels à leur état par défaut.</summary>
	private void ReinitialiserFiltresRecaps()
	{
		_filtreTiers.Index = 0;
		_filtreRecapValide.Index = 0;
		_filtreFacture.Index = 0;
		ChargerRecaps();
	}

	/// <summary>Pointage à rattacher à un récapitulatif mensuel.</summary>
	/// <param name="IdPointage">Pointage.</param>
	/// <param name="IdMission">Mission du pointage.</param>
	/// <param name="Date">Date du jour pointé.</param>
	private sealed record PointageARattacher(long IdPointage, long IdMission, DateTime Date);

}

using MesMissions.Controls;
using MesMissions.Core;
using MesMissions.Ui;
using MesMissions.Ui.Controls;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace MesMissions.Forms;

/// <summary>Visualiser et envoyer un mail : destinataires, sujet et corps éditable.</summary>
public class MailDetailForm : Form
{
	/// <summary>
	/// Message passed in, completed and signed by the constructor; Charger copies its fields into
	/// the controls, and sending builds a new message rather than editing this one.
	/// </summary>
	private readonly MessageMail _message;

	/// <summary>Alias du dossier.</summary>
	public string Alias { get; }

	/// <summary>Vrai dès qu'un envoi a eu lieu : via SMTP, ou en passant par le logiciel de messagerie.</summary>
	public bool Envoye { get; private set; }

	/// <summary>Courriel effectivement envoyé, tel qu'il a quitté la fenêtre.</summary>
	public string HtmlEnvoye { get; private set; } = "";

	/// <summary>Largeur de la bascule Cc/Cci, qui occupe la place de l'icône de l'annuaire.</summary>
	private const int LargeurBascule = 40;

	/// <summary>Chemins réels des pièces jointes, un nom affiché pouvant désigner plusieurs fichiers.</summary>
	private readonly Dictionary<string, string> _cheminsJoints = new();

	/// <summary>Chemins des pièces jointes à transmettre au serveur d'envoi, dans l'ordre de leur liste.</summary>
	private IEnumerable<string> CheminsJoints => _piecesJointes.Jetons.Select(nom => _cheminsJoints[nom]);

	/// <summary>Zones de saisie des adresses.</summary>
	private readonly ChampJetons _destinataires = new() { Libelle = "Destinataires" };

	private readonly ChampJetons _copie = new() { Libelle = "Copie conforme" };
	private readonly ChampJetons _copieInvisible = new() { Libelle = "Copie invisible" };
	private readonly ChampTexte _sujet = new() { Libelle = "Sujet" };
	private readonly ChampJetons _piecesJointes = new() { Libelle = "Pièces jointes", SaisieLibre = false };

	/// <summary>Ligne qui regroupe les copies : placée sous les destinataires, repliée par défaut.</summary>
	private readonly TableLayoutPanel _ligneCopies = new()
	{
		Dock = DockStyle.Top, ColumnCount = 2, RowCount = 1, AutoSize = true,
		AutoSizeMode = AutoSizeMode.GrowAndShrink, Visible = false,
	};

	/// <summary>Bascule l'affichage des copies, qui restent repliées tant qu'elles sont vides.</summary>
	private readonly BoutonMaterial _basculeCopies = new()
	{
		Text = "Cc", Variante = VarianteBouton.Contour, AutoSize = false, MinimumSize = new Size(LargeurBascule, 34),
	};

	private readonly HtmlEditor _corps = new() { Ruban = RubanHtml.Complet };
	private readonly Panel _entetes = new() { Dock = DockStyle.Top, AutoSize = false };

	// ctor --------------------------
	public MailDetailForm(MessageMail message, string alias = "", string pieceJointe = "")
	{
		_message = message;
		Alias = alias;
		// The attachment is recorded before any layout is built; Joindre only needs the path
		// dictionary and the token field, both created as field initializers.
		if (pieceJointe.Length > 0)
		{
			Joindre(pieceJointe);
		}

		Text = "Mail";
		Width = 1100;
		Height = 780;
		MinimumSize = new Size(700, 520);
		StartPosition = FormStartPosition.CenterParent;
		MemoireFenetre.SuivreHorsMdi(this, "MailDetailForm_SEUL");

		// Le corps prêt à l'envoi : complété, puis signé.
		_message.Completer();
		_message.AjouterLaSignature();

		// Le corps occupe tout le reste : il passe donc avant les en-têtes, à l'ajout.
		Controls.Add(ConstruireCorps());
		// Docked controls are laid out in reverse order of addition, so the toolbar, added last,
		// sits at the very top, the headers under it, and the body fills what is left.
		Controls.Add(ConstruireEntetes());
		Controls.Add(ConstruireBarreOutils());
		Theme.Appliquer(this);
		Load += (_, _) =>
		{
			// The tokens are loaded at Load, once the constructor has finished building the
			// controls.
			Charger();
			_sujet.Focus();
		};
	}

	// UI construction --------------
	private Control ConstruireBarreOutils()
	{
		Panel panel = new() { Dock = DockStyle.Top, Height = 52, Padding = new Padding(10, 10, 10, 0) };
		FlowLayoutPanel boutons = new() { Dock = DockStyle.Left, AutoSize = true, WrapContents = false };
		BoutonMaterial envoyer = new() { Text = "Envoyer", Variante = VarianteBouton.Rempli };
		envoyer.Click += (_, _) => Envoyer();
		boutons.Controls.Add(envoyer);

		panel.Controls.Add(boutons);

		BoutonsEcran.AjouterADroite(panel, this, 0);
		return panel;
	}

	private Control ConstruireEntetes()
	{
		_entetes.Padding = new Padding(10, 10, 10, 0);
		_sujet.Dock = DockStyle.Top;
		_sujet.Height = 50;

		// Top-docked rows stack in reverse order: recipients end up first, then copies, subject,
		// and attachments at the bottom.
		foreach (Control champ in new Control[] { ConstruirePiecesJointes(), _sujet, ConstruireCopies(), ConstruireDestinataires() })
		{
			_entetes.Controls.Add(champ);
		}

		// These handlers are subscribed after each row's own height handler, so every row already
		// has its new height when AjusterEntetes sums them.
		foreach (ChampJetons zone in new[] { _destinataires, _copie, _copieInvisible, _piecesJointes })
		{
			zone.HauteurModifiee += (_, _) => AjusterEntetes();
		}

		AjusterEntetes();
		return _entetes;
	}

	/// <summary>Destinataires seuls : la bascule des copies se tient à gauche de la zone.</summary>
	private Control ConstruireDestinataires()
	{
		Panel panel = new() { Dock = DockStyle.Top, Height = 50 };
		// The button spans 16 to 50, the bottom of the 50-high row, level with the input below the
		// label.
		_basculeCopies.SetBounds(0, 16, LargeurBascule, 34);
		_basculeCopies.Anchor = AnchorStyles.Top | AnchorStyles.Left;
		_basculeCopies.Click += (_, _) => BasculerLesCopies();
		// 40 + 10 = 50: the recipients field starts after the toggle and a 10-pixel gap.
		int gauche = _basculeCopies.Right + 10;

		panel.Controls.Add(_basculeCopies);
		PoserAvecAnnuaire(panel, _destinataires, gauche);

		SuivreLaHauteur(panel, _destinataires);

		return panel;
	}

	/// <summary>Copie et copie invisible côte à côte, chacune avec son annuaire.</summary>
	private Control ConstruireCopies()
	{
		_ligneCopies.ColumnStyles.Clear();
		_ligneCopies.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
		_ligneCopies.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));

		Control cc = CelluleAvecAnnuaire(_copie);
		Control cci = CelluleAvecAnnuaire(_copieInvisible);
		cc.Margin = new Padding(0, 0, 6, 0);
		cci.Margin = new Padding(6, 0, 0, 0);
		_ligneCopies.Controls.Add(cc, 0, 0);
		_ligneCopies.Controls.Add(cci, 1, 0);
		return _ligneCopies;
	}

	/// <summary>Pose la loupe à droite de la zone, sur l'emplacement prévu à cet effet par le champ.</summary>
	private void PoserAvecAnnuaire(Control ligne, ChampJetons zone, int gauche)
	{
		BoutonMaterial annuaire = BoutonAnnuaire(zone);
		// Positions come from the row width at construction; the anchors keep them in place when
		// the row is resized.
		annuaire.SetBounds(ligne.Width - 34, 16, 34, 34);
		annuaire.Anchor = AnchorStyles.Top | AnchorStyles.Right;

		// Room left for the field, loupe (34) and gap (6) removed: a 1000-wide row with gauche 50
		// gives 1000 - 50 - 34 - 6 = 910.
		int largeur = ligne.Width - gauche - 34 - 6;
		zone.SetBounds(gauche, 0, largeur, zone.Height);
		zone.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;

		ligne.Controls.Add(annuaire);
		ligne.Controls.Add(zone);
	}

	/// <summary>Zone de cellule avec son propre annuaire, sur l'emplacement standard du champ.</summary>
	private Control CelluleAvecAnnuaire(ChampJetons zone)
	{
		Panel panel = new() { Dock = DockStyle.Top, Height = zone.Height };
		PoserAvecAnnuaire(panel, zone, 0);

		SuivreLaHauteur(panel, zone);

		return panel;
	}

	/// <summary>Ouvre l'annuaire des mails pour sélectionner des destinataires a priori nombreux.</summary>
	private BoutonMaterial BoutonAnnuaire(ChampJetons zone)
	{
		BoutonMaterial bouton = new() { Icone = Icone.Contact, Variante = VarianteBouton.Contour, AutoSize = false };
		new ToolTip().SetToolTip(bouton, "Choisir dans l'annuaire (" + zone.Libelle.ToLowerInvariant() + ")");
		bouton.Click += (_, _) => ChoisirDansLAnnuaire(zone);
		return bouton;
	}

	private void ChoisirDansLAnnuaire(ChampJetons zone)
	{
		using AnnuaireMailForm annuaire = new(true);
		if (annuaire.ShowDialog(this) != DialogResult.OK)
		{
			return;
		}

		// A cancelled directory dialog leaves the zone unchanged.
		zone.Ajouter(annuaire.AdressesRetenues);
	}

	private Control ConstruirePiecesJointes()
	{
		Panel panel = new() { Dock = DockStyle.Top, Height = 50 };
		BoutonMaterial joindre = new()
		{
			Text = "Joindre un fichier…",
			Variante = VarianteBouton.Contour,
			Anchor = AnchorStyles.Top | AnchorStyles.Right,
		};
		joindre.SetBounds(panel.Width - 170, 16, 170, 34);
		joindre.Click += (_, _) => ChoisirDesFichiers();

		// The "Joindre" button (170) and a 10-pixel gap are kept free on the right.
		_piecesJointes.SetBounds(0, 0, panel.Width - 170 - 10, _piecesJointes.Height);
		_piecesJointes.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;

		panel.Controls.Add(joindre);
		panel.Controls.Add(_piecesJointes);

		SuivreLaHauteur(panel, _piecesJointes);

		// Retirer un nom libère aussitôt son fichier.
		_piecesJointes.JetonsModifies += (_, _) =>
		{
			// The keys are copied with ToList because removing from a dictionary while enumerating
			// its Keys throws.
			foreach (string nom in _cheminsJoints.Keys.Where(nom => !_piecesJointes.Jetons.Contains(nom)).ToList())
			{
				_cheminsJoints.Remove(nom);
			}
		};
		return panel;
	}

	/// <summary>Aligne la hauteur d'une ligne d'en-têtes sur la zone qu'elle porte, libellé compris.</summary>
	private static void SuivreLaHauteur(Control ligne, ChampJetons zone)
	{
		ligne.Height = zone.Height;
		zone.HauteurModifiee += (_, _) => ligne.Height = zone.Height;
	}

	/// <summary>Affiche ou replie la ligne des copies.</summary>
	private void BasculerLesCopies()
	{
		_ligneCopies.Visible = !_ligneCopies.Visible;
		// A filled toggle shows that the copies are visible.
		_basculeCopies.Variante = _ligneCopies.Visible ? VarianteBouton.Rempli : VarianteBouton.Contour;
		AjusterEntetes();

		if (_ligneCopies.Visible)
		{
			_copie.Focus();
		}
	}

	private void ChoisirDesFichiers()
	{
		using OpenFileDialog dialogue = new()
		{
			RestoreDirectory = true,
			Title = "Fichiers à joindre",
			Filter = "Tous les fichiers (*.*)|*.*",
			Multiselect = true,
		};

		if (dialogue.ShowDialog(this) != DialogResult.OK)
		{
			return;
		}

		foreach (string chemin in dialogue.FileNames)
		{
			Joindre(chemin);
		}
	}

	/// <summary>Joint un fichier, sous son nom et tel que choisi : pas de copie locale, le chemin suffit.</summary>
	private void Joindre(string chemin)
	{
		string nom = Path.GetFileName(chemin);

		// Deux dossiers peuvent contenir des fichiers de même nom : on le désambiguïse d'un dossier parent.
		if (_cheminsJoints.TryGetValue(nom, out string? existant))
		{
			// Choosing the same path again, ignoring case, adds nothing.
			if (string.Equals(existant, chemin, StringComparison.OrdinalIgnoreCase))
			{
				return;
			}

			// Example: "C:\Dossier\Client\rapport.pdf" is shown as "rapport.pdf (Client)" when
			// another "rapport.pdf" is already attached.
			nom = nom + " (" + Path.GetFileName(Path.GetDirectoryName(chemin)) + ")";
		}

		_cheminsJoints[nom] = chemin;
		_piecesJointes.Ajouter(nom);
	}

	// Lignes visibles de l'en-tête.
	private IEnumerable<Control> Lignes() => _entetes.Controls.Cast<Control>().Where(ligne => ligne.Visible);

	/// <summary>Ajuste la hauteur de l'en-tête à ses lignes et à leur marge, donc au nombre d'adresses ou de pièces.</summary>
	private void AjusterEntetes()
	{
		// Hidden rows, such as folded copies, count for nothing. Example: three rows 50 high plus
		// a 10 top padding give 3 × 56 + 10 = 178.
		_entetes.Height = Lignes().Sum(ligne => ligne.Height + 6) + _entetes.Padding.Vertical;
	}

	private Control ConstruireCorps()
	{
		Panel panel = new() { Dock = DockStyle.Fill, Padding = new Padding(10) };
		_corps.Dock = DockStyle.Fill;
		MenuIa.Poser(_corps, this);
		panel.Controls.Add(_corps);
		return panel;
	}

	private void Charger()
	{
		_destinataires.Ajouter(_message.Destinataires);
		_copie.Ajouter(_message.Copie);
		_copieInvisible.Ajouter(_message.CopieInvisible);
		_sujet.Texte = _message.Sujet;
		_corps.Html = _message.Html;

		// The copy row opens only if the loaded message already has copies.
		if (_message.Copie.Count > 0 || _message.CopieInvisible.Count > 0)
		{
			BasculerLesCopies();
		}
	}

	private MessageMail Saisi()
	{
		// Le destinataire ou la copie inscrits sans jeton se retrouvent parmi ceux du mail avant l'envoi.
		_destinataires.Valider();
		_copie.Valider();
		_copieInvisible.Valider();

		// The message is rebuilt from the fields, so the one received stays as loaded.
		MessageMail message = new() { Sujet = _sujet.Texte, Html = _corps.Html };
		message.Destinataires.AddRange(_destinataires.Jetons);
		message.Copie.AddRange(_copie.Jetons);
		message.CopieInvisible.AddRange(_copieInvisible.Jetons);
		message.Completer();
		return message;
	}

	private void Envoyer()
	{
		MessageMail message = Saisi();
		// Checked after Valider, so an address typed without a token still counts.
		if (message.Destinataires.Count == 0)
		{
			MessageBox.Show("Indiquez au moins un destinataire.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
			_destinataires.Focus();
			return;
		}

		if (EnvoiSmtp.Disponible)
		{
			EnvoyerParLeServeur(message);
			return;
		}

		// Without SMTP, the mail client gets plain, truncated text, the recipients only, and the
		// first attachment path, or "" when there is none.
		string texte = Outils.TronquerCorpsMail(message.Sujet, Outils.HtmlVersTexte(message.Html));
		Outils.OuvreLien(Outils.ConstruireMailto(
			MessageMail.Joindre(message.Destinataires),
			message.Sujet, texte, CheminsJoints.FirstOrDefault("")), "mailto");
		// Counted as sent once the mail client has been asked to open the link.
		Retenir(message);
		Close();
	}

	/// <summary>Garde trace de l'envoi.</summary>
	private void Retenir(MessageMail message)
	{
		Envoye = true;
		HtmlEnvoye = message.Html;
	}

	/// <summary>Envoi direct depuis la fenêtre : pas de client de messagerie, l'envoi se fait ici-même.</summary>
	private void EnvoyerParLeServeur(MessageMail message)
	{
		Cursor = Cursors.WaitCursor;
		try
		{
			// The lazy attachment paths are copied into an array at the moment of sending.
			EnvoiSmtp.Resultat resultat = EnvoiSmtp.Envoyer(ReglagesMail.Actuels, message, [.. CheminsJoints]);
			if (!resultat.Reussi)
			{
				// La fenêtre reste ouverte : le corps est intact.
				MessageBox.Show(resultat.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
				// On failure, Envoye stays false and the form stays open.
				return;
			}

			// Confirmé par un pied d'écran et non une boîte : rien à acquitter pour un envoi réussi.
			Toast.Afficher(this, "Message envoyé");
			// Recorded before Close so that the caller can read Envoye and HtmlEnvoye once the
			// form has closed.
			Retenir(message);
			Close();
		}
		finally
		{
			// The cursor is restored on success, on failure and on an exception.
			Cursor = Cursors.Default;
		}
	}
}

/*
 * Builds a contact context menu with three entries, each reading the contact id from the callback
 * at the moment it is clicked. One entry shows a summary of the contact in a message box, one
 * opens the mail client on the contact's address, and one opens the contact's detail form modally.
 * Each time the menu opens, every entry except the separator is greyed out when the id is zero or
 * negative.
 */
using MesMissions.Core;
using MesMissions.Data;
using MesMissions.Models;
using MesMissions.Ui;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace MesMissions.Forms;

/// <summary>Menu contextuel d'un contact, ouvert depuis un clic droit ou la flèche d'une cellule.</summary>
public static class MenuContextuelContact
{
	private const string AucunContact = "Aucun contact sélectionné.";

	/// <summary>
	/// Affiche le menu contextuel d'un contact sous le contrôle ancré.
	/// <paramref name="fournirId"/> donne le contact visé à chaque ouverture : zéro ou aucun, les trois entrées se grisent.
	/// </summary>
	public static void Afficher(Control ancre, Func<long> fournirId)
	{
		// The point is relative to the anchor, so the menu appears just below its bottom-left
		// corner.
		Creer(ancre, fournirId).Show(ancre, new Point(0, ancre.Height));
	}

	/// <summary>Construit le menu sans l'ouvrir, pour le fixer à un contrôle ou le réutiliser tel quel.</summary>
	public static ContextMenuStrip Creer(Control ancre, Func<long> fournirId)
	{
		ContextMenuStrip menu = Ui.Menus.Contextuel();
		menu.Items.Add("Informations du contact", null,
			(_, _) => AfficherInformations(ancre, fournirId()));
		menu.Items.Add(new ToolStripSeparator());
		menu.Items.Add("Envoyer un mail…", null,
			(_, _) => EnvoyerUnMail(ancre, fournirId()));
		menu.Items.Add("Ouvrir la fiche du contact", null,
			(_, _) => OuvrirFiche(ancre, fournirId()));

		// The callback runs again at every opening, so a menu built once and kept on a control
		// follows whatever contact is selected at that time.
		menu.Opening += (_, _) =>
		{
			bool contactChoisi = fournirId() > 0;
			foreach (ToolStripItem item in menu.Items)
			{
				item.Enabled = contactChoisi || item is ToolStripSeparator;
			}
		};

		return menu;
	}

	private static void AfficherInformations(Control ancre, long idContact)
	{
		// A lookup that finds nothing shows the shared message instead of an empty summary.
		Contact? contact = new ContactRepository().TrouveParId(idContact);
		if (contact is null)
		{
			MessageBox.Show(AucunContact, "Contact", MessageBoxButtons.OK, MessageBoxIcon.Information);
			return;
		}

		List<string> lignes =
		[
			Libelles.Assembler(" ", contact.Prenom, contact.Nom),
		];
		Ajouter(lignes, "Fonction", contact.Type);
		Ajouter(lignes, "Téléphone", contact.Telephone1);
		Ajouter(lignes, "Téléphone 2", contact.Telephone2);
		Ajouter(lignes, "Mail", contact.AdresseMail);
		Ajouter(lignes, "LinkedIn", contact.LinkedIn);
		Ajouter(lignes, "Commentaire", Outils.HtmlVersTexteLignes(contact.Commentaire, 3));

		MessageBox.Show(ancre.FindForm(), string.Join(Environment.NewLine, lignes),
			"Informations du contact", MessageBoxButtons.OK, MessageBoxIcon.Information);
	}

	private static void Ajouter(List<string> lignes, string etiquette, string valeur)
	{
		// Blank or whitespace-only values add no line, so a contact with only a name gives a
		// one-line box.
		if (valeur.Trim().Length > 0)
		{
			lignes.Add(etiquette + " : " + valeur);
		}
	}

	private static void EnvoyerUnMail(Control ancre, long idContact)
	{
		(string adresse, string nom) = Libelles.ContactInfoMail(idContact);
		if (adresse.Trim().Length == 0)
		{
			// When the name is empty, the message falls back to a generic wording.
			MessageBox.Show("Aucune adresse mail n'est renseignée pour "
				+ (nom.Length > 0 ? nom : "ce contact") + ".", "Contact", MessageBoxButtons.OK,
				MessageBoxIcon.Warning);
			return;
		}

		Form? fenetre = ancre.FindForm();
		if (fenetre is not null)
		{
			Toast.Afficher(fenetre, "Ouverture du logiciel de messagerie…");
		}

		// The link carries only the address, with no subject or body, and no mail form of this
		// program is opened.
		Outils.OuvreLien("mailto:" + adresse, "");
	}

	private static void OuvrirFiche(Control ancre, long idContact)
	{
		Contact? contact = new ContactRepository().TrouveParId(idContact);
		if (contact is null)
		{
			MessageBox.Show(AucunContact, "Contact", MessageBoxButtons.OK, MessageBoxIcon.Information);
			return;
		}

		using ContactDetailForm frm = new(idContact, contact.IdLiaison);
		frm.ShowDialog(ancre.FindForm());
	}
}

/*
 * Builds a context menu of document actions for an HtmlEditor and implements each action: opening
 * the links in the selection or in the whole document, sending the document by mail in the body or
 * as an attachment, exporting it, writing an encrypted backup, and importing a file. Export,
 * backup and attachment all wrap the editor's HTML with PageAutonome, and NomDeFichier turns the
 * title into their file names and into the mail window alias. The mail actions use the in-app mail
 * window when EnvoiSmtp.Disponible is true and fall back to a mailto link otherwise. Backup and
 * import both pass Database.CodeAcces to DocumentProtege.
 */
using MesMissions.Controls;
using MesMissions.Core;
using MesMissions.Data;
using MesMissions.Ui;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

namespace MesMissions.Forms;

/// <summary>
/// Les actions que l'utilisateur peut appliquer à un document.
/// </summary>
public static class OutilsDocument
{
    /// <summary>
    /// Identifier passed to DialogueConfirmationForm.Demander for the backup confirmation; the next
    /// constant plays the same role for the link-opening confirmation.
    /// </summary>
    public const string CodeDialogueSauvegardeProtegee = "DOC_SAUVEGARDE_PROTEGEE";
    public const string CodeDialogueOuvrirLiens        = "DOC_OUVRIR_LIENS";

    /// <param name="titre">Titre courant du document, pour nommer l'export et le courrier.</param>
    public static ContextMenuStrip Menu(HtmlEditor editeur, Form proprietaire, Func<string>? titre = null)
    {
        var menu = Ui.Menus.Contextuel();
        // Each Enabled state is computed once, when the menu is built, from the HTML at that
        // moment; a menu built over an empty document keeps these items disabled even after text
        // is typed.
        menu.Items.Add("Ouvrir les liens de la sélection", null, async (_, _) => await OuvrirSelectionAsync(editeur, proprietaire))!
            .Enabled = editeur.Html.Length > 0;
        // Never disabled: when the document has no http or ftp link, Ouvrir shows a message
        // instead of opening anything.
        menu.Items.Add("Ouvrir tous les liens du document", null,
            (_, _) => Ouvrir(Outils.LiensHtml(editeur.Html, "http;ftp"), "ce document", proprietaire));

        menu.Items.Add(new ToolStripSeparator());
        // titre is invoked at click time, so the title current when the item is clicked is used; a
        // null titre gives an empty title.
        var envoiCorps   = menu.Items.Add("Envoyer par mail (corps)", null,
            (_, _) => EnvoyerDansLeCorps(editeur, proprietaire, titre?.Invoke() ?? ""));
        var envoiPj      = menu.Items.Add("Envoyer par mail (pièce jointe)", null,
            (_, _) => EnvoyerEnPieceJointe(editeur, proprietaire, titre?.Invoke() ?? ""));
        envoiCorps.Enabled = editeur.Html.Length > 0;
        envoiPj.Enabled    = editeur.Html.Length > 0;
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Exporter le document…", null,
            (_, _) => Exporter(editeur, proprietaire, titre?.Invoke() ?? "")).Enabled = editeur.Html.Length > 0;
        menu.Items.Add("Sauvegarde protégée…", null,
            (_, _) => Sauvegarder(editeur, proprietaire, titre?.Invoke() ?? "")).Enabled = editeur.Html.Length > 0;
        menu.Items.Add("Importer un fichier…", null,
            (_, _) => Importer(editeur, proprietaire));
        return menu;
    }

    /// <summary>Ouvre la fenêtre de courrier, ou active celle déjà ouverte pour ce document.</summary>
    private static void OuvrirLaFenetreDeMail(Form proprietaire, string titre, string corpsHtml, string pieceJointe = "")
    {
        // An empty title gives the subject "Document".
        var message = new MessageMail
        {
            Sujet = titre.Length > 0 ? titre : "Document",
            Html  = corpsHtml,
        };
        // The alias is built from the cleaned title, so two documents with the same title share
        // one mail window; an empty title gives "FEN_DOCUMENT_MAIL_#Document".
        var alias = $"FEN_DOCUMENT_MAIL_#{NomDeFichier(titre)}";
        var active = FenetresMdi.OuvrirOuActiver(() => new MailDetailForm(message, alias, pieceJointe),
            existante => existante.Alias == alias);
        // When OuvrirOuActiver returns null, a new mail window is shown modally over proprietaire
        // instead.
        if (active is not null)
            return;

        using var fenetre = new MailDetailForm(message, alias, pieceJointe);
        fenetre.ShowDialog(proprietaire);
    }

    // ------------------------------------------------------------------
    // Sauvegarde protégée
    // ------------------------------------------------------------------

    /// <summary>
    /// Écrit le document dans un fichier chiffré avec le code d'accès de la base.
    /// </summary>
    public static void Sauvegarder(HtmlEditor editeur, Form proprietaire, string titre)
    {
        // Without an access code there is no key, so nothing is written.
        if (Database.CodeAcces.Length == 0)
        {
            MessageBox.Show("Aucun code d'accès n'est défini : la sauvegarde ne peut pas être protégée.",
                proprietaire.Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        using var dlg = new SaveFileDialog
        {
            RestoreDirectory = true, Title = "Sauvegarde protégée du document",
            Filter = "Sauvegarde protégée (*.mmdoc)|*.mmdoc",
            DefaultExt = "mmdoc", AddExtension = true,
            FileName = NomDeFichier(titre) + ".mmdoc",
        };
        if (dlg.ShowDialog(proprietaire) != DialogResult.OK)
            return;

        // The confirmation comes after the file is chosen; answering no leaves the chosen file
        // untouched.
        if (!DialogueConfirmationForm.Demander(proprietaire, CodeDialogueSauvegardeProtegee,
                "Sauvegarde protégée d'un document", proprietaire.Text,
                $"La sauvegarde sera chiffrée avec le code d'accès de la base.{Environment.NewLine}" +
                "Elle ne sera plus lisible si ce code change. Continuer ?"))
            return;

        try
        {
            // The encrypted content is the full standalone page, not the raw editor HTML; on
            // import it goes through ImportHtml.Corps.
            var page = PageAutonome(editeur.Html, titre);
            var octets = DocumentProtege.Proteger(page, Database.CodeAcces);
            File.WriteAllBytes(dlg.FileName, octets);
            Toast.Afficher(proprietaire, "Sauvegarde protégée écrite");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            MessageBox.Show("La sauvegarde n'a pas pu être écrite : " + ex.Message,
                proprietaire.Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    // ------------------------------------------------------------------
    // Import
    // ------------------------------------------------------------------

    /// <summary>
    /// Importe un fichier choisi par l'utilisateur : un document texte ou HTML,
    /// ou une sauvegarde protégée.
    /// </summary>
    public static void Importer(HtmlEditor editeur, Form proprietaire)
    {
        using var dlg = new OpenFileDialog
        {
            RestoreDirectory = true, Title = "Importer un fichier",
            Filter = "Documents (*.html;*.htm;*.txt)|*.html;*.htm;*.txt|Tous les fichiers (*.*)|*.*",
            CheckFileExists = true,
        };
        if (dlg.ShowDialog(proprietaire) != DialogResult.OK)
            return;

        try
        {
            // Import dialog filters do not list *.mmdoc, so a backup is picked through "Tous les
            // fichiers"; the overload below recognises it by content.
            Importer(editeur, dlg.FileName);
            Toast.Afficher(proprietaire, "Fichier importé");
        }
        catch (CryptographicException)
        {
            // Raised by DocumentProtege.Lire, for instance when the backup was written under a
            // different access code.
            MessageBox.Show("Cette sauvegarde protégée n'a pas pu être ouverte." + Environment.NewLine +
                "Elle vient d'un autre code d'accès, ou le fichier est abîmé.",
                proprietaire.Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            MessageBox.Show("Le fichier n'a pas pu être lu : " + ex.Message,
                proprietaire.Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// Ajoute, au document, le contenu d'un fichier.
    /// </summary>
    /// <remarks>
    /// Une sauvegarde protégée est reconnue au contenu, pas à son extension.
    /// Cette méthode peut lancer <see cref="CryptographicException"/> ou
    /// <see cref="IOException"/> : chaque appelant les traite à sa façon.
    /// </remarks>
    public static void Importer(HtmlEditor editeur, string chemin)
    {
        // The whole file is read into memory before deciding how to import it.
        var octets = File.ReadAllBytes(chemin);
        if (DocumentProtege.EstProtege(octets))
        {
            // Decrypted with the current access code; a failure propagates as an exception to the
            // caller. The result is appended to the document, never replacing it.
            editeur.Ajouter(ImportHtml.Corps(DocumentProtege.Lire(octets, Database.CodeAcces)));
            return;
        }

        // Any non-protected file is decoded as UTF-8 whatever its extension; the path is passed
        // along with the text to ImportHtml.Contenu.
        var texte = Encoding.UTF8.GetString(octets);
        editeur.Ajouter(ImportHtml.Contenu(chemin, texte));
    }

    // ------------------------------------------------------------------
    // Export du document et envoi par mail
    // ------------------------------------------------------------------

    public static void Exporter(HtmlEditor editeur, Form proprietaire, string titre)
    {
        using var dlg = new SaveFileDialog
        {
            RestoreDirectory = true, Title = "Exporter le document",
            Filter = "Page HTML (*.html)|*.html|Tous les fichiers (*.*)|*.*",
            DefaultExt = "html", AddExtension = true,
            FileName = NomDeFichier(titre) + ".html",
        };
        if (dlg.ShowDialog(proprietaire) != DialogResult.OK)
            return;

        try
        {
            // Writes the same standalone page as the attachment, at the path the user chose.
            EcrireVers(dlg.FileName, editeur.Html, titre);
            Toast.Afficher(proprietaire, "Document exporté");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            MessageBox.Show("Le document n'a pas pu être écrit : " + ex.Message,
                proprietaire.Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private static void EnvoyerDansLeCorps(HtmlEditor editeur, Form proprietaire, string titre)
    {
        // With SMTP the HTML goes to the mail window as is, without the emptiness or length checks
        // of the mailto path below.
        if (EnvoiSmtp.Disponible)
        {
            OuvrirLaFenetreDeMail(proprietaire, titre, editeur.Html);
            return;
        }

        // A mailto link carries plain text only, so the HTML is reduced to text first; emptiness
        // is judged on that text.
        var texte = Outils.HtmlVersTexte(editeur.Html).Trim();
        if (texte.Length == 0)
        {
            MessageBox.Show("Ce document est vide.", proprietaire.Text, MessageBoxButtons.OK,
                MessageBoxIcon.Information);
            return;
        }
        // Too long a body is truncated only if the user answers Yes; any other answer sends
        // nothing.
        if (Outils.CorpsMailTropLong(titre, texte))
        {
            if (MessageBox.Show("Ce document est trop long pour tenir dans le corps d'un message." + Environment.NewLine +
                    "Il sera tronqué. Préférez « Envoyer par mail (pièce jointe) » pour l'envoyer entier." +
                    Environment.NewLine + Environment.NewLine + "Continuer quand même ?",
                    proprietaire.Text, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                return;
            texte = Outils.TronquerCorpsMail(titre, texte);
        }
        // No recipient and no attachment: the user fills the recipient in the mail client.
        var url = Outils.ConstruireMailto("", titre, texte, "");
        Outils.OuvreLien(url, "mailto");
    }

    private static void EnvoyerEnPieceJointe(HtmlEditor editeur, Form proprietaire, string titre)
    {
        // Emptiness is judged on the raw HTML, so markup without visible text still counts as
        // content here.
        if (editeur.Html.Trim().Length == 0)
        {
            MessageBox.Show("Ce document est vide.", proprietaire.Text, MessageBoxButtons.OK,
                MessageBoxIcon.Information);
            return;
        }

        try
        {
            // The file is written before choosing the mail route, because both routes need its
            // path.
            var chemin = EcrireFichier(editeur.Html, titre);
            if (EnvoiSmtp.Disponible)
            {
                OuvrirLaFenetreDeMail(proprietaire, titre, "<p>Document joint.</p>", chemin);
                return;
            }

            // The path is also put in the body so the user can find the file to attach.
            var url = Outils.ConstruireMailto("", titre, $"Document joint : {chemin}", chemin);
            Outils.OuvreLien(url, "mailto");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            MessageBox.Show("Le fichier à joindre n'a pas pu être écrit : " + ex.Message,
                proprietaire.Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>Écrit le document dans le dossier temporaire et rend son chemin.</summary>
    public static string EcrireFichier(string html, string titre)
    {
        // CreateDirectory does nothing when the folder already exists.
        var dossier = Path.Combine(Path.GetTempPath(), "MesMissions");
        Directory.CreateDirectory(dossier);
        // The same title always gives the same path, so an earlier attachment of a document with
        // that title is overwritten.
        var chemin = Path.Combine(dossier, NomDeFichier(titre) + ".html");
        EcrireVers(chemin, html, titre);
        return chemin;
    }

    /// <summary>
    /// Encoding.UTF8 writes a byte-order mark; the page declares utf-8 in its meta tag.
    /// </summary>
    public static void EcrireVers(string chemin, string html, string titre) =>
        File.WriteAllText(chemin, PageAutonome(html, titre), Encoding.UTF8);

    /// <summary>
    /// Le document seul, dans une page complète et autonome, telle qu'un lecteur
    /// la reçoit par courrier et la lit hors de l'application.
    /// </summary>
    public static string PageAutonome(string html, string titre) =>
        "<!doctype html><html lang=\"fr\"><head><meta charset=\"utf-8\"><title>" +
        WebUtility.HtmlEncode(titre) + "</title></head><body>" + html + "</body></html>";

    public static string NomDeFichier(string titre)
    {
        // Each character that is invalid in a file name becomes '_'; on Windows "  Rapport:
        // mai/juin " gives "Rapport_ mai_juin", and a blank title gives "Document".
        var nettoye = new string(titre.Trim().Select(c => Array.IndexOf(Path.GetInvalidFileNameChars(), c) >= 0 ? '_' : c).ToArray());
        return nettoye.Length > 0 ? nettoye : "Document";
    }

    // ------------------------------------------------------------------
    // Ouverture des liens
    // ------------------------------------------------------------------

    /// <summary>
    /// Ouvre les liens de la partie du document sélectionnée.
    /// </summary>
    private static async Task OuvrirSelectionAsync(HtmlEditor editeur, Form proprietaire)
    {
        // The selection is read asynchronously from the editor; the menu handler is an async
        // lambda that awaits this method.
        var selection = await editeur.HtmlSelectionneAsync();
        if (selection.Length == 0)
        {
            MessageBox.Show("Sélectionnez d'abord une partie du document.",
                proprietaire.Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        Ouvrir(Outils.LiensHtml(selection, "http;ftp"), "la sélection", proprietaire);
    }

    /// <summary>
    /// A single link opens without confirmation; for more, the prompt lists the first ten, so
    /// twelve links show ten lines and "…".
    /// </summary>
    private static void Ouvrir(List<string> liens, string origine, Form proprietaire)
    {
        if (liens.Count == 0)
        {
            MessageBox.Show($"Aucun lien dans {origine}.", proprietaire.Text,
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // Plusieurs liens : on demande confirmation avant de les ouvrir.
        if (liens.Count > 1 && !DialogueConfirmationForm.Demander(proprietaire, CodeDialogueOuvrirLiens,
                "Ouverture de plusieurs liens d'un document", proprietaire.Text,
                $"Ouvrir les {liens.Count} liens de {origine} ?{Environment.NewLine}{Environment.NewLine}" +
                string.Join(Environment.NewLine, liens.Take(10)) + (liens.Count > 10 ? $"{Environment.NewLine}…" : "")))
            return;

        // Each link goes through OuvreLien with the same http and ftp filter used to extract it.
        foreach (var lien in liens)
            Outils.OuvreLien(lien, "http;ftp");
    }
}

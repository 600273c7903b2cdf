/*
 * Mailing tool for prospection contacts. After Load fills the three filter combos, Recharger
 * queries ContactRepository.ListerPourMailing with their selected codes. It rebuilds the bound
 * rows, keeping the ticks of contacts that are still listed. Ticking a row updates the summary at
 * once, and the marker buttons insert placeholders into the HTML body. Envoyer checks the
 * recipients, the subject and SMTP availability. It then builds one message per ticked contact
 * with an address through Composer, and sends them one after another on the UI thread, gathering
 * the failure messages for a final report.
 */
using System.ComponentModel;
using MesMissions.Controls;
using MesMissions.Core;
using MesMissions.Data;
using MesMissions.Models;
using MesMissions.Ui;
using MesMissions.Ui.Controls;

namespace MesMissions.Forms;

/// <summary>
/// Outil de mailing de la prospection : les contacts candidats (<see cref="ContactRepository.ListerPourMailing"/>,
/// filtrés par type de tiers, fonction et registre de langue), cochés un à un, reçoivent chacun leur message,
/// personnalisé par les marqueurs de <see cref="MailingOptions"/>. L'envoi passe par le serveur SMTP de la
/// configuration.
/// </summary>
public class ProspectionMailingForm : Form
{
    private readonly ContactRepository _depot = new();

    private readonly ChampListe _typeTiers = new() { Libelle = "Type de tiers" };
    private readonly ChampListe _fonction = new() { Libelle = "Fonction" };
    private readonly ChampListe _langue = new() { Libelle = "Registre de langue" };
    private readonly DataGridView _grille = new();
    private readonly Label _resume = new();
    private readonly ChampTexte _sujet = new() { Libelle = "Sujet" };
    private readonly HtmlEditor _corps = new() { Ruban = RubanHtml.Simple };
    /// <summary>
    /// Replaced by a new list on every reload rather than edited in place, and rebound to the grid
    /// each time.
    /// </summary>
    private BindingList<LigneMailing> _lignes = new();

    public ProspectionMailingForm()
    {
        Text = "Outil de mailing";
        Width = 1180;
        Height = 760;
        MinimumSize = new Size(900, 560);
        StartPosition = FormStartPosition.CenterParent;

        SplitContainer partage = new() { Dock = DockStyle.Fill, SplitterWidth = 6 };
        partage.Panel1.Padding = new Padding(10, 0, 5, 10);
        partage.Panel2.Padding = new Padding(5, 0, 10, 10);
        partage.Panel1.Controls.Add(ConstruireDestinataires());
        partage.Panel2.Controls.Add(ConstruireMessage());

        // The split container is added first and docked last, so it fills what the filter bar at
        // the top and the button strip at the bottom leave.
        Controls.Add(partage);
        Controls.Add(ConstruireFiltres());
        Controls.Add(ConstruireBoutons());
        Theme.Appliquer(this);
        Load += (_, _) =>
        {
            // The splitter is set at Load, once the form has its real width, giving each half the
            // same share.
            partage.SplitterDistance = partage.Width / 2;
            Combos.ChargerEnumeration(_typeTiers, TiersTypesEnum.Instance, "Tous les types");
            Combos.ChargerParam(_fonction, "FONCTION", "Toutes les fonctions");
            Combos.ChargerParam(_langue, "REG_LANGUE", "Tous les registres");
            // The filters are subscribed only after the combos are filled, so filling them cannot
            // trigger reloads; a single explicit Recharger follows.
            foreach (ChampListe filtre in new[] { _typeTiers, _fonction, _langue })
                filtre.SelectionModifiee += (_, _) => Recharger();
            Recharger();
        };
    }

    private Control ConstruireFiltres()
    {
        Panel filtres = new() { Dock = DockStyle.Top, Height = 74, Padding = new Padding(10, 10, 10, 0) };
        // Fixed positions, 236 pixels apart: each field is 220 wide with a 16-pixel gap.
        _typeTiers.SetBounds(10, 10, 220, 50);
        _fonction.SetBounds(246, 10, 220, 50);
        _langue.SetBounds(482, 10, 220, 50);
        filtres.Controls.AddRange(new Control[] { _typeTiers, _fonction, _langue });
        return filtres;
    }

    private Control ConstruireDestinataires()
    {
        Carte carte = new() { Titre = "Destinataires", Dock = DockStyle.Fill, EcartBas = 0 };
        _grille.Dock = DockStyle.Fill;
        _grille.AllowUserToAddRows = false;
        _grille.AllowUserToDeleteRows = false;
        _grille.AutoGenerateColumns = false;
        _grille.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        _grille.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        // The tick column is the only editable one; the text columns below are read-only.
        _grille.Columns.Add(new DataGridViewCheckBoxColumn { HeaderText = "Envoyer", DataPropertyName = nameof(LigneMailing.Envoyer), FillWeight = 8 });
        foreach (var (entete, propriete, poids) in new[]
                 {
                     ("Nom", nameof(LigneMailing.Nom), 18), ("Prénom", nameof(LigneMailing.Prenom), 16),
                     ("Tiers", nameof(LigneMailing.Tiers), 22), ("Adresse mail", nameof(LigneMailing.AdresseMail), 30),
                 })
        {
            _grille.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = entete, DataPropertyName = propriete, FillWeight = poids, ReadOnly = true });
        }
        // A ticked cell stays in edit until committed. Committing as soon as it turns dirty pushes
        // the value into LigneMailing and raises CellValueChanged, so the summary follows each
        // click.
        _grille.CurrentCellDirtyStateChanged += (_, _) =>
        {
            if (_grille.IsCurrentCellDirty) _grille.CommitEdit(DataGridViewDataErrorContexts.Commit);
        };
        _grille.CellValueChanged += (_, _) => Resumer();

        FlowLayoutPanel selection = new() { Dock = DockStyle.Bottom, Height = 46 };
        BoutonMaterial tout = new() { Text = "Tout cocher", Variante = VarianteBouton.Contour };
        BoutonMaterial rien = new() { Text = "Tout décocher", Variante = VarianteBouton.Contour };
        tout.Click += (_, _) => Cocher(true);
        rien.Click += (_, _) => Cocher(false);
        _resume.AutoSize = false;
        _resume.Size = new Size(260, 36);
        _resume.TextAlign = ContentAlignment.MiddleLeft;
        selection.Controls.AddRange(new Control[] { tout, rien, _resume });

        carte.Controls.Add(_grille);
        carte.Controls.Add(selection);
        return carte;
    }

    private Control ConstruireMessage()
    {
        Carte carte = new() { Titre = "Message", Dock = DockStyle.Fill, EcartBas = 0 };
        _sujet.Dock = DockStyle.Top;
        _corps.Dock = DockStyle.Fill;

        FlowLayoutPanel marqueurs = new() { Dock = DockStyle.Bottom, Height = 46 };
        // One button per mailing option. Each click appends that option's marker to the body, and
        // the tooltip shows the exact marker text.
        foreach (ValeurEnumeree option in MailingOptions.Instance.Valeurs)
        {
            BoutonMaterial inserer = new() { Text = option.Libelle, Variante = VarianteBouton.Teinte };
            new ToolTip().SetToolTip(inserer, "Insère " + MailingOptions.Marqueur(option.Code));
            inserer.Click += (_, _) => _corps.Ajouter(MailingOptions.Marqueur(option.Code));
            marqueurs.Controls.Add(inserer);
        }

        carte.Controls.Add(_corps);
        carte.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 8 });
        carte.Controls.Add(_sujet);
        carte.Controls.Add(marqueurs);
        return carte;
    }

    private Control ConstruireBoutons()
    {
        FlowLayoutPanel bas = new()
        {
            Dock = DockStyle.Bottom,
            Height = 56,
            FlowDirection = FlowDirection.RightToLeft,
            Padding = new Padding(10, 8, 10, 8),
        };
        BoutonMaterial envoyer = new() { Text = "Envoyer", Variante = VarianteBouton.Rempli };
        BoutonMaterial fermer = new() { Text = "Fermer", Variante = VarianteBouton.Texte };
        envoyer.Click += (_, _) => Envoyer();
        fermer.Click += (_, _) => Close();
        // The strip flows right to left, so Fermer, added first, is rightmost and Envoyer sits to
        // its left.
        bas.Controls.AddRange(new Control[] { fermer, envoyer });
        return bas;
    }

    private void Recharger()
    {
        // Ticks are kept by contact id across a reload, but only for contacts in the current rows.
        // A contact ticked, then hidden by a filter, comes back unticked when the filter is
        // cleared.
        var coches = _lignes.Where(ligne => ligne.Envoyer).Select(ligne => ligne.Contact.IdContact).ToHashSet();
        var contacts = _depot.ListerPourMailing(Combos.CodeSelectionne(_typeTiers),
            Combos.CodeSelectionne(_fonction), Combos.CodeSelectionne(_langue));
        _lignes = new BindingList<LigneMailing>(contacts
            .Select(contact => new LigneMailing(contact) { Envoyer = coches.Contains(contact.IdContact) })
            .ToList());
        _grille.DataSource = _lignes;
        Resumer();
    }

    private void Cocher(bool envoyer)
    {
        // Ends any pending cell edit first, so it cannot overwrite the values set below.
        _grille.EndEdit();
        foreach (var ligne in _lignes)
            ligne.Envoyer = envoyer && ligne.AdresseMail.Trim().Length > 0;
        // LigneMailing raises no change notifications, so the grid is told to re-read all rows.
        _lignes.ResetBindings();
        Resumer();
    }

    private void Resumer()
    {
        // Counts ticked rows, including any ticked by hand without an address. With 5 ticked rows
        // and one blank address, this shows 5 while only 4 messages are built.
        int coches = _lignes.Count(ligne => ligne.Envoyer);
        _resume.ForeColor = Theme.Couleurs.SurSurfaceAttenue;
        _resume.Text = $"{coches} destinataire(s) sur {_lignes.Count} contact(s)";
    }

    /// <summary>
    /// Un message par contact qui a une adresse : le sujet et le corps avec ses marqueurs remplacés, l'expéditeur
    /// et la signature de la configuration.
    /// </summary>
    internal static List<MessageMail> Composer(IEnumerable<Contact> contacts, string sujet, string html, DateTime jour)
    {
        // Static and independent of the form, taking the date as a parameter. Contacts with a
        // blank address are skipped, and the address is trimmed before use. The subject and body
        // go through the same marker replacement with the contact's first name, last name and that
        // date.
        var messages = new List<MessageMail>();
        foreach (Contact contact in contacts.Where(contact => contact.AdresseMail.Trim().Length > 0))
        {
            var message = new MessageMail
            {
                Sujet = MailingOptions.Appliquer(sujet, contact.Prenom, contact.Nom, jour),
                Html = MailingOptions.Appliquer(html, contact.Prenom, contact.Nom, jour),
            };
            message.Destinataires.Add(contact.AdresseMail.Trim());
            message.Completer();
            message.AjouterLaSignature();
            messages.Add(message);
        }
        return messages;
    }

    private void Envoyer()
    {
        // Commits a pending tick so the list read just below is current.
        _grille.EndEdit();
        var destinataires = _lignes.Where(ligne => ligne.Envoyer).Select(ligne => ligne.Contact).ToList();
        // Checked in order: at least one tick, then a non-blank subject, then an available SMTP
        // setup. Each failure shows a message and sends nothing.
        if (destinataires.Count == 0)
        {
            MessageBox.Show("Cochez au moins un destinataire.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        if (_sujet.Texte.Trim().Length == 0)
        {
            MessageBox.Show("Le sujet est obligatoire.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        if (!EnvoiSmtp.Disponible)
        {
            MessageBox.Show("Le mailing part par le serveur d'envoi : renseignez la messagerie dans la configuration "
                + "(envoi depuis l'application, serveur et expéditeur).", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // The confirmation reports the messages actually built, which can be fewer than the ticked
        // rows when some addresses are blank.
        var messages = Composer(destinataires, _sujet.Texte.Trim(), _corps.Html, DateTime.Today);
        if (MessageBox.Show($"Envoyer {messages.Count} message(s) ?", Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return;

        var echecs = new List<string>();
        UseWaitCursor = true;
        try
        {
            // Sending is synchronous on the UI thread, one message at a time. A failed result is
            // recorded and the loop goes on with the next message.
            foreach (MessageMail message in messages)
            {
                EnvoiSmtp.Resultat resultat = EnvoiSmtp.Envoyer(ReglagesMail.Actuels, message);
                if (!resultat.Reussi)
                    echecs.Add(resultat.Message);
            }
        }
        finally
        {
            UseWaitCursor = false;
        }

        if (echecs.Count == 0)
        {
            Toast.Afficher(this, $"{messages.Count} message(s) envoyé(s).");
            return;
        }
        // Partial outcome: the number sent is the built count minus failures, followed by one line
        // per failure message.
        MessageBox.Show($"{messages.Count - echecs.Count} message(s) envoyé(s), {echecs.Count} en échec :\n\n"
            + string.Join("\n", echecs), Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }

    /// <summary>
    /// Grid row wrapping a contact: the text columns read through to the contact, and Envoyer is
    /// the only state of its own.
    /// </summary>
    private sealed class LigneMailing
    {
        public LigneMailing(Contact contact) => Contact = contact;

        public Contact Contact { get; }
        public bool Envoyer { get; set; }
        public string Nom => Contact.Nom;
        public string Prenom => Contact.Prenom;
        public string Tiers => Contact.TiersLibelle;
        public string AdresseMail => Contact.AdresseMail;
    }
}

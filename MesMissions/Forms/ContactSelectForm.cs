/*
 * Shows a modal contact picker just below a ChampListe field. Afficher builds it, keeps it inside
 * the screen's working area and calls surChoix only when the dialog ends with OK, passing either
 * the chosen contact id or -1 for "no contact". Recharger loads the scope (all contacts, or those
 * of the linked record) into _contacts, and Filtrer narrows that list by the search text and
 * rebuilds the list box. Double-click, Enter in the list, validating the search field and the
 * Choisir button all go through Choisir.
 */
using MesMissions.Data;
using MesMissions.Models;
using MesMissions.Ui;
using MesMissions.Ui.Controls;

namespace MesMissions.Forms;

/// <summary>
/// Recherche d'un contact, ouverte sous le champ qui la demande : les contacts de la fiche liée
/// (<c>liaisonType</c>, <c>idLiaison</c>) d'abord, ou tous les contacts de l'annuaire sur demande.
/// Le choix est rendu par <c>surChoix</c> ; -1 vide le contact.
/// </summary>
public class ContactSelectForm : Form
{
    private readonly ContactRepository _depot = new();
    private readonly string _liaisonType;
    private readonly long _idLiaison;
    /// <summary>
    /// Used only to shorten labels: a contact whose IdLiaison equals it is shown by name alone.
    /// </summary>
    private readonly long _idTiers;
    /// <summary>
    /// The id to highlight when nothing is selected yet, so the current contact is preselected on
    /// opening.
    /// </summary>
    private readonly long _idContactCourant;

    private readonly ChampTexte _recherche = new() { Libelle = "Rechercher (nom, prénom, tiers…)" };
    private readonly CheckBox _tous = new() { Text = "Tous les contacts", AutoSize = true };
    private readonly ListBox _liste = new() { IntegralHeight = false, BorderStyle = BorderStyle.None };
    /// <summary>
    /// The contacts of the current scope; Filtrer works on this list on each keystroke without
    /// going back to the repository.
    /// </summary>
    private List<Contact> _contacts = [];

    /// <summary>Le contact retenu ; -1 pour vider le contact.</summary>
    private long IdRetenu { get; set; }

    private ContactSelectForm(string liaisonType, long idLiaison, long idTiers, long idContactCourant)
    {
        _liaisonType = liaisonType;
        _idLiaison = idLiaison;
        _idTiers = idTiers;
        _idContactCourant = idContactCourant;

        Text = "Choisir un contact";
        Width = 460;
        Height = 440;
        MinimumSize = new Size(360, 320);
        StartPosition = FormStartPosition.Manual;
        ShowInTaskbar = false;
        MinimizeBox = false;
        MaximizeBox = false;
        KeyPreview = true;

        Controls.Add(ConstruireListe());
        Controls.Add(ConstruireRecherche());
        Controls.Add(ConstruireBoutons());
        Theme.Appliquer(this);

        // Sans fiche liée, seul l'annuaire complet a un sens.
        _tous.Checked = _idLiaison <= 0;
        // With no linked record, the box stays checked and cannot be unchecked.
        _tous.Enabled = _idLiaison > 0;
        // Setting Checked raises CheckedChanged only when the value changes; when the box stays
        // unchecked, Load still ensures the first fill.
        Load += (_, _) => Recharger();
        Shown += (_, _) => _recherche.Focus();
        KeyDown += (_, e) =>
        {
            // KeyPreview lets the form see Escape even while the search field has focus.
            if (e.KeyCode == Keys.Escape) { DialogResult = DialogResult.Cancel; }
        };
    }

    /// <summary>Ouvre la recherche sous <paramref name="champ"/> ; <paramref name="surChoix"/> reçoit le contact retenu (-1 = aucun).</summary>
    public static void Afficher(ChampListe champ, string liaisonType, long idLiaison, long idTiers,
        long idContactCourant, Action<long> surChoix)
    {
        using ContactSelectForm fenetre = new(liaisonType, idLiaison, idTiers, idContactCourant);
        Point bas = champ.PointToScreen(new Point(0, champ.Height));
        Rectangle ecran = Screen.FromControl(champ).WorkingArea;
        // Clamps the window inside the working area. Example: area 0–1920 wide, window 460 wide,
        // field bottom-left at X 1700, so min(1700, 1460) = 1460, and max(0, 1460) = 1460.
        fenetre.Location = new Point(
            Math.Max(ecran.Left, Math.Min(bas.X, ecran.Right - fenetre.Width)),
            Math.Max(ecran.Top, Math.Min(bas.Y, ecran.Bottom - fenetre.Height)));
        // Cancel, Escape or closing the window never calls surChoix.
        if (fenetre.ShowDialog(champ.FindForm()) == DialogResult.OK)
            surChoix(fenetre.IdRetenu);
    }

    private Control ConstruireRecherche()
    {
        Panel haut = new() { Dock = DockStyle.Top, Height = 86, Padding = new Padding(10, 10, 10, 0) };
        _recherche.Dock = DockStyle.Top;
        _recherche.TexteModifie += (_, _) => Filtrer();
        // Validating the search field picks the highlighted row without leaving the keyboard.
        _recherche.ValidationDemandee += (_, _) => Choisir();
        _tous.Dock = DockStyle.Bottom;
        _tous.CheckedChanged += (_, _) => Recharger();
        haut.Controls.Add(_tous);
        haut.Controls.Add(_recherche);
        return haut;
    }

    private Control ConstruireListe()
    {
        Panel panneau = new() { Dock = DockStyle.Fill, Padding = new Padding(10, 6, 10, 6) };
        _liste.Dock = DockStyle.Fill;
        _liste.Font = Typographie.Corps;
        _liste.DoubleClick += (_, _) => Choisir();
        _liste.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter) { Choisir(); e.Handled = true; }
        };
        panneau.Controls.Add(_liste);
        return panneau;
    }

    private Control ConstruireBoutons()
    {
        FlowLayoutPanel bas = new()
        {
            Dock = DockStyle.Bottom,
            Height = 52,
            FlowDirection = FlowDirection.RightToLeft,
            Padding = new Padding(10, 6, 10, 6),
        };
        BoutonMaterial choisir = new() { Text = "Choisir", Variante = VarianteBouton.Rempli };
        BoutonMaterial aucun = new() { Text = "Aucun contact", Variante = VarianteBouton.Contour };
        BoutonMaterial annuler = new() { Text = "Annuler", Variante = VarianteBouton.Texte, DialogResult = DialogResult.Cancel };
        choisir.Click += (_, _) => Choisir();
        aucun.Click += (_, _) =>
        {
            // -1 is the sentinel that tells surChoix to clear the contact.
            IdRetenu = -1;
            DialogResult = DialogResult.OK;
        };
        // With right-to-left flow, the first control added sits rightmost: Choisir, then Annuler,
        // then Aucun contact on the left.
        bas.Controls.AddRange(new Control[] { choisir, annuler, aucun });
        CancelButton = annuler;
        return bas;
    }

    private void Recharger()
    {
        // Both scopes read every contact. The linked scope keeps, in memory, only rows matching
        // both the record type and its id.
        _contacts = _tous.Checked
            ? _depot.ListerTout()
            : _depot.ListerTout().Where(contact => contact.LiaisonType == _liaisonType && contact.IdLiaison == _idLiaison).ToList();
        // Filtering again keeps the search text applied after the scope changes.
        Filtrer();
    }

    private void Filtrer()
    {
        string recherche = _recherche.Texte.Trim();
        // Keeps the highlighted contact across refreshes; before any selection, it falls back to
        // the contact passed in.
        long selection = (_liste.SelectedItem as ElementContact)?.IdContact ?? _idContactCourant;
        var elements = _contacts
            .Where(contact => recherche.Length == 0
                || Contient(contact.NomComplet, recherche) || Contient(contact.TiersLibelle, recherche)
                || Contient(contact.AdresseMail, recherche))
            .Select(contact => new ElementContact(contact.IdContact,
                contact.IdLiaison == _idTiers || contact.TiersLibelle.Length == 0
                    ? contact.NomComplet
                    : $"{contact.NomComplet} — {contact.TiersLibelle}"))
            .ToList();

        _liste.BeginUpdate();
        _liste.Items.Clear();
        foreach (var element in elements)
            _liste.Items.Add(element);
        _liste.EndUpdate();

        // Example: the selected id 42 is filtered out, so index is -1 and the first row is picked.
        // With no rows, -1 clears the selection and Choisir does nothing.
        int index = elements.FindIndex(element => element.IdContact == selection);
        if (index < 0 && elements.Count > 0) index = 0;
        _liste.SelectedIndex = index;
    }

    /// <summary>
    /// Substring test ignoring case under the current culture. An empty search never gets here
    /// because Filtrer short-circuits.
    /// </summary>
    private static bool Contient(string texte, string recherche)
        => texte.IndexOf(recherche, StringComparison.CurrentCultureIgnoreCase) >= 0;

    private void Choisir()
    {
        // With nothing selected, the picker stays open.
        if (_liste.SelectedItem is not ElementContact element) return;
        IdRetenu = element.IdContact;
        DialogResult = DialogResult.OK;
    }

    private sealed record ElementContact(long IdContact, string Libelle)
    {
        public override string ToString() => Libelle;
    }
}

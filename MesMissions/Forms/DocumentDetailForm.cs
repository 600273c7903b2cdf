using MesMissions.Controls;
using MesMissions.Core;
using MesMissions.Data;
using MesMissions.Models;
using MesMissions.Ui;
using MesMissions.Ui.Controls;

namespace MesMissions.Forms;

/// <summary>
/// Un document général dans sa propre fenêtre (« fenêtre libre »), hors de la liste des
/// documents. Il se relit en base à l'ouverture et s'enregistre à la demande et à la fermeture.
/// Décocher « Fenêtre libre » rend le document à la liste et ferme la fenêtre.
/// </summary>
public class DocumentDetailForm : Form
{
    private readonly DocumentRepository _depot = new();
    private readonly ChampTexte _titre = new() { Libelle = "Titre du document" };
    private readonly CheckBox _fenetreLibre = new() { Text = "Fenêtre libre", AutoSize = true, Checked = true };
    private readonly HtmlEditor _editeur = new();
    private readonly List<NoteMobile> _notesDeposees = [];
    private bool _modifie;
    private bool _chargementEnCours;

    /// <summary>Le document affiché.</summary>
    public long IdDocument { get; }

    /// <summary>Levé après chaque enregistrement du document.</summary>
    public event EventHandler? Enregistre;

    /// <summary>Levé quand le document quitte sa fenêtre libre (case décochée, déjà enregistrée).</summary>
    public event EventHandler? FenetreLibreAbandonnee;

    public DocumentDetailForm(long idDocument)
    {
        IdDocument = idDocument;
        Text = "Document";
        Width = 1000;
        Height = 760;
        MinimumSize = new Size(720, 520);
        StartPosition = FormStartPosition.CenterScreen;
        // The Fill body goes in first, then the top header and the bottom bar. The later controls
        // dock first and keep their edges.
        Controls.Add(ConstruireCorps());
        Controls.Add(ConstruireEnTete());
        Controls.Add(ConstruireBarreActions());
        MenuIa.Poser(_editeur, this);
        Theme.Appliquer(this);
        // The font is set after Theme.Appliquer, so a font the theme gives the title does not
        // replace it.
        _titre.Font = Typographie.TitreGrand;

        Load += (_, _) => Charger();
        // Closing saves without asking, and only when something changed. A document gone from the
        // base is then not saved, and nothing is said.
        FormClosing += (_, _) => EnregistrerSiModifie();
    }

    private Control ConstruireEnTete()
    {
        Panel entete = new() { Dock = DockStyle.Top, Height = 70, Padding = new Padding(10, 10, 10, 0) };
        _titre.Dock = DockStyle.Fill;
        FlowLayoutPanel options = new() { Dock = DockStyle.Right, AutoSize = true, WrapContents = false };
        _fenetreLibre.Margin = new Padding(20, 24, 0, 0);
        options.Controls.Add(_fenetreLibre);
        entete.Controls.Add(_titre);
        entete.Controls.Add(options);
        _titre.TexteModifie += (_, _) => MarquerModifie();
        _fenetreLibre.CheckedChanged += (_, _) =>
        {
            // Unchecking during a load does not abandon. Once loaded, unchecking saves and closes
            // at once.
            if (!_chargementEnCours && !_fenetreLibre.Checked) Abandonner();
        };
        return entete;
    }

    private Control ConstruireCorps()
    {
        Carte carte = new() { Titre = "Contenu", Dock = DockStyle.Fill, Margin = new Padding(10) };
        _editeur.Dock = DockStyle.Fill;
        _editeur.ContenuModifie += (_, _) => MarquerModifie();
        carte.Controls.Add(_editeur);
        Panel corps = new() { Dock = DockStyle.Fill, Padding = new Padding(10) };
        corps.Controls.Add(carte);
        return corps;
    }

    private Control ConstruireBarreActions()
    {
        Panel barre = new() { Dock = DockStyle.Bottom, Height = 54, Padding = new Padding(10, 10, 10, 0) };
        FlowLayoutPanel fin = new() { Dock = DockStyle.Right, AutoSize = true, WrapContents = false, FlowDirection = FlowDirection.RightToLeft };
        BoutonMaterial fermer = BoutonsEcran.Fermer(this);
        BoutonMaterial enregistrer = new() { Text = "Enregistrer", Variante = VarianteBouton.Teinte };
        enregistrer.Click += (_, _) =>
        {
            if (Enregistrer()) Toast.Afficher(this, "Enregistrement effectué");
        };
        BoutonMaterial outils = new() { Text = "Outils", Variante = VarianteBouton.Contour };
        outils.Click += (_, _) => OutilsDocument.Menu(_editeur, this, () => _titre.Texte).Show(outils, new Point(0, outils.Height));
        fin.Controls.AddRange(new Control[] { fermer, enregistrer, outils });
        CancelButton = fermer;
        barre.Controls.Add(fin);
        return barre;
    }

    private void Charger()
    {
        if (_depot.TrouveParId(IdDocument) is not { } document)
        {
            MessageBox.Show($"Document ID {IdDocument} inconnu !", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            Close();
            return;
        }
        // The flag keeps change events raised by filling the title and editor from marking the
        // document modified. _modifie is reset afterwards whatever those events did.
        _chargementEnCours = true;
        Text = document.Titre;
        _titre.Texte = document.Titre;
        _editeur.Ruban = document.RubanComplet ? RubanHtml.Complet : RubanHtml.Simple;
        _editeur.Html = document.Valeur;
        _chargementEnCours = false;
        _modifie = false;
    }

    private void MarquerModifie()
    {
        if (!_chargementEnCours)
            _modifie = true;
    }

    /// <remarks>La case « Fenêtre libre » de la base n'est touchée que pour l'abandonner.</remarks>
    private bool Enregistrer(bool abandon = false)
    {
        // The row is read again so that only the title, the content and, on abandon, FenetreLibre
        // change. Every other field keeps its stored value.
        if (_depot.TrouveParId(IdDocument) is not { } document)
            return false;
        document.Titre = _titre.Texte;
        document.Valeur = _editeur.Html;
        if (abandon) document.FenetreLibre = false;
        _depot.Enregistrer(document);
        _modifie = false;
        Text = document.Titre;
        if (_notesDeposees.Count > 0)
        {
            // Dropped notes are concluded once their text is saved. Those returned are still
            // pending and are kept for the next save; the others leave the list. Three pending
            // with one returned leaves one.
            var restees = ConversionNotes.ConclureDansDocument(_notesDeposees, IdDocument, document.Valeur);
            _notesDeposees.RemoveAll(note => restees.All(restee => restee.IdNoteMobile != note.IdNoteMobile));
        }
        // An abandon raises FenetreLibreAbandonnee instead, from Abandonner.
        if (!abandon) Enregistre?.Invoke(this, EventArgs.Empty);
        return true;
    }

    private void EnregistrerSiModifie()
    {
        if (_modifie)
            Enregistrer();
    }

    /// <summary>Le document retourne dans la liste : enregistré hors fenêtre libre, puis la fenêtre se ferme.</summary>
    private void Abandonner()
    {
        // The document is saved even without a change, since FenetreLibre must be written as
        // false. After a successful save _modifie is false, so the close that follows does not
        // save again.
        Enregistrer(abandon: true);
        FenetreLibreAbandonnee?.Invoke(this, EventArgs.Empty);
        // La liste a pu fermer la fenêtre en se rechargeant.
        if (!IsDisposed) Close();
    }

    /// <summary>Ajoute le texte d'une note au document ; la note est conclue quand le document est enregistré.</summary>
    public void AjouterNote(NoteMobile note)
    {
        _editeur.Ajouter(Outils.TexteVersHtml(note.Texte));
        // Dropping the same note again appends its text again but keeps a single entry, the latest
        // object.
        _notesDeposees.RemoveAll(deja => deja.IdNoteMobile == note.IdNoteMobile);
        _notesDeposees.Add(note);
        // This is set by hand so the close saves the added text even if the editor raises no
        // change.
        _modifie = true;
        Activate();
    }
}

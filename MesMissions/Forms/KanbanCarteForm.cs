/*
 * Edits one kanban card in a dialog. On Load the stage and category lists are filled first, then
 * the card is read from the database or built new, and its values are selected in those lists.
 * Change handlers attached after loading set one dirty flag, which the closing handler checks
 * before offering to save. Appliquer validates, moves the card if its stage changed, saves it,
 * then creates, rewrites or deletes its linked reminder. The form ends with OK whenever the card
 * was saved.
 */
using System.Globalization;
using MesMissions.Controls;
using MesMissions.Core;
using MesMissions.Data;
using MesMissions.Models;
using MesMissions.Ui;
using MesMissions.Ui.Controls;

namespace MesMissions.Forms;

/// <summary>
/// La fiche d'une carte du kanban : titre (obligatoire), texte, date, intervenant, catégorie,
/// étape, et le rappel attaché à la carte (liaison « TODO », un seul par carte).
/// Une carte existante se relit en base avec son étape ; <c>listeNom</c> ne sert qu'à la
/// création, pour la ranger dans la colonne d'où elle est demandée.
/// </summary>
public class KanbanCarteForm : Form
{
    /// <summary>
    /// Link type under which the card's reminder is stored and looked up, together with the card
    /// id.
    /// </summary>
    private const string LiaisonRappel = "TODO";
    /// <summary>
    /// Height of one row of fields: the card section holds two rows and the reminder section one.
    /// </summary>
    private const int HauteurLigne = 60;

    /// <summary>
    /// Zero or less means a new card; it takes the saved id after the first Appliquer, so later
    /// saves update that card.
    /// </summary>
    private long _idTodo;
    private readonly string _listeNom;
    /// <summary>
    /// Working copy of the card, refreshed after a stage move; Appliquer overwrites only the fields
    /// the form shows before saving it.
    /// </summary>
    private Todo _todo = new();
    /// <summary>
    /// The reminder as last read or written, null when the card has none; EnregistrerRappel
    /// compares against it to skip unchanged rewrites.
    /// </summary>
    private Rappel? _rappel;
    /// <summary>
    /// Set by every change handler and cleared after a successful save; SurFermeture asks before
    /// closing while it is set.
    /// </summary>
    private bool _modificationEnCours;

    private readonly TodoRepository _depot = new();
    private readonly RappelRepository _depotRappels = new();

    private readonly ChampTexte _titre = new() { Libelle = "Titre", LongueurMax = 200 };
    private readonly ChampListe _etape = new() { Libelle = "Étape" };
    private readonly ChampListe _categorie = new() { Libelle = "Catégorie" };
    private readonly ChampDate _date = new() { Libelle = "Date" };
    private readonly CheckBox _dateAuto = new() { Text = "Date auto", AutoSize = true };
    private readonly ChampTexte _intervenant = new() { Libelle = "Intervenant" };
    private readonly CheckBox _rappelActif = new() { Text = "Me le rappeler", AutoSize = true };
    private readonly ChampDate _rappelDate = new() { Libelle = "Date du rappel" };
    private readonly ChampHeure _rappelHeure = new() { Libelle = "Heure" };
    private readonly HtmlEditor _texte = new();
    private readonly BoutonMaterial _historique = new() { Text = "Historique", Variante = VarianteBouton.Contour };

    /// <summary>Titre proposé à la création (une note convertie en carte).</summary>
    public string TitrePrerempli { get; set; } = "";

    /// <summary>Texte HTML proposé à la création.</summary>
    public string TextePrerempli { get; set; } = "";

    /// <summary>Identifiant de la carte en base (0 tant qu'elle n'est pas enregistrée).</summary>
    public long IdCarteEnregistree { get; private set; }

    public KanbanCarteForm(long idTodo, string listeNom)
    {
        _idTodo = idTodo;
        _listeNom = listeNom;
        Text = idTodo > 0 ? "Carte" : "Nouvelle carte";
        Width = 940;
        Height = 720;
        MinimumSize = new Size(820, 600);
        StartPosition = FormStartPosition.CenterParent;
        Controls.Add(ConstruireCorps());
        Controls.Add(ConstruireBarreActions());
        Theme.Appliquer(this);
        // Lists are filled before the card because ChargerCarte selects the stage and category by
        // code within them.
        Load += (_, _) =>
        {
            ChargerListes();
            ChargerCarte();
        };
        FormClosing += SurFermeture;
    }

    #region Construction

    /// <summary>
    /// Controls dock in reverse of this order: the card section takes the top, the reminder section
    /// sits under it, and the text fills what remains.
    /// </summary>
    private Control ConstruireCorps() => new Panel
    {
        Dock = DockStyle.Fill,
        Padding = new Padding(10),
        Controls = { ConstruireTexte(), ConstruireRappel(), ConstruireCarte() }
    };

    private Control ConstruireCarte()
    {
        var carte = NouvelleCarte("Carte", 2 * HauteurLigne);
        var ligneTitre = new Panel { Dock = DockStyle.Top, Height = HauteurLigne };
        _titre.SetBounds(0, 0, 600, 50);
        _intervenant.SetBounds(616, 0, 240, 50);
        ligneTitre.Controls.AddRange(new Control[] { _titre, _intervenant });

        var ligne = new Panel { Dock = DockStyle.Top, Height = HauteurLigne };
        _etape.SetBounds(0, 0, 220, 50);
        _categorie.SetBounds(236, 0, 220, 50);
        _date.SetBounds(472, 0, 180, 50);
        _dateAuto.Location = new Point(668, 24);
        ligne.Controls.AddRange(new Control[] { _etape, _categorie, _date, _dateAuto });

        // Added before the title row so that the title row docks above it.
        carte.Controls.Add(ligne);
        carte.Controls.Add(ligneTitre);
        return carte;
    }

    private Control ConstruireRappel()
    {
        var carte = NouvelleCarte("Rappel", HauteurLigne);
        var ligne = new Panel { Dock = DockStyle.Top, Height = HauteurLigne };
        _rappelActif.Location = new Point(0, 24);
        _rappelDate.SetBounds(180, 0, 180, 50);
        _rappelHeure.SetBounds(376, 0, 140, 50);
        ligne.Controls.AddRange(new Control[] { _rappelActif, _rappelDate, _rappelHeure });
        carte.Controls.Add(ligne);
        return carte;
    }

    private Control ConstruireTexte()
    {
        var carte = new Carte { Titre = "Texte", Dock = DockStyle.Fill };
        _texte.Dock = DockStyle.Fill;
        carte.Controls.Add(_texte);
        return carte;
    }

    private static Carte NouvelleCarte(string titre, int hauteurContenu) => new()
    {
        Titre = titre,
        Dock = DockStyle.Top,
        Height = Carte.Hauteur(titre, hauteurContenu)
    };

    private Control ConstruireBarreActions()
    {
        var valider = new BoutonMaterial { Text = "Valider", Variante = VarianteBouton.Rempli };
        var appliquer = new BoutonMaterial { Text = "Appliquer", Variante = VarianteBouton.Teinte };
        valider.Click += (_, _) => ValiderEtFermer();
        // Appliquer's success flag is passed to Toast.Enregistrement for the report; the form
        // stays open.
        appliquer.Click += (_, _) => Toast.Enregistrement(this, Appliquer());
        // Les passages de la carte d'une étape à l'autre, tracés par TodoRepository.
        _historique.Click += (_, _) => HistoriqueForm.OuvrirModale(TodoRepository.TableHistorique,
            TodoRepository.ColonneIdHistorique, _idTodo, TodoRepository.ColonneHistorique, this);
        return BoutonsEcran.BarreFiche(this, valider, appliquer, null, _historique);
    }

    #endregion

    #region Chargement

    private void ChargerListes()
    {
        // Stage codes are stage names, the same value kept in a card's ListeNom.
        _etape.Definir(new TodoEtapeRepository().ListerTout()
            .Select(etape => new ElementCombo(etape.Nom, etape.Libelle)).ToList());
        // The leading "0" entry is the no-category choice, matching a card whose IdTodoCategorie
        // is 0.
        List<ElementCombo> categories = [new ElementCombo("0", "<aucune>")];
        // Invariant formatting keeps these codes equal to the one built in ChargerCarte and
        // parsable in Appliquer.
        categories.AddRange(new TodoCategorieRepository().ListerTout().Select(categorie =>
            new ElementCombo(categorie.IdTodoCategorie.ToString(CultureInfo.InvariantCulture), categorie.Libelle)));
        _categorie.Definir(categories);
    }

    private void ChargerCarte()
    {
        if (_idTodo > 0)
        {
            // An unknown id closes the dialog with Cancel before any field is filled.
            if (_depot.TrouveParId(_idTodo) is not { } todo)
            {
                MessageBox.Show($"Carte ID {_idTodo} inconnue !", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                DialogResult = DialogResult.Cancel;
                Close();
                return;
            }
            _todo = todo;
            _rappel = _depotRappels.TrouverParLiaison(LiaisonRappel, _idTodo);
        }
        else
        {
            // A new card starts today, in the requested column, with any prefilled title and text.
            _todo = new Todo { ListeNom = _listeNom, Titre = TitrePrerempli, Texte = TextePrerempli, Date = DateTime.Today };
        }

        _titre.Texte = _todo.Titre;
        _texte.Html = _todo.Texte;
        // These setters raise no change events, and the handlers are attached only after loading,
        // so filling the fields does not mark the card as modified.
        _etape.SelectionnerSansEvenement(_todo.ListeNom);
        _categorie.SelectionnerSansEvenement(_todo.IdTodoCategorie.ToString(CultureInfo.InvariantCulture));
        _date.DefinirSansEvenement(_todo.Date);
        _dateAuto.Checked = _todo.DateAuto;
        _intervenant.Texte = _todo.Intervenant;

        _rappelActif.Checked = _rappel is not null;
        // Without a reminder, the fields still propose tomorrow at 09:00 (loaded on a Monday,
        // Tuesday 09:00), but stay disabled until the box is checked.
        var moment = _rappel?.RappelDh ?? DateTime.Today.AddDays(1).AddHours(9);
        _rappelDate.DefinirSansEvenement(moment.Date);
        _rappelHeure.DefinirSansEvenement(moment.TimeOfDay);
        AppliquerRappelActif();

        _historique.Enabled = _idTodo > 0;
        SuivreLesModifications();
        // Une carte préremplie (note convertie) n'est pas encore enregistrée : la fermer le demande.
        _modificationEnCours = _idTodo <= 0 && (TitrePrerempli.Length > 0 || TextePrerempli.Length > 0);
    }

    private void AppliquerRappelActif()
    {
        _rappelDate.Enabled = _rappelActif.Checked;
        _rappelHeure.Enabled = _rappelActif.Checked;
    }

    private void SuivreLesModifications()
    {
        void Modifie(object? _, EventArgs __) => _modificationEnCours = true;
        _titre.TexteModifie += Modifie;
        _intervenant.TexteModifie += Modifie;
        _texte.ContenuModifie += Modifie;
        _categorie.SelectionModifiee += Modifie;
        _date.DateModifiee += Modifie;
        _dateAuto.CheckedChanged += Modifie;
        _rappelDate.DateModifiee += Modifie;
        _rappelHeure.HeureModifiee += Modifie;
        _rappelActif.CheckedChanged += (_, _) =>
        {
            AppliquerRappelActif();
            _modificationEnCours = true;
        };
        // « Date auto » : un changement d'étape met la date au jour, comme un glisser sur le kanban.
        _etape.SelectionModifiee += (_, _) =>
        {
            // With Date auto checked, picking a different stage for a saved card sets the date to
            // today; a new card keeps its date.
            if (_dateAuto.Checked && _idTodo > 0 && _etape.Code != _todo.ListeNom)
                _date.DefinirSansEvenement(DateTime.Today);
            _modificationEnCours = true;
        };
    }

    #endregion

    #region Enregistrement

    /// <summary>
    /// Null when no reminder day is set; a missing time counts as midnight.
    /// </summary>
    private DateTime? MomentRappel() =>
        _rappelDate.Date is { } jour ? jour.Add(_rappelHeure.Heure ?? TimeSpan.Zero) : null;

    private bool Appliquer()
    {
        var saisie = new Todo
        {
            Titre = _titre.Texte.Trim(),
            ListeNom = _etape.Code,
        };
        var erreur = saisie.Valider();
        if (erreur.Length == 0 && _rappelActif.Checked && MomentRappel() is null)
            erreur = "La date du rappel est obligatoire.";
        if (erreur.Length > 0)
        {
            MessageBox.Show(erreur, "Erreur de saisie", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }

        // Changement d'étape d'une carte existante : elle passe en queue de sa nouvelle
        // colonne, les deux colonnes sont renumérotées et le passage est tracé.
        if (_idTodo > 0 && saisie.ListeNom != _todo.ListeNom)
        {
            // The card is then reread so the save below starts from the moved card rather than
            // from the values read on load; if it is not found, the old copy is kept.
            _depot.DeplacerDevant(_idTodo, saisie.ListeNom, 0);
            _todo = _depot.TrouveParId(_idTodo) ?? _todo;
        }

        _todo.Titre = saisie.Titre;
        _todo.ListeNom = saisie.ListeNom;
        _todo.Texte = _texte.Html;
        _todo.Date = _date.Date;
        _todo.DateAuto = _dateAuto.Checked;
        _todo.Intervenant = _intervenant.Texte.Trim();
        _todo.IdTodoCategorie = long.TryParse(_categorie.Code, out var idCategorie) ? idCategorie : 0;
        // For a new card this returns its new id, so from here on it counts as existing.
        _idTodo = _depot.Enregistrer(_todo);
        IdCarteEnregistree = _idTodo;
        Libelles.Vider(LiaisonRappel, _idTodo);
        // The reminder is written after the card so a new card already has an id for the link.
        EnregistrerRappel();

        _modificationEnCours = false;
        _historique.Enabled = true;
        Text = "Carte";
        return true;
    }

    /// <summary>
    /// Le rappel de la carte : créé, déplacé ou retiré. Il n'est réécrit que s'il a changé,
    /// car l'enregistrer le réarme (il redevient « non affiché »).
    /// </summary>
    private void EnregistrerRappel()
    {
        if (!_rappelActif.Checked)
        {
            // Unchecking deletes the stored reminder, if there was one.
            if (_rappel is not null) _depotRappels.SupprimerParLiaison(LiaisonRappel, _idTodo);
            _rappel = null;
            return;
        }
        // The message comes from the title, so renaming the card rewrites the reminder.
        var message = Outils.TexteVersHtml(_todo.Titre);
        var moment = MomentRappel();
        // Same moment and same message as the stored reminder: return without writing, leaving its
        // displayed state untouched.
        if (_rappel is not null && _rappel.RappelDh == moment && _rappel.Message == message) return;
        // A changed reminder keeps its type and delay; a new one is non-blocking with the default
        // delay.
        var rappel = new Rappel
        {
            LiaisonType = LiaisonRappel,
            LiaisonId = _idTodo,
            RappelDh = moment,
            Message = message,
            Type = _rappel?.Type ?? RappelTypes.NonBloquant,
            Delai = _rappel?.Delai ?? Rappel.DelaiParDefaut,
        };
        _depotRappels.EnregistrerPourLiaison(rappel);
        _rappel = rappel;
    }

    private void ValiderEtFermer()
    {
        if (!Appliquer())
            return;
        DialogResult = DialogResult.OK;
        Close();
    }

    private void SurFermeture(object? sender, FormClosingEventArgs e)
    {
        // Nothing to save, or closing after Valider: if Appliquer saved earlier (for example
        // Appliquer, then the close box), the result is still OK.
        if (!_modificationEnCours || DialogResult == DialogResult.OK)
        {
            if (IdCarteEnregistree > 0) DialogResult = DialogResult.OK;
            return;
        }
        switch (MessageBox.Show("Voulez-vous enregistrer les modifications effectuées ?", Text,
            MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question))
        {
            case DialogResult.Yes:
                // A failed validation cancels the close so the input can be corrected.
                if (Appliquer())
                    DialogResult = DialogResult.OK;
                else
                    e.Cancel = true;
                break;
            case DialogResult.No:
                // Discarding still returns OK when an earlier Appliquer saved the card.
                DialogResult = IdCarteEnregistree > 0 ? DialogResult.OK : DialogResult.Cancel;
                break;
            case DialogResult.Cancel:
                e.Cancel = true;
                break;
        }
    }

    #endregion
}

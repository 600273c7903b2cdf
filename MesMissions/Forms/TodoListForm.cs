using MesMissions.Data;
using MesMissions.Models;
using MesMissions.Ui;
using MesMissions.Ui.Controls;

namespace MesMissions.Forms;

/// Liste des tâches en Kanban : une colonne par étape paramétrée dans la table ETAPES_TODO ;
/// une carte porte le nom de son étape dans TODO.LISTE_NOM.
public class TodoListForm : Form
{
    #region Champs et constructeur

    private readonly TodoRepository _depot = new();
    private readonly TodoEtapeRepository _depotEtapes = new();
    private readonly TodoCategorieRepository _depotCategories = new();
    private readonly Kanban _kanban = new();
    private List<EtapeTodo> _etapes = [];

    public TodoListForm()
    {
        Text = "TODO liste";
        Width = 1180;
        Height = 760;
        MinimumSize = new Size(820, 520);
        StartPosition = FormStartPosition.CenterParent;

        // The filling board is added before the top toolbar so that the toolbar takes its strip
        // first and the board fills what is left.
        Controls.Add(ConstruireKanban());
        Controls.Add(ConstruireBarreOutils());
        Theme.Appliquer(this);
        _kanban.CarteActivee += (_, carte) => OuvrirCarte(carte.Id);
        _kanban.AjoutDemande += (_, liste) => NouvelleCarte(liste);
        _kanban.CarteDeplacee += (_, depot) => Deplacer(depot);
        _kanban.SuppressionDemandee += (_, carte) => Supprimer(carte);

        // Une note déposée sur une colonne devient une carte de cette étape. L'événement
        // global couvre aussi une conversion lancée ailleurs pendant que la liste est ouverte.
        _kanban.AccepteDepotExterne = donnees =>
            donnees is not null && donnees.GetDataPresent("MesMissions.NoteMobile");
        _kanban.DepotExterne += (_, depot) =>
        {
            var note = ConversionNotes.Note(depot.Donnees);
            // BeginInvoke runs the conversion only after the drop handler has returned, so the
            // drag operation is finished before the note is turned into a card.
            if (note is not null) BeginInvoke(() => ConvertirNote(note, depot.ListeDestination));
        };
        ConversionNotes.Convertie += SurNoteConvertie;
        // The event is global and outlives the form. Unsubscribing on close keeps it from reaching
        // a closed form.
        FormClosed += (_, _) => ConversionNotes.Convertie -= SurNoteConvertie;
        // Columns must exist before cards are placed by their ListeNom, so the steps load first.
        Load += (_, _) => { RechargerLesEtapes(); Recharger(); };
    }
    #endregion

    #region Barre d'outils, grille et listes contextuelles

    private Control ConstruireBarreOutils()
    {
        var panneau = new Panel { Dock = DockStyle.Top, Height = 58, Padding = new Padding(10, 10, 10, 0) };

        var actions = new FlowLayoutPanel { Dock = DockStyle.Left, AutoSize = true, WrapContents = false };
        var nouveau = new BoutonMaterial { Text = "Nouveau", Variante = VarianteBouton.Rempli };
        nouveau.Click += (_, _) => NouvelleCarte(PremiereEtape());
        var supprimer = new BoutonMaterial { Text = "Supprimer", Variante = VarianteBouton.Contour };
        supprimer.Click += (_, _) =>
        {
            if (_kanban.Selection is { } carte) Supprimer(carte);
        };
        var rafraichir = new BoutonMaterial { Text = "Rafraîchir", Variante = VarianteBouton.Contour };
        rafraichir.Click += (_, _) => Recharger();
        var reglages = new BoutonMaterial { Icone = Icone.Reglages, Variante = VarianteBouton.Contour };
        reglages.Click += (_, _) => Parametrer();
        new ToolTip().SetToolTip(reglages, "Étapes et catégories…");
        foreach (var bouton in new[] { nouveau, supprimer, rafraichir, reglages })
            bouton.Margin = new Padding(0, 0, 10, 0);
        actions.Controls.AddRange([nouveau, supprimer, rafraichir, reglages]);

        panneau.Controls.Add(actions);
        BoutonsEcran.AjouterADroite(panneau, this);
        return panneau;
    }

    private Control ConstruireKanban()
    {
        _kanban.Dock = DockStyle.Fill;
        _kanban.Padding = new Padding(10, 10, 10, 10);
        return _kanban;
    }

    /// Les colonnes se lisent dans la table ETAPES_TODO, avec leurs libellés.
    private void RechargerLesEtapes()
    {
        _etapes = _depotEtapes.ListerTout();
        _kanban.DefinirColonnes(_etapes.Select(etape => (etape.Nom, etape.Libelle)));
    }

    private void Recharger(long idASelectionner = 0)
    {
        // A zero id means "keep whatever is selected now", so a plain refresh leaves the same card
        // selected; it stays zero when nothing is selected.
        idASelectionner = idASelectionner == 0 ? _kanban.Selection?.Id ?? 0 : idASelectionner;
        var categories = _depotCategories.ListerTout()
            .ToDictionary(categorie => categorie.IdTodoCategorie);
        _kanban.DefinirCartes(_depot.Lister()
            .Where(todo => !todo.CarteInvisible)
            .Select(todo =>
            {
                // A card whose category is not found shows an empty label and colour instead of
                // failing.
                categories.TryGetValue(todo.IdTodoCategorie, out var categorie);
                // Deux premières lignes du texte HTML ; la carte complète s'ouvre au double-clic.
                return new CarteKanban(todo.IdTodoList, todo.Titre,
                    Core.Outils.HtmlVersTexteLignes(todo.Texte, 2), todo.Date, todo.Intervenant,
                    todo.ListeNom, categorie?.Libelle ?? "", categorie?.Couleur ?? "");
            }));
        if (idASelectionner > 0) _kanban.Selectionner(idASelectionner);
    }

    /// <summary>
    /// With no steps this is empty, and NouvelleCarte turns that into a message.
    /// </summary>
    private string PremiereEtape() => _etapes.Count > 0 ? _etapes[0].Nom : "";
    #endregion

    #region Paramétrage

    /// Étapes et catégories : les colonnes sont rechargées si quelque chose a changé.
    private void Parametrer()
    {
        using var parametrage = new TodoParametrageForm(OngletTodoParametrage.Etapes);
        parametrage.ShowDialog(this);
        if (!parametrage.QuelqueChoseAChange) return;
        // Steps before cards, for the same reason as at load.
        RechargerLesEtapes();
        Recharger();
    }
    #endregion

    #region Cartes

    private void NouvelleCarte(string listeNom)
    {
        if (listeNom.Length == 0)
        {
            // Rien à quoi accrocher la carte — plutôt que d'en créer une en silence.
            MessageBox.Show("Aucune étape n'est définie.\n\nOuvrez le paramétrage pour en créer une.",
                Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // Id 0 opens the card form in creation mode; the saved id is then selected after reload.
        using var carte = new KanbanCarteForm(0, listeNom);
        if (carte.ShowDialog(this) == DialogResult.OK) Recharger(carte.IdCarteEnregistree);
    }

    private void OuvrirCarte(long idTodo)
    {
        // Ids of zero or below are ignored, so no empty creation form is opened.
        if (idTodo <= 0) return;
        using var carte = new KanbanCarteForm(idTodo, "Liste_AFaire");
        if (carte.ShowDialog(this) == DialogResult.OK) Recharger(idTodo);
    }

    /// La carte créée depuis la note apparaît aussitôt, sélectionnée.
    private void ConvertirNote(NoteMobile note, string etape)
    {
        var idCree = ConversionNotes.VersCarte(this, note, etape);
        // Only a positive id means a card was created; otherwise nothing is reloaded.
        if (idCree > 0) Recharger(idCree);
    }

    private void SurNoteConvertie(object? expediteur, NoteMobile note)
    {
        // A conversion signalled while the form is being torn down must not touch disposed
        // controls.
        if (IsDisposed) return;
        Recharger();
    }

    /// Dépose : changement d'étape puis rang choisi parmi les autres cartes de la cible.
    private void Deplacer(DepotKanban depot)
    {
        _depot.DeplacerDevant(depot.Carte.Id, depot.ListeDestination, depot.IdDevant);
        Recharger(depot.Carte.Id);
    }

    /// Les rappels rattachés à la carte sont effacés avec
    /// elle : un rappel dont le lien ne pointe plus rien ne se déclencherait jamais.
    private void Supprimer(CarteKanban carte)
    {
        if (MessageBox.Show("Supprimer la carte « " + carte.Titre + " » ?",
                Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        new RappelRepository().SupprimerParLiaison("TODO", carte.Id);
        _depot.Supprimer(carte.Id);
        Recharger();
    }
    #endregion
}

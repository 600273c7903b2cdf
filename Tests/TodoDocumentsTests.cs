using System.Security.Cryptography;
using MesMissions.Controls;
using MesMissions.Core;
using MesMissions.Data;
using MesMissions.Forms;
using MesMissions.Models;
using MesMissions.Ui.Controls;

namespace MesMissions.Tests;

/// <summary>La todo liste (kanban, étapes du tableau de bord), les rappels et les documents généraux.</summary>
public sealed class TodoDocumentsTests : BaseDeTest
{
    private readonly TodoRepository _todos = new();

    /// <summary>
    /// Creates a card in the given list and returns its id.
    /// </summary>
    private long Carte(string titre, string liste) =>
        _todos.Enregistrer(new Todo { Titre = titre, ListeNom = liste, DateAuto = false });

    /// <summary>
    /// Returns the titles of one list, ordered by their position.
    /// </summary>
    private List<string> Titres(string liste) =>
        _todos.Lister().Where(todo => todo.ListeNom == liste).OrderBy(todo => todo.Indice).Select(todo => todo.Titre).ToList();

    /// <summary>Le kanban, pour y glisser une carte à la souris.</summary>
    private sealed class KanbanTeste : Kanban
    {
        /// <summary>
        /// Simulates a press, a single move and a release through the control's protected mouse
        /// handlers.
        /// </summary>
        public void Glisser(Point depart, Point arrivee)
        {
            OnMouseDown(new MouseEventArgs(MouseButtons.Left, 1, depart.X, depart.Y, 0));
            OnMouseMove(new MouseEventArgs(MouseButtons.Left, 0, arrivee.X, arrivee.Y, 0));
            OnMouseUp(new MouseEventArgs(MouseButtons.Left, 1, arrivee.X, arrivee.Y, 0));
        }
    }

    [Fact]
    public void Une_carte_glissee_sur_le_kanban_change_d_etape_et_prend_sa_place()
    {
        Carte("A1", ListesTodo.AFaire);
        Carte("A2", ListesTodo.AFaire);
        long a3 = Carte("A3", ListesTodo.AFaire);
        Carte("B1", ListesTodo.EnCours);
        Carte("B2", ListesTodo.EnCours);

        // CreateControl gives the kanban its handle before columns and cards are set.
        using var kanban = new KanbanTeste { Size = new Size(1000, 600) };
        kanban.CreateControl();
        kanban.DefinirColonnes(new TodoEtapeRepository().ListerTout().Select(etape => (etape.Nom, etape.Libelle)));
        kanban.DefinirCartes(_todos.Lister().Select(todo =>
            new CarteKanban(todo.IdTodoList, todo.Titre, "", todo.Date, "", todo.ListeNom, "", "")));
        var depots = new List<DepotKanban>();
        // Each drop is recorded and saved the same way the screen would save it.
        kanban.CarteDeplacee += (_, depot) =>
        {
            depots.Add(depot);
            _todos.DeplacerDevant(depot.Carte.Id, depot.ListeDestination, depot.IdDevant);
        };

        // Colonnes de 270 px tous les 282 px ; cartes de 92 px tous les 100 px sous un en-tête de 44 px.
        kanban.Glisser(new Point(135, 44 + 200 + 40), new Point(282 + 135, 150));   // A3 entre B1 et B2
        kanban.Glisser(new Point(135, 44 + 40), new Point(135, 44 + 48));           // A1 lâchée à sa place

        // Only one event was raised: the A1 drop at its own place produced none.
        var depotA3 = Assert.Single(depots);
        // Indice 2 is the second position, counted from 1.
        Assert.Equal((a3, ListesTodo.EnCours, 2), (depotA3.Carte.Id, depotA3.ListeDestination, depotA3.Indice));
        Assert.Equal(["B1", "A3", "B2"], Titres(ListesTodo.EnCours));
        Assert.Equal(["A1", "A2"], Titres(ListesTodo.AFaire));
        // The remaining To-do cards are renumbered 1 and 2 once A3 has left.
        Assert.Equal([1, 2], _todos.Lister().Where(t => t.ListeNom == ListesTodo.AFaire).Select(t => t.Indice).OrderBy(i => i));
        // The history records the label of the card's new step.
        Assert.Equal("En cours", new HistoriqueRepository().Lister(TodoRepository.TableHistorique,
            TodoRepository.ColonneIdHistorique, a3, TodoRepository.ColonneHistorique)[0].Valeur);
    }

    [Fact]
    public void Le_tableau_de_bord_compte_les_etapes_choisies_deux_au_plus()
    {
        var etapes = new TodoEtapeRepository();
        var tableau = new TableauBordRepository();
        Carte("a", ListesTodo.AFaire);
        Carte("b", ListesTodo.EnCours);
        Carte("c", ListesTodo.EnCours);

        // By default only the To-do step is shown.
        Assert.Equal([ListesTodo.AFaire], etapes.EtapesTableauBord().Select(etape => etape.Nom));

        Assert.True(etapes.DefinirEtapesTableauBord([ListesTodo.Termine, ListesTodo.EnCours]));
        // The steps come back in step order, whatever order they were given in, each with its card
        // count.
        Assert.Equal([(ListesTodo.EnCours, 2), (ListesTodo.Termine, 0)],
            etapes.EtapesTableauBord().Select(etape => (etape.Nom, tableau.CompterTodo(etape.Nom))));

        // Three steps are refused and the previous two are kept.
        Assert.False(etapes.DefinirEtapesTableauBord([ListesTodo.AFaire, ListesTodo.EnCours, ListesTodo.Termine]));
        Assert.Equal(2, etapes.EtapesTableauBord().Count);

        // Tout décoché : aucune étape, sans revenir à celles par défaut.
        Assert.True(etapes.DefinirEtapesTableauBord([]));
        Assert.Empty(etapes.EtapesTableauBord());
    }

    [Fact]
    public void Un_rappel_se_reveille_a_son_heure_d_alerte_une_fois_puis_apres_un_report()
    {
        var rappels = new RappelRepository();
        var echeance = new DateTime(2030, 3, 4, 14, 0, 0);
        // MIN:30 makes the alert fire 30 minutes before the due time.
        long id = rappels.Enregistrer(new Rappel { RappelDh = echeance, Delai = "MIN:30", Message = "Appeler", Type = RappelTypes.Bloquant });

        Assert.Empty(rappels.AReveiller(echeance.AddMinutes(-31)));
        Assert.Equal([id], rappels.AReveiller(echeance.AddMinutes(-30)).Select(r => r.IdRappel));
        // A reminder not yet shown still wakes after its due time.
        Assert.Equal([id], rappels.AReveiller(echeance.AddHours(1)).Select(r => r.IdRappel));

        rappels.MarquerAffiche(id);
        Assert.Empty(rappels.AReveiller(echeance.AddHours(1)));

        var avant = DateTime.Now;
        rappels.Repousser(id, "MIN:10", RappelTypes.Bloquant);
        // Repousser sets the next alert ten minutes after now; the extra two seconds cover the
        // time between avant and the call.
        Assert.Empty(rappels.AReveiller(avant.AddMinutes(9)));
        Assert.Equal([id], rappels.AReveiller(avant.AddMinutes(10).AddSeconds(2)).Select(r => r.IdRappel));
    }

    [Fact]
    public void Un_rappel_de_carte_est_unique_et_part_avec_la_carte()
    {
        var rappels = new RappelRepository();
        long idCarte = Carte("Relancer", ListesTodo.AFaire);
        rappels.EnregistrerPourLiaison(new Rappel { LiaisonType = "TODO", LiaisonId = idCarte, RappelDh = new DateTime(2030, 1, 1, 9, 0, 0) });
        rappels.EnregistrerPourLiaison(new Rappel { LiaisonType = "TODO", LiaisonId = idCarte, RappelDh = new DateTime(2030, 1, 2, 9, 0, 0) });

        // The second reminder for the same card replaces the first, so the card keeps only one.
        Assert.Equal(new DateTime(2030, 1, 2, 9, 0, 0), Assert.Single(rappels.Lister()).RappelDh);

        rappels.SupprimerParLiaison("TODO", idCarte);
        _todos.Supprimer(idCarte);
        // No reminder is left once the card and its reminders are deleted.
        Assert.Empty(rappels.Lister());
    }

    [Fact]
    public void Un_document_protege_se_relit_avec_le_code_et_pas_avec_un_autre()
    {
        const string page = "<p>Réunion d'été : « ça avance » — 12 €</p>";
        var octets = DocumentProtege.Proteger(page, Code);

        Assert.True(DocumentProtege.EstProtege(octets));
        // The protected bytes do not contain the text in readable form.
        Assert.DoesNotContain("Réunion", System.Text.Encoding.UTF8.GetString(octets));
        Assert.Equal(page, DocumentProtege.Lire(octets, Code));
        // A wrong code fails with a cryptographic exception; ThrowsAny also accepts derived types.
        Assert.ThrowsAny<CryptographicException>(() => DocumentProtege.Lire(octets, "autre-code"));
        // Bytes cut down to 30 also fail to decrypt.
        Assert.ThrowsAny<CryptographicException>(() => DocumentProtege.Lire([.. octets.Take(30)], Code));
    }

    [Fact]
    public void Un_document_exporte_en_html_ou_sauve_protege_se_reimporte_dans_l_editeur()
    {
        const string html = "<p>Réunion d'été à Sète</p><p><a href=\"https://exemple.fr/écoles\">lien</a></p>";
        var pageHtml = Path.Combine(Dossier, "Réunion.html");
        OutilsDocument.EcrireVers(pageHtml, html, "Réunion");
        var sauvegarde = Path.Combine(Dossier, "Réunion.mmdoc");
        // The saved file holds the full standalone page, protected with the test's code.
        File.WriteAllBytes(sauvegarde, DocumentProtege.Proteger(OutilsDocument.PageAutonome(html, "Réunion"), Code));

        foreach (var chemin in new[] { pageHtml, sauvegarde })
        {
            using var editeur = new HtmlEditor();
            OutilsDocument.Importer(editeur, chemin);
            Assert.Contains("Réunion d'été à Sète", editeur.Html);
            Assert.DoesNotContain("<title>", editeur.Html);
            // Both files import the same body without the page's title. The link with accents is
            // still found by the http;ftp scheme filter.
            Assert.Equal(["https://exemple.fr/écoles"], Outils.LiensHtml(editeur.Html, "http;ftp"));
        }

        using var texte = new HtmlEditor();
        var brouillon = Path.Combine(Dossier, "brouillon.txt");
        File.WriteAllText(brouillon, "Été <b> & co\nligne 2");
        OutilsDocument.Importer(texte, brouillon);
        // Plain text is escaped, and its first line becomes a paragraph.
        Assert.Contains("<p>Été &lt;b&gt; &amp; co</p>", texte.Html);

        Database.CodeAcces = "autre-code";
        using var autre = new HtmlEditor();
        // Under another access code the protected file cannot be read, and the editor is left
        // empty.
        Assert.ThrowsAny<CryptographicException>(() => OutilsDocument.Importer(autre, sauvegarde));
        Assert.Equal("", autre.Html);
    }

    [Fact]
    public void Les_documents_se_rangent_par_categorie_et_une_categorie_supprimee_les_laisse_sans_categorie()
    {
        var categories = new DocCategorieRepository();
        var documents = new DocumentRepository();
        long clients = categories.Enregistrer(new DocCategorie { Libelle = "Clients" });
        long notes = categories.Enregistrer(new DocCategorie { Libelle = "Notes" });
        documents.Enregistrer(new Document { Titre = "Note 1", IdDocCategorie = notes, Ordre = 1 });
        documents.Enregistrer(new Document { Titre = "Client B", IdDocCategorie = clients, Ordre = 2 });
        documents.Enregistrer(new Document { Titre = "Client A", IdDocCategorie = clients, Ordre = 1 });

        Assert.Equal(["Clients", "Notes"], categories.ListerTout().Select(categorie => categorie.Libelle));
        Assert.Equal([(clients, "Client A"), (clients, "Client B"), (notes, "Note 1")],
            documents.ListerTout().Select(document => (document.IdDocCategorie, document.Titre)));
        // The label check ignores case: "clients" matches "Clients".
        Assert.True(categories.LibelleExiste("clients"));

        categories.Supprimer(clients);

        Assert.Equal(0, categories.CompterDocuments(clients));
        // The category's documents remain, with category id 0, and the total stays at three.
        Assert.Equal(["Client A", "Client B"],
            documents.ListerTout().Where(document => document.IdDocCategorie == 0).Select(document => document.Titre));
        Assert.Equal(3, documents.Compter());
    }
}

using MesMissions.Core;
using MesMissions.Models;
using Microsoft.Data.Sqlite;

namespace MesMissions.Data;

/// <summary>
/// Accès à la table TODO_LIST. La liste d'un todo s'appelle LISTE_NOM : elle
/// renvoie au référentiel des étapes, dont le libellé sert à l'historique.
/// Dans une liste, les cartes sont rangées par INDICE, à partir de 1.
/// </summary>
public class TodoRepository
{
  /// <summary>
  /// Column order is tied to the ordinals read in LireLigne (0 to 14). Reordering, inserting or
  /// removing a column here shifts every field read there.
  /// </summary>
  private const string Colonnes = "IDTODO_LIST, TITRE, TEXTE, DATE, INDICE, LISTE_NOM, INTERVENANT, FENETRE_INTERNE, CARTE_INVISIBLE, COULEUR_FOND, COULEUR_TEXTE, CREATION_DH, MODIF_DH, IDTODO_CATEGORIE, DATE_AUTO";

  /// <summary>Tous les todos, groupés par liste puis indice.</summary>
  public List<Todo> Lister()
  {
    using SqliteConnection connexion = Database.OuvreConnexion();
    using SqliteCommand commande = new($"SELECT {Colonnes} FROM TODO_LIST ORDER BY LISTE_NOM, INDICE, IDTODO_LIST", connexion);
    List<Todo> todos = [];
    using SqliteDataReader lecteur = commande.ExecuteReader();
    while (lecteur.Read())
    {
      todos.Add(LireLigne(lecteur));
    }
    return todos;
  }

  /// <summary>Le todo d'identifiant donné, ou null s'il a disparu.</summary>
  public Todo? TrouveParId(long idTodo)
  {
    using SqliteConnection connexion = Database.OuvreConnexion();
    using SqliteCommand commande = new($"SELECT {Colonnes} FROM TODO_LIST WHERE IDTODO_LIST = @id", connexion);
    commande.Parameters.AddWithValue("@id", idTodo);
    using SqliteDataReader lecteur = commande.ExecuteReader();
    return lecteur.Read() ? LireLigne(lecteur) : null;
  }

  /// <summary>Le nombre de todos, tous ou d'une étape (LISTE_NOM) donnée.</summary>
  public int Compter(string listeNom = "")
  {
    using SqliteConnection connexion = Database.OuvreConnexion();
    string sql = "SELECT COUNT(*) FROM TODO_LIST";
    if (listeNom.Length > 0)
    {
      sql += " WHERE LISTE_NOM = @liste";
    }
    using SqliteCommand commande = new(sql, connexion);
    if (listeNom.Length > 0)
    {
      commande.Parameters.AddWithValue("@liste", listeNom);
    }
    // COUNT(*) comes back from SQLite as a 64-bit integer, hence the conversion rather than a cast
    // to int.
    return Convert.ToInt32(commande.ExecuteScalar());
  }

  /// <summary>Le nombre de todos par étape, en une seule requête.</summary>
  public Dictionary<string, int> CompterParEtape()
  {
    // A NULL LISTE_NOM is counted under the empty key, which EtapesUtilisees then drops.
    Dictionary<string, int> compteurs = new(StringComparer.Ordinal);
    using SqliteConnection connexion = Database.OuvreConnexion();
    using SqliteCommand commande = new("SELECT LISTE_NOM, COUNT(*) FROM TODO_LIST GROUP BY LISTE_NOM", connexion);
    using SqliteDataReader lecteur = commande.ExecuteReader();
    while (lecteur.Read())
    {
      compteurs[lecteur.IsDBNull(0) ? "" : lecteur.GetString(0)] = lecteur.GetInt32(1);
    }
    return compteurs;
  }

  /// <summary>Les étapes (LISTE_NOM) qui ont au moins un todo.</summary>
  public List<string> EtapesUtilisees() => CompterParEtape().Keys.Where(nom => nom.Length > 0).ToList();

  /// <summary>
  /// Enregistre un todo : création si IDTODO_LIST est à 0, sinon mise à jour.
  /// À la création, un indice absent devient le prochain indice libre de la
  /// liste. Un changement d'étape est tracé dans l'historique.
  /// </summary>
  public long Enregistrer(Todo todo)
  {
    using SqliteConnection connexion = Database.OuvreConnexion();
    bool creation = todo.IdTodoList <= 0;
    // L'étape d'avant, pour tracer un changement de colonne.
    string ancienneListe = creation ? "" : ListeDe(connexion, null, todo.IdTodoList);
    if (creation)
    {
      todo.CreationDh = DateTime.Now;
      if (todo.Indice <= 0)
      {
        // A provided positive Indice is kept as is. Only zero or negative values take the next
        // free index, for example 6 when the list holds 1, 2 and 5.
        todo.Indice = ProchainIndice(connexion, todo.ListeNom);
      }
    }
    else
    {
      todo.ModifDh = DateTime.Now;
    }
    using SqliteCommand commande = new(creation
      ? "INSERT INTO TODO_LIST (TITRE, TEXTE, DATE, INDICE, LISTE_NOM, INTERVENANT, FENETRE_INTERNE, CARTE_INVISIBLE, COULEUR_FOND, COULEUR_TEXTE, CREATION_DH, IDTODO_CATEGORIE, DATE_AUTO) VALUES (@titre, @texte, @date, @indice, @liste, @intervenant, @fenetre, @invisible, @fond, @couleurTexte, @dh, @categorie, @dateAuto); SELECT last_insert_rowid();"
      : "UPDATE TODO_LIST SET TITRE = @titre, TEXTE = @texte, DATE = @date, INDICE = @indice, LISTE_NOM = @liste, INTERVENANT = @intervenant, FENETRE_INTERNE = @fenetre, CARTE_INVISIBLE = @invisible, COULEUR_FOND = @fond, COULEUR_TEXTE = @couleurTexte, IDTODO_CATEGORIE = @categorie, DATE_AUTO = @dateAuto, MODIF_DH = @dh WHERE IDTODO_LIST = @id",
      connexion);
    commande.Parameters.AddWithValue("@titre", todo.Titre);
    commande.Parameters.AddWithValue("@texte", todo.Texte);
    // Dates are stored as yyyy-MM-dd text, the same format Placer writes. A null date is stored as
    // NULL, which LireDate reads back as null.
    commande.Parameters.AddWithValue("@date", (object?)todo.Date?.ToString("yyyy-MM-dd") ?? DBNull.Value);
    commande.Parameters.AddWithValue("@indice", todo.Indice);
    commande.Parameters.AddWithValue("@liste", todo.ListeNom);
    commande.Parameters.AddWithValue("@intervenant", todo.Intervenant);
    commande.Parameters.AddWithValue("@fenetre", todo.FenetreInterne);
    commande.Parameters.AddWithValue("@invisible", todo.CarteInvisible ? 1 : 0);
    commande.Parameters.AddWithValue("@fond", todo.CouleurFond);
    commande.Parameters.AddWithValue("@couleurTexte", todo.CouleurTexte);
    commande.Parameters.AddWithValue("@categorie", todo.IdTodoCategorie);
    commande.Parameters.AddWithValue("@dateAuto", todo.DateAuto ? 1 : 0);
    // The one @dh parameter fills CREATION_DH on insert and MODIF_DH on update.
    commande.Parameters.AddWithValue("@dh", creation ? todo.CreationDh : todo.ModifDh);
    if (creation)
    {
      // last_insert_rowid() comes back as a 64-bit integer, so the direct cast to long holds.
      todo.IdTodoList = (long)commande.ExecuteScalar()!;
    }
    else
    {
      // Only the UPDATE statement has @id, so it is added in this branch alone.
      commande.Parameters.AddWithValue("@id", todo.IdTodoList);
      commande.ExecuteNonQuery();
    }
    if (ancienneListe != todo.ListeNom)
    {
      TracerEtape(todo.IdTodoList, todo.ListeNom);
    }
    return todo.IdTodoList;
  }

  /// <summary>Trace, dans l'historique, qu'un todo arrive dans une nouvelle étape.</summary>
  private void TracerEtape(long idTodo, string listeNom) =>
    _historique.Ajouter(TableHistorique, ColonneIdHistorique, idTodo, ColonneHistorique, LibelleEtape(listeNom));

  /// <summary>Le libellé affiché pour une étape du workflow (le vide = sans étape).</summary>
  private static string LibelleEtape(string listeNom)
  {
    // Every call loads the whole stage list. An unknown name is shown as is, and an empty name as
    // "(sans étape)".
    string etape = new TodoEtapeRepository().ListerTout().FirstOrDefault(etape => etape.Nom == listeNom)?.Libelle
      ?? (listeNom.Length > 0 ? listeNom : "(sans étape)");
    return etape;
  }

  // L'historique des mouvements d'un todo.
  public const string TableHistorique = "TODO_LIST";
  public const string ColonneIdHistorique = "IDTODO_LIST";
  public const string ColonneHistorique = "LISTE_NOM";

  private readonly HistoriqueRepository _historique = new();

  /// <summary>
  /// Déplace une carte vers la liste (étape) et l'indice donnés — la liste
  /// d'arrivée est renumérotée à partir de 1. La liste d'origine est
  /// renumérotée si la carte a changé d'étape.
  /// </summary>
  public void Deplacer(long idTodo, string listeDestination, int indiceDestination)
  {
    // Converts the 1-based indiceDestination to a 0-based position among the other cards. Zero or
    // negative means the head, and too large means the tail. For example, indice 10 among 3 other
    // cards gives position 3, the tail.
    Placer(idTodo, listeDestination, colonne => Math.Clamp(indiceDestination - 1, 0, colonne.Count));
  }

  /// <summary>
  /// Place une carte juste devant une autre (ou en queue de liste si l'autre est
  /// absente), en un seul déplacement.
  /// </summary>
  public void DeplacerDevant(long idTodo, string listeDestination, long idDevant)
  {
    Placer(idTodo, listeDestination, colonne =>
    {
      // The moved card has already been removed from colonne. If idDevant is the card itself or is
      // absent from the list, the card goes to the tail.
      int rang = colonne.IndexOf(idDevant);
      return rang >= 0 ? rang : colonne.Count;
    });
  }

  /// <summary>
  /// Pose une carte dans la liste destination, à la position que choisit
  /// <paramref name="place"/> parmi les autres cartes (sans la carte elle-même),
  /// puis renumérote les deux listes et trace le changement d'étape.
  /// </summary>
  private void Placer(long idTodo, string listeDestination, Func<List<long>, int> place)
  {
    using SqliteConnection connexion = Database.OuvreConnexion();
    using SqliteTransaction transaction = connexion.BeginTransaction();
    // Read inside the transaction, before the UPDATE overwrites LISTE_NOM.
    string ancienneListe = ListeDe(connexion, transaction, idTodo);
    bool etapeChange = ancienneListe != listeDestination;
    // Quand « Date auto » est coché, un changement d'étape met la date au
    // jour du déplacement, dans le même UPDATE.
    bool dateFixeParVerrou = etapeChange && DateAutoDe(connexion, transaction, idTodo);

    using SqliteCommand update = new(
      "UPDATE TODO_LIST SET LISTE_NOM = @liste, MODIF_DH = @dh"
      + (dateFixeParVerrou ? ", DATE = @date" : "")
      + " WHERE IDTODO_LIST = @id",
      connexion, transaction);
    update.Parameters.AddWithValue("@liste", listeDestination);
    update.Parameters.AddWithValue("@dh", DateTime.Now);
    update.Parameters.AddWithValue("@id", idTodo);
    if (dateFixeParVerrou)
    {
      update.Parameters.AddWithValue("@date", DateTime.Today.ToString("yyyy-MM-dd"));
    }
    update.ExecuteNonQuery();

    // Read after the UPDATE, so the moved card is already in this list. It is pulled out and
    // reinserted at the chosen rank. The clamp bounds whatever place returns.
    List<long> colonne = IdsDe(connexion, transaction, listeDestination);
    colonne.Remove(idTodo);
    colonne.Insert(Math.Clamp(place(colonne), 0, colonne.Count), idTodo);
    // Rewrites the whole destination list as 1..n, which also covers a move within the same list.
    Numeroter(connexion, transaction, colonne);
    // The source list is renumbered only when it differs from the destination and is not empty.
    // Cards with an empty list name are not renumbered here.
    if (ancienneListe.Length > 0 && etapeChange)
    {
      Renumeroter(connexion, transaction, ancienneListe);
    }
    transaction.Commit();
    // The history is written only after a successful commit. If tracing fails, the move stays
    // committed.
    if (etapeChange)
    {
      TracerEtape(idTodo, listeDestination);
    }
  }

  /// <summary>Les identifiants d'une liste, dans l'ordre des indices.</summary>
  private static List<long> IdsDe(SqliteConnection connexion, SqliteTransaction transaction, string listeNom)
  {
    List<long> ids = [];
    using SqliteCommand commande = new("SELECT IDTODO_LIST FROM TODO_LIST WHERE LISTE_NOM = @liste ORDER BY INDICE, IDTODO_LIST", connexion, transaction);
    commande.Parameters.AddWithValue("@liste", listeNom);
    using SqliteDataReader lecteur = commande.ExecuteReader();
    while (lecteur.Read())
    {
      ids.Add(lecteur.GetInt64(0));
    }
    return ids;
  }

  /// <summary>Réécrit les indices d'une liste dans l'ordre d'un tableau, à partir de 1.</summary>
  private static void Numeroter(SqliteConnection connexion, SqliteTransaction transaction, List<long> ids)
  {
    for (int position = 0; position < ids.Count; position++)
    {
      using SqliteCommand commande = new("UPDATE TODO_LIST SET INDICE = @indice WHERE IDTODO_LIST = @id", connexion, transaction);
      commande.Parameters.AddWithValue("@indice", position + 1);
      commande.Parameters.AddWithValue("@id", ids[position]);
      commande.ExecuteNonQuery();
    }
  }

  public void Supprimer(long idTodo)
  {
    using SqliteConnection connexion = Database.OuvreConnexion();
    using SqliteTransaction transaction = connexion.BeginTransaction();
    // Read before the DELETE, because once the row is gone its list name can no longer be found.
    string listeNom = ListeDe(connexion, transaction, idTodo);
    using SqliteCommand commande = new("DELETE FROM TODO_LIST WHERE IDTODO_LIST = @id", connexion, transaction);
    commande.Parameters.AddWithValue("@id", idTodo);
    commande.ExecuteNonQuery();
    // La liste d'origine est renumérotée après la suppression.
    if (listeNom.Length > 0)
    {
      Renumeroter(connexion, transaction, listeNom);
    }
    transaction.Commit();
  }

  private static bool DateAutoDe(SqliteConnection connexion, SqliteTransaction transaction, long idTodo)
  {
    using SqliteCommand commande = new("SELECT DATE_AUTO FROM TODO_LIST WHERE IDTODO_LIST = @id", connexion, transaction);
    commande.Parameters.AddWithValue("@id", idTodo);
    object? valeur = commande.ExecuteScalar();
    // A missing row (null) or a NULL column (DBNull) counts as false. Any non-zero integer counts
    // as true.
    return valeur is not (null or DBNull) && Convert.ToInt64(valeur) != 0;
  }

  private static string ListeDe(SqliteConnection connexion, SqliteTransaction? transaction, long idTodo)
  {
    using SqliteCommand commande = new("SELECT LISTE_NOM FROM TODO_LIST WHERE IDTODO_LIST = @id", connexion, transaction);
    commande.Parameters.AddWithValue("@id", idTodo);
    // A missing row (null) and a NULL LISTE_NOM (DBNull) both become an empty string. The
    // transaction may be null, as in Enregistrer.
    return commande.ExecuteScalar() as string ?? "";
  }

  /// <summary>Le prochain indice libre d'une liste (un de plus que le plus grand en place).</summary>
  private static int ProchainIndice(SqliteConnection connexion, string listeNom)
  {
    using SqliteCommand commande = new("SELECT COALESCE(MAX(INDICE), 0) + 1 FROM TODO_LIST WHERE LISTE_NOM = @liste", connexion);
    commande.Parameters.AddWithValue("@liste", listeNom);
    return Convert.ToInt32(commande.ExecuteScalar());
  }

  /// <summary>
  /// Renumérote les cartes d'une liste à partir de 1, dans l'ordre des indices,
  /// avec, à égalité d'indice, la carte prioritaire en tête.
  /// </summary>
  private static void Renumeroter(SqliteConnection connexion, SqliteTransaction transaction, string listeNom, long idPrioritaire = 0)
  {
    List<long> ids = [];
    // Among cards with equal indices, the priority card comes first, then the lower id. For
    // example, A(1), B(2), C(2, priority) and D(4) become A=1, C=2, B=3, D=4.
    using (SqliteCommand lister = new(
      "SELECT IDTODO_LIST FROM TODO_LIST WHERE LISTE_NOM = @liste ORDER BY INDICE, CASE WHEN IDTODO_LIST = @prioritaire THEN 0 ELSE 1 END, IDTODO_LIST",
      connexion, transaction))
    {
      lister.Parameters.AddWithValue("@liste", listeNom);
      lister.Parameters.AddWithValue("@prioritaire", idPrioritaire);
      using SqliteDataReader lecteur = lister.ExecuteReader();
      while (lecteur.Read())
      {
        ids.Add(lecteur.GetInt64(0));
      }
    }
    for (int position = 0; position < ids.Count; position++)
    {
      using SqliteCommand mettreAJour = new("UPDATE TODO_LIST SET INDICE = @indice WHERE IDTODO_LIST = @id", connexion, transaction);
      mettreAJour.Parameters.AddWithValue("@indice", position + 1);
      mettreAJour.Parameters.AddWithValue("@id", ids[position]);
      mettreAJour.ExecuteNonQuery();
    }
  }

  /// <summary>
  /// CreationDh is read with no NULL check, so every row must have CREATION_DH set.
  /// </summary>
  private static Todo LireLigne(SqliteDataReader lecteur) => new()
  {
    IdTodoList = lecteur.GetInt64(0),
    Titre = Texte(lecteur, 1),
    Texte = Texte(lecteur, 2),
    Date = LireDate(lecteur, 3),
    Indice = lecteur.IsDBNull(4) ? 0 : lecteur.GetInt32(4),
    ListeNom = Texte(lecteur, 5),
    Intervenant = Texte(lecteur, 6),
    FenetreInterne = Texte(lecteur, 7),
    CarteInvisible = !lecteur.IsDBNull(8) && lecteur.GetInt64(8) != 0,
    CouleurFond = lecteur.IsDBNull(9) ? 0 : lecteur.GetInt32(9),
    CouleurTexte = lecteur.IsDBNull(10) ? 0 : lecteur.GetInt32(10),
    CreationDh = lecteur.GetDateTime(11),
    ModifDh = lecteur.IsDBNull(12) ? null : lecteur.GetDateTime(12),
    IdTodoCategorie = lecteur.IsDBNull(13) ? 0 : lecteur.GetInt64(13),
    DateAuto = !lecteur.IsDBNull(14) && lecteur.GetInt64(14) != 0,
  };

  private static string Texte(SqliteDataReader lecteur, int colonne) => lecteur.IsDBNull(colonne) ? "" : lecteur.GetString(colonne);

  private static DateTime? LireDate(SqliteDataReader lecteur, int colonne)
  {
    string texte = Texte(lecteur, colonne);
    // An empty or NULL column gives a null date, and only non-empty text is parsed.
    return texte.Length > 0 ? OutilsDate.Analyser(texte) : null;
  }
}

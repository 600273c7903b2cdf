using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Microsoft.Data.Sqlite;
using MesMissions.Models;

namespace MesMissions.Data;

/// <summary>
/// Acces a la table TODO_ETAPE (listes de la GTD).
/// </summary>
public class TodoEtapeRepository
{
    /// <summary>
    /// LireLigne reads these columns by index in this order. Moving a name shifts its GetXxx
    /// indexes.
    /// </summary>
    private const string Colonnes = "IDTODO_ETAPE, NOM, LIBELLE, ORDRE, CREATION_DH, MODIF_DH";

    // Parametre des deux listes du tableau de bord.
    private const string TypeParam = "TODO";
    private const string CodeEtapesTableauBord = "ETAPES_TDB";
    private const char Separateur = ';';

    public List<EtapeTodo> ListerTout()
    {
        var liste = new List<EtapeTodo>();
        using var conn = Database.OuvreConnexion();
        using var cmd = new SqliteCommand(
            "SELECT " + Colonnes + " FROM TODO_ETAPE ORDER BY ORDRE, IDTODO_ETAPE", conn);
        using var lecteur = cmd.ExecuteReader();
        while (lecteur.Read())
            liste.Add(LireLigne(lecteur));
        return liste;
    }

    public EtapeTodo? TrouveParId(long idEtape)
    {
        using var conn = Database.OuvreConnexion();
        using var cmd = new SqliteCommand(
            "SELECT " + Colonnes + " FROM TODO_ETAPE WHERE IDTODO_ETAPE = @id", conn);
        cmd.Parameters.AddWithValue("@id", idEtape);
        using var lecteur = cmd.ExecuteReader();
        return lecteur.Read() ? LireLigne(lecteur) : null;
    }

    /// <summary>Enregistre une liste (UPDATE si l'id > 0, sinon INSERT). Renvoie l'id.</summary>
    public long Enregistrer(EtapeTodo etape)
    {
        using var conn = Database.OuvreConnexion();

        if (etape.IdTodoEtape > 0)
        {
            const string sqlUpdate = @"UPDATE TODO_ETAPE
SET LIBELLE = @libelle, ORDRE = @ordre, MODIF_DH = @dh
WHERE IDTODO_ETAPE = @id";
            using var cmdUpdate = new SqliteCommand(sqlUpdate, conn);
            cmdUpdate.Parameters.AddWithValue("@libelle", etape.Libelle);
            cmdUpdate.Parameters.AddWithValue("@ordre", etape.Ordre);
            cmdUpdate.Parameters.AddWithValue("@dh", DateTime.Now);
            cmdUpdate.Parameters.AddWithValue("@id", etape.IdTodoEtape);
            cmdUpdate.ExecuteNonQuery();
            return etape.IdTodoEtape;
        }

        // An order of 0 or less means "at the end": with orders 1 to 3, the new list gets 4, and
        // an empty table gives 1. OrdreMax opens its own connection.
        if (etape.Ordre <= 0)
            etape.Ordre = OrdreMax() + 1;

        const string sqlInsert = @"INSERT INTO TODO_ETAPE (NOM, LIBELLE, ORDRE, CREATION_DH)
VALUES (@nom, @libelle, @ordre, @dh);
SELECT last_insert_rowid();";
        using var cmdInsert = new SqliteCommand(sqlInsert, conn);
        cmdInsert.Parameters.AddWithValue("@nom", etape.Nom);
        cmdInsert.Parameters.AddWithValue("@libelle", etape.Libelle);
        cmdInsert.Parameters.AddWithValue("@ordre", etape.Ordre);
        cmdInsert.Parameters.AddWithValue("@dh", DateTime.Now);
        etape.IdTodoEtape = (long)cmdInsert.ExecuteScalar()!;
        return etape.IdTodoEtape;
    }

    public int OrdreMax()
    {
        using var conn = Database.OuvreConnexion();
        // COALESCE turns the NULL of an empty table into 0.
        using var cmd = new SqliteCommand("SELECT COALESCE(MAX(ORDRE), 0) FROM TODO_ETAPE", conn);
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    public void MettreAJourOrdre(long idEtape, int ordre)
    {
        using var conn = Database.OuvreConnexion();
        using var cmd = new SqliteCommand(
            "UPDATE TODO_ETAPE SET ORDRE = @ordre, MODIF_DH = @dh WHERE IDTODO_ETAPE = @id", conn);
        cmd.Parameters.AddWithValue("@ordre", ordre);
        cmd.Parameters.AddWithValue("@dh", DateTime.Now);
        cmd.Parameters.AddWithValue("@id", idEtape);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Supprime une liste. Refuse (renvoie false) si elle est indispensable
    /// ou si elle contient encore au moins une carte.
    /// </summary>
    public bool Supprimer(long idEtape)
    {
        // An unknown id skips this check. The count below then compares LISTE_NOM to NULL and
        // finds 0, and the delete touches no row, so the method returns false.
        var etape = TrouveParId(idEtape);
        if (etape != null && ListesTodo.EstIndispensable(etape.Nom))
            return false;

        using var conn = Database.OuvreConnexion();
        // Cards are counted by the list's NOM, not by its id.
        using (var cmdCartes = new SqliteCommand(
            "SELECT COUNT(*) FROM TODO_LIST WHERE LISTE_NOM = (SELECT NOM FROM TODO_ETAPE WHERE IDTODO_ETAPE = @id)", conn))
        {
            cmdCartes.Parameters.AddWithValue("@id", idEtape);
            if (Convert.ToInt32(cmdCartes.ExecuteScalar()) > 0)
                return false;
        }

        using var cmd = new SqliteCommand(
            "DELETE FROM TODO_ETAPE WHERE IDTODO_ETAPE = @id", conn);
        cmd.Parameters.AddWithValue("@id", idEtape);
        return cmd.ExecuteNonQuery() > 0;
    }

    /// <summary>
    /// Les (au plus) deux listes du tableau de bord, dans l'ordre des listes
    /// de la GTD. Si elles n'ont jamais ete choisies, les listes par defaut.
    /// </summary>
    public List<EtapeTodo> EtapesTableauBord()
    {
        var noms = NomsTableauBord();
        // The order follows ListerTout (ORDRE), not the stored text. Stored names with no list
        // left are dropped, and at most two lists are kept.
        return ListerTout().Where(etape => noms.Contains(etape.Nom)).Take(2).ToList();
    }

    /// <summary>
    /// Le choix enregistre, NOM des listes separes par ';'. Non enregistre,
    /// les listes par defaut. Un seul nom : l'utilisateur n'a
    /// retire qu'une liste, on garde l'autre, sans revenir aux defauts.
    /// </summary>
    public HashSet<string> NomsTableauBord()
    {
        // An id of 0 means no parameter row exists yet, so the defaults apply. An empty value,
        // saved from an empty choice, gives an empty set, not the defaults.
        var valeur = new ParametreRepository().Lire(TypeParam, CodeEtapesTableauBord, out long id);
        return (id == 0
                ? ListesTodo.EtapesTableauBordParDefaut
                : valeur.Split(Separateur, StringSplitOptions.RemoveEmptyEntries).Select(e => e.Trim()).Where(e => e.Length > 0))
            .ToHashSet(StringComparer.Ordinal);
    }

    /// <summary>
    /// Enregistre le choix : NOM des listes a afficher, deux au plus, separes
    /// par ';'. Renvoie false s'il y en a trois ou plus.
    /// </summary>
    public bool DefinirEtapesTableauBord(IEnumerable<string> noms)
    {
        // Duplicates collapse first, so ["A", "A", "B"] counts as two names and is accepted.
        var choix = noms.Distinct(StringComparer.Ordinal).ToList();
        if (choix.Count > 2)
            return false;

        // Only reached for at most two names: a refused choice stores nothing.
        new ParametreRepository().Ecrire(TypeParam, CodeEtapesTableauBord, string.Join(Separateur, choix));
        return true;
    }

    /// <summary>Verifie l'unicite du libelle, en ignorant l'etape idAExclure.</summary>
    public bool LibelleExiste(string libelle, long idAExclure = 0)
    {
        using var conn = Database.OuvreConnexion();
        // COLLATE NOCASE makes "Courses" clash with "courses". With the default idAExclure of 0,
        // every row is compared, because saved ids are greater than 0.
        using var cmd = new SqliteCommand(
            "SELECT COUNT(*) FROM TODO_ETAPE WHERE LIBELLE = @libelle COLLATE NOCASE AND IDTODO_ETAPE <> @id", conn);
        cmd.Parameters.AddWithValue("@libelle", libelle);
        cmd.Parameters.AddWithValue("@id", idAExclure);
        return Convert.ToInt32(cmd.ExecuteScalar()) > 0;
    }

    /// <summary>
    /// NOM ("Liste_" + libelle epure) garanti unique : s'il est deja pris,
    /// un suffixe _2, _3... est ajoute.
    /// </summary>
    public string NomDisponible(string libelle)
    {
        var nomBase = "Liste_" + Epurer(libelle);
        // The comparison ignores case, so "Liste_Courses" is already taken by "liste_courses".
        var nomsExistants = ListerTout().Select(etape => etape.Nom)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        if (!nomsExistants.Contains(nomBase))
            return nomBase;

        // Suffixes start at 2, because the unsuffixed name counts as the first: "Liste_Courses",
        // then "Liste_Courses_2", then "_3".
        var compteur = 2;
        while (true)
        {
            var candidat = $"{nomBase}_{compteur}";
            if (!nomsExistants.Contains(candidat))
                return candidat;
            compteur++;
        }
    }

    /// <summary>Libelle epure : accents retires, mots capitalises, seules lettres et chiffres conserves.</summary>
    private static string Epurer(string libelle)
    {
        // FormD splits "é" into "e" plus a combining accent, and the filter drops the accent.
        var normalise = new string(libelle.Normalize(NormalizationForm.FormD)
            .Where(caractere => CharUnicodeInfo.GetUnicodeCategory(caractere) != UnicodeCategory.NonSpacingMark)
            .ToArray());

        // Example: "à faire demain !" gives the words "a", "faire", "demain" and then
        // "AFaireDemain". Only the first letter of each word is raised; the rest is kept as typed.
        var epure = string.Concat(normalise
            .Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
            .Select(mot => string.Concat(mot.Where(char.IsLetterOrDigit)))
            .Where(mot => mot.Length > 0)
            .Select(mot => char.ToUpperInvariant(mot[0]) + mot[1..]));

        // A label with no letter or digit gives "Etape", so a name is never just "Liste_".
        return epure.Length > 0 ? epure : "Etape";
    }

    private static EtapeTodo LireLigne(SqliteDataReader lecteur) => new()
    {
        IdTodoEtape = lecteur.GetInt64(0),
        Nom = lecteur.IsDBNull(1) ? "" : lecteur.GetString(1),
        Libelle = lecteur.IsDBNull(2) ? "" : lecteur.GetString(2),
        Ordre = lecteur.IsDBNull(3) ? 0 : lecteur.GetInt32(3),
        CreationDh = lecteur.GetDateTime(4),
        ModifDh = lecteur.IsDBNull(5) ? null : lecteur.GetDateTime(5)
    };
}

using System.Globalization;
using System.Text;
using Microsoft.Data.Sqlite;
using MesMissions.Models;

namespace MesMissions.Data;

/// <summary>Paramètres hors mission: origines, fonctions, moteurs de pointage, réglages divers.</summary>
public class ParametreRepository
{
    /// <summary>
    /// Code that counts as no entry. CompterUtilisations ignores it just like NULL and empty text.
    /// </summary>
    private const string CodeAucun = "-";

    public string Lire(string type, string code, string defaut = "") => Lire(type, code, out _, defaut);

    public string Lire(string type, string code, out long id, string defaut = "")
    {
        using SqliteConnection connexion = Database.OuvreConnexion();

        using SqliteCommand commande = new(
            "SELECT IDPARAM, VALEUR FROM PARAM WHERE TYPE = @type AND CODE = @code",
            connexion);
        commande.Parameters.AddWithValue("@type", type);
        commande.Parameters.AddWithValue("@code", code);

        using SqliteDataReader lecteur = commande.ExecuteReader();
        if (!lecteur.Read())
        {
            id = 0;
            return defaut;
        }

        id = lecteur.GetInt64(0);
        // A row whose VALEUR is NULL still sets id. A nonzero id returned with the default text
        // means the entry exists but is empty.
        return lecteur.IsDBNull(1) ? defaut : lecteur.GetString(1);
    }

    /// <summary>
    /// Invariant culture and integer style only. "42" and " -7 " parse, while "1 200", "3.5" or a
    /// value beyond int range fall back to defaut.
    /// </summary>
    public int LireEntier(string type, string code, int defaut = 0)
        => int.TryParse(Lire(type, code), NumberStyles.Integer, CultureInfo.InvariantCulture, out int valeur)
            ? valeur
            : defaut;

    /// <summary>
    /// Commas become dots first, so "3,5" and "3.5" both give 3.5. A comma used as a thousands
    /// separator breaks the number: "1,234.5" becomes "1.234.5" and falls back to defaut.
    /// </summary>
    public decimal LireDecimal(string type, string code, decimal defaut = 0m)
        => decimal.TryParse(
            Lire(type, code).Replace(',', '.'),
            NumberStyles.Number,
            CultureInfo.InvariantCulture,
            out decimal valeur)
            ? valeur
            : defaut;

    /// <summary>Réglage binaire ("0"/"1" ou "vrai"/"faux"). Absent ou illisible: <paramref name="defaut"/>.</summary>
    public bool LireBooleen(string type, string code, bool defaut = false)
    {
        // Only blank or missing text yields defaut. Any other text outside the four accepted forms
        // yields false, whatever defaut is.
        string texte = Lire(type, code).Trim();
        if (texte.Length == 0)
        {
            return defaut;
        }

        // "1" must match exactly. The words ignore case, so "OUI" and "True" both count as true.
        return texte == "1"
            || texte.Equals("vrai", StringComparison.OrdinalIgnoreCase)
            || texte.Equals("true", StringComparison.OrdinalIgnoreCase)
            || texte.Equals("oui", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Valeur et code d'un paramètre retrouvés par identifiant.
    /// </summary>
    public string LireParId(long idParam, out string code)
    {
        code = "";
        // A non-positive id returns empty text and empty code without opening a connection.
        if (idParam <= 0)
        {
            return "";
        }

        using SqliteConnection connexion = Database.OuvreConnexion();
        using SqliteCommand commande = new("SELECT CODE, VALEUR FROM PARAM WHERE IDPARAM = @id", connexion);
        commande.Parameters.AddWithValue("@id", idParam);
        using SqliteDataReader lecteur = commande.ExecuteReader();
        if (!lecteur.Read())
        {
            return "";
        }

        // Enregistrer compares this code with the requested one to detect a skipped insert.
        code = lecteur.GetString(0);
        return lecteur.IsDBNull(1) ? "" : lecteur.GetString(1);
    }

    /// <summary>
    /// Table et colonne qui référencent, par code, chaque type de paramètre. Couvre les trois tables
    /// qui y renvoient, MISSION, PREVISION et CONTACT.
    /// </summary>
    private static readonly Dictionary<string, (string Table, string Colonne)> Usages = new(StringComparer.OrdinalIgnoreCase)
    {
        ["ORIGINE"] = ("MISSION", "ORIGINE_CODE"),
        ["CONTRAT"] = ("MISSION", "TYPE_CONTRAT"),
        ["ACTIVITE"] = ("MISSION", "DOMAINE_ACTIVITE"),
        ["FONCTION"] = ("CONTACT", "TYPE"),
        ["REG_LANGUE"] = ("CONTACT", "REG_LANGUE"),
        ["PREV_TYPE"] = ("PREVISION", "TYPE"),
        ["PREV_STT"] = ("PREVISION", "STATUT")
    };

    /// <summary>Indique si les utilisations du type sont connues (donc décomptables).</summary>
    public static bool UtilisationConnue(string type) => Usages.ContainsKey(type);

    /// <summary>
    /// Nombre d'enregistrements qui référencent chaque entrée du type: clé = CODE de l'entrée
    /// (c'est comme ça que le parent fait référence au paramètre). Type inconnu: dictionnaire vide.
    /// </summary>
    public Dictionary<string, int> CompterUtilisations(string type)
    {
        Dictionary<string, int> compteur = new(StringComparer.OrdinalIgnoreCase);
        // An unknown type returns the empty dictionary without opening a connection. Table and
        // column names are spliced into the SQL text because identifiers cannot be parameters, and
        // they only ever come from Usages.
        if (!Usages.TryGetValue(type, out (string Table, string Colonne) usage))
        {
            return compteur;
        }

        using SqliteConnection connexion = Database.OuvreConnexion();
        using SqliteCommand commande = new(
            $"SELECT \"{usage.Colonne}\", COUNT(*) FROM \"{usage.Table}\" " +
            $"WHERE \"{usage.Colonne}\" IS NOT NULL AND \"{usage.Colonne}\" <> '' " +
            $"AND \"{usage.Colonne}\" <> @aucun " +
            $"GROUP BY \"{usage.Colonne}\"",
            connexion);
        commande.Parameters.AddWithValue("@aucun", CodeAucun);
        using SqliteDataReader lecteur = commande.ExecuteReader();
        while (lecteur.Read())
        {
            // Keys are the codes as stored; lookups into the result ignore case.
            compteur[lecteur.GetString(0)] = (int)lecteur.GetInt64(1);
        }

        return compteur;
    }

    public List<Parametre> Lister(string type)
    {
        using SqliteConnection connexion = Database.OuvreConnexion();

        using SqliteCommand commande = new(
            "SELECT IDPARAM, TYPE, CODE, VALEUR FROM PARAM WHERE TYPE = @type ORDER BY VALEUR",
            connexion);
        commande.Parameters.AddWithValue("@type", type);

        List<Parametre> resultats = [];
        using SqliteDataReader lecteur = commande.ExecuteReader();
        while (lecteur.Read())
        {
            resultats.Add(new Parametre
            {
                IdParam = lecteur.GetInt64(0),
                Type = lecteur.GetString(1),
                Code = lecteur.GetString(2),
                Valeur = lecteur.IsDBNull(3) ? "" : lecteur.GetString(3)
            });
        }

        return resultats;
    }

    /// <summary>
    /// Code du paramètre de ce type dont la <see cref="Parametre.Valeur"/> concorde — insensible à la casse
    /// et aux accents; vide si rien ne concorde.
    /// </summary>
    public string ChercherParValeur(string type, string valeur)
    {
        string recherche = Normaliser(valeur);
        // Both sides go through Normaliser, so "Élève " matches "eleve". When several entries
        // match, the first in VALEUR order wins. valeur must not be null, since Normaliser calls
        // Trim on it.
        Parametre? parametre = Lister(type).FirstOrDefault(parametre => Normaliser(parametre.Valeur) == recherche);
        return parametre?.Code ?? "";
    }

    /// <summary>Crée ou met à jour un paramètre via sa clé métier (son code dans sa liste).</summary>
    public void Ecrire(string type, string code, string valeur)
    {
        using SqliteConnection connexion = Database.OuvreConnexion();

        using SqliteCommand commande = new(
            """
            INSERT INTO PARAM (TYPE, CODE, VALEUR, CREATION_DH)
            VALUES (@type, @code, @valeur, @dh)
            ON CONFLICT(TYPE, CODE) DO UPDATE SET VALEUR = @valeur, MODIF_DH = @dh
            """,
            connexion);
        // ON CONFLICT(TYPE, CODE) needs a unique index on exactly those columns. An existing row
        // gets the new value and MODIF_DH, while CREATION_DH keeps its first value.
        commande.Parameters.AddWithValue("@type", type);
        commande.Parameters.AddWithValue("@code", code);
        commande.Parameters.AddWithValue("@valeur", valeur);
        commande.Parameters.AddWithValue("@dh", DateTime.Now);
        commande.ExecuteNonQuery();
    }

    /// <summary>
    /// Renomme le paramètre existant ou crée le nouveau et renvoie son identifiant, 0 sur un doublon
    /// (la contrainte unique TYPE+CODE bloque la collision plutôt que de l'écraser).
    /// </summary>
    public long Enregistrer(long idParam, string type, string code, string valeur)
    {
        // An existing id goes through Renommer, which ignores type. A refused rename gives 0, just
        // like a duplicate insert.
        if (idParam > 0)
        {
            return Renommer(idParam, code, valeur) ? idParam : 0;
        }

        using SqliteConnection connexion = Database.OuvreConnexion();
        using SqliteCommand commande = new(
            """
            INSERT INTO PARAM (TYPE, CODE, VALEUR, CREATION_DH)
            VALUES (@type, @code, @valeur, @dh)
            ON CONFLICT(TYPE, CODE) DO NOTHING;
            SELECT last_insert_rowid();
            """,
            connexion);
        commande.Parameters.AddWithValue("@type", type);
        commande.Parameters.AddWithValue("@code", code);
        commande.Parameters.AddWithValue("@valeur", valeur);
        commande.Parameters.AddWithValue("@dh", DateTime.Now);

        long nouveauId = Convert.ToInt64(commande.ExecuteScalar());
        string valeurRetrouvee = LireParId(nouveauId, out string codeRetrouve);
        // The id is kept only if its row holds the requested code and value. A skipped insert
        // therefore yields 0 instead of another row's id.
        return valeurRetrouvee == valeur && codeRetrouve == code ? nouveauId : 0;
    }

    /// <summary>
    /// Crée le paramètre s'il est absent, sans jamais toucher à un existant.
    /// </summary>
    public void SemerSiAbsent(string type, string code, string valeur)
    {
        using SqliteConnection connexion = Database.OuvreConnexion();

        using SqliteCommand commande = new(
            """
            INSERT INTO PARAM (TYPE, CODE, VALEUR, CREATION_DH)
            VALUES (@type, @code, @valeur, @dh) ON CONFLICT(TYPE, CODE) DO NOTHING
            """,
            connexion);
        // An existing row keeps its value even when it differs from valeur.
        commande.Parameters.AddWithValue("@type", type);
        commande.Parameters.AddWithValue("@code", code);
        commande.Parameters.AddWithValue("@valeur", valeur);
        commande.Parameters.AddWithValue("@dh", DateTime.Now);
        commande.ExecuteNonQuery();
    }

    /// <summary>
    /// Change le code et la valeur d'un paramètre existant.
    /// Refus en cas de collision avec un autre paramètre du même type.
    /// </summary>
    public bool Renommer(long idParam, string nouveauCode, string valeur)
    {
        using SqliteConnection connexion = Database.OuvreConnexion();

        using SqliteCommand commande = new(
            """
            UPDATE PARAM SET CODE = @code, VALEUR = @valeur, MODIF_DH = @dh
            WHERE IDPARAM = @id
              AND NOT EXISTS (SELECT 1 FROM PARAM doublon
                              WHERE doublon.TYPE = PARAM.TYPE AND doublon.CODE = @code
                                AND doublon.IDPARAM <> @id)
            """,
            connexion);
        commande.Parameters.AddWithValue("@id", idParam);
        commande.Parameters.AddWithValue("@code", nouveauCode);
        commande.Parameters.AddWithValue("@valeur", valeur);
        commande.Parameters.AddWithValue("@dh", DateTime.Now);

        // IDPARAM matches at most one row, so 1 means renamed. 0 covers both a collision and an
        // unknown id.
        return commande.ExecuteNonQuery() == 1;
    }

    /// <summary>Supprime le paramètre ciblé par sa clé (TYPE, CODE); faux s'il était déjà absent.</summary>
    public bool Supprimer(string type, string code)
    {
        // A blank type or code returns false without touching the database.
        if (string.IsNullOrWhiteSpace(type) || string.IsNullOrWhiteSpace(code))
        {
            return false;
        }

        using SqliteConnection connexion = Database.OuvreConnexion();

        using SqliteCommand commande = new("DELETE FROM PARAM WHERE TYPE = @type AND CODE = @code", connexion);
        commande.Parameters.AddWithValue("@type", type);
        commande.Parameters.AddWithValue("@code", code);
        return commande.ExecuteNonQuery() > 0;
    }

    /// <summary>Supprime le paramètre d'identifiant donné, faux s'il était déjà absent.</summary>
    public bool SupprimerParId(long idParam)
    {
        using SqliteConnection connexion = Database.OuvreConnexion();

        using SqliteCommand commande = new("DELETE FROM PARAM WHERE IDPARAM = @id", connexion);
        commande.Parameters.AddWithValue("@id", idParam);
        return commande.ExecuteNonQuery() > 0;
    }

    /// <summary>Minuscules, accents retirés, espaces de bord écartés.</summary>
    private static string Normaliser(string texte)
        => string.Concat(texte.Trim()
            .Normalize(NormalizationForm.FormD)
            .Where(caractere => CharUnicodeInfo.GetUnicodeCategory(caractere) != UnicodeCategory.NonSpacingMark))
            .ToLowerInvariant();
}

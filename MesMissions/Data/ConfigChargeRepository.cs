/*
 * Reads and writes charge settings in CONFIG_CHARGE, the catalogue that BUSINESS_CHARGE rows point
 * to through IDCONFIG_CHARGE. Each method opens its own connection, and every SELECT uses
 * Colonnes, which Lire maps by position. Enregistrer inserts when the id is 0 and updates
 * otherwise. Supprimer also removes the BUSINESS_CHARGE rows that use the setting, so those plans
 * lose that charge; CompterUtilisations tells how many plans that would affect.
 */
using MesMissions.Models;
using Microsoft.Data.Sqlite;

namespace MesMissions.Data;

/// <summary>
/// Accès BDD à la fiche de paramétrage d'une charge (table <c>CONFIG_CHARGE</c>).
/// </summary>
/// <remarks>
/// Liste filtrée sur le libellé et le code de la charge, détail d'une fiche
/// (code, type, libellé, type de calcul, base de calcul, montant de calcul),
/// création/modification/suppression. La table est référencée par
/// BUSINESS_CHARGE.
/// </remarks>
public class ConfigChargeRepository
{
    /// <summary>
    /// Lire reads by position, so the order here and its indexes must change together.
    /// </summary>
    private const string Colonnes =
        "IDCONFIG_CHARGE, CODE, CHARGE_TYPE, CHARGE_LIBELLE, TYPE_CALCUL," +
        " BASE_CALCUL, MONTANT_CALCUL, COMMENTAIRE, CREATION_DH, MODIF_DH";

    /// <summary>Toutes les charges, filtrées sur le libellé et le code si un motif est fourni.</summary>
    public List<ConfigCharge> ListerTout(string recherche = "")
    {
        // A search that is empty or only spaces adds no WHERE clause. Otherwise "tva" becomes
        // "%tva%" and matches either column, with SQLite's LIKE ignoring ASCII case by default;
        // any % or _ typed in the search act as wildcards.
        recherche = recherche.Trim();
        // The trailing spaces keep the SQL fragments apart when they are concatenated.
        string sql = $"SELECT {Colonnes} FROM CONFIG_CHARGE ";
        if (recherche.Length > 0)
        {
            sql += "WHERE CHARGE_LIBELLE LIKE @motif OR CODE LIKE @motif ";
        }
        sql += "ORDER BY CHARGE_LIBELLE";

        using SqliteConnection connexion = Database.OuvreConnexion();
        using SqliteCommand commande = new(sql, connexion);
        if (recherche.Length > 0)
        {
            // The parameter is added only when the WHERE clause uses it; the single @motif serves
            // both LIKE tests.
            commande.Parameters.AddWithValue("@motif", "%" + recherche + "%");
        }
        return Lire(commande);
    }

    public ConfigCharge? TrouveParId(long idCharge)
    {
        using SqliteConnection connexion = Database.OuvreConnexion();
        using SqliteCommand commande = new(
            $"SELECT {Colonnes} FROM CONFIG_CHARGE WHERE IDCONFIG_CHARGE = @id", connexion);
        commande.Parameters.AddWithValue("@id", idCharge);
        return Lire(commande).FirstOrDefault();
    }

    /// <summary>Charge par son code court.</summary>
    public ConfigCharge? TrouveParCode(string code)
    {
        // A blank code returns null without querying. A non-blank code is matched untrimmed, so "
        // TVA" does not find "TVA". If codes repeat, the first row returned wins.
        if (code.Trim().Length == 0)
        {
            return null;
        }

        using SqliteConnection connexion = Database.OuvreConnexion();
        using SqliteCommand commande = new(
            $"SELECT {Colonnes} FROM CONFIG_CHARGE WHERE CODE = @code", connexion);
        commande.Parameters.AddWithValue("@code", code);
        return Lire(commande).FirstOrDefault();
    }

    public long Enregistrer(ConfigCharge charge)
    {
        using SqliteConnection connexion = Database.OuvreConnexion();
        // An id of 0 means insert: last_insert_rowid() returns the new id, which is written back
        // into charge.
        if (charge.IdConfigCharge == 0)
        {
            using SqliteCommand insertion = new(
                "INSERT INTO CONFIG_CHARGE (CODE, CHARGE_TYPE, CHARGE_LIBELLE, TYPE_CALCUL," +
                " BASE_CALCUL, MONTANT_CALCUL, COMMENTAIRE, CREATION_DH)" +
                " VALUES (@code, @type, @libelle, @calcul, @base, @montant, @commentaire, @creation);" +
                " SELECT last_insert_rowid();", connexion);
            Parametrer(insertion, charge);
            insertion.Parameters.AddWithValue("@creation", DateTime.Now);
            charge.IdConfigCharge = (long)insertion.ExecuteScalar()!;
            return charge.IdConfigCharge;
        }

        using SqliteCommand modification = new(
            "UPDATE CONFIG_CHARGE SET CODE = @code, CHARGE_TYPE = @type, CHARGE_LIBELLE = @libelle," +
            " TYPE_CALCUL = @calcul, BASE_CALCUL = @base, MONTANT_CALCUL = @montant," +
            " COMMENTAIRE = @commentaire, MODIF_DH = @modif" +
            " WHERE IDCONFIG_CHARGE = @id", connexion);
        Parametrer(modification, charge);
        modification.Parameters.AddWithValue("@id", charge.IdConfigCharge);
        // Only the update sets MODIF_DH, and CREATION_DH is left as it was.
        modification.Parameters.AddWithValue("@modif", DateTime.Now);
        modification.ExecuteNonQuery();
        return charge.IdConfigCharge;
    }

    /// <summary>
    /// The parameter names must match those in both the INSERT and the UPDATE.
    /// </summary>
    private static void Parametrer(SqliteCommand commande, ConfigCharge charge)
    {
        commande.Parameters.AddWithValue("@code", charge.Code);
        commande.Parameters.AddWithValue("@type", charge.ChargeType);
        commande.Parameters.AddWithValue("@libelle", charge.ChargeLibelle);
        commande.Parameters.AddWithValue("@calcul", charge.TypeCalcul);
        commande.Parameters.AddWithValue("@base", charge.BaseCalcul);
        commande.Parameters.AddWithValue("@montant", charge.MontantCalcul);
        commande.Parameters.AddWithValue("@commentaire", charge.Commentaire);
    }

    /// <summary>
    /// Nombre de plans d'affaires où la charge est utilisée.
    /// </summary>
    public int CompterUtilisations(long idCharge)
    {
        using SqliteConnection connexion = Database.OuvreConnexion();
        using SqliteCommand commande = new(
            "SELECT count(DISTINCT IDBUSINESS_PLAN) FROM BUSINESS_CHARGE" +
            " WHERE IDCONFIG_CHARGE = @id", connexion);
        commande.Parameters.AddWithValue("@id", idCharge);
        // DISTINCT counts a plan once even if it lists this charge twice: two rows for one plan
        // and one row for another give 2.
        return Convert.ToInt32(commande.ExecuteScalar());
    }

    public void Supprimer(long idCharge)
    {
        using SqliteConnection connexion = Database.OuvreConnexion();
        using SqliteCommand commande = new(
            "DELETE FROM BUSINESS_CHARGE WHERE IDCONFIG_CHARGE = @id; " +
            "DELETE FROM CONFIG_CHARGE WHERE IDCONFIG_CHARGE = @id;", connexion);
        // In one batch, the referencing BUSINESS_CHARGE rows are deleted before the setting
        // itself.
        commande.Parameters.AddWithValue("@id", idCharge);
        commande.ExecuteNonQuery();
    }

    /// <summary>
    /// Null text columns become "". MONTANT_CALCUL and CREATION_DH are read without a null check,
    /// and MODIF_DH stays null until the first update.
    /// </summary>
    private static List<ConfigCharge> Lire(SqliteCommand commande)
    {
        List<ConfigCharge> charges = new();
        using SqliteDataReader lecteur = commande.ExecuteReader();
        while (lecteur.Read())
        {
            charges.Add(new ConfigCharge
            {
                IdConfigCharge = lecteur.GetInt64(0),
                Code = lecteur.IsDBNull(1) ? "" : lecteur.GetString(1),
                ChargeType = lecteur.IsDBNull(2) ? "" : lecteur.GetString(2),
                ChargeLibelle = lecteur.IsDBNull(3) ? "" : lecteur.GetString(3),
                TypeCalcul = lecteur.IsDBNull(4) ? "" : lecteur.GetString(4),
                BaseCalcul = lecteur.IsDBNull(5) ? "" : lecteur.GetString(5),
                MontantCalcul = lecteur.GetDecimal(6),
                Commentaire = lecteur.IsDBNull(7) ? "" : lecteur.GetString(7),
                CreationDh = lecteur.GetDateTime(8),
                ModifDh = lecteur.IsDBNull(9) ? null : lecteur.GetDateTime(9)
            });
        }
        return charges;
    }
}

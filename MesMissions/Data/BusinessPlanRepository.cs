/*
 * Reads and writes business plans in SQLite, where each plan is a BUSINESS_PLAN row linked to its
 * parent through IDBUSINESS_PERE, and each plan's ordered charges are BUSINESS_CHARGE rows joined
 * to CONFIG_CHARGE. Every method that runs SQL opens its own connection through
 * Database.OuvreConnexion and disposes of it before returning, so no connection is shared between
 * calls. All plan SELECTs use Colonnes, whose column order is what Lire reads by index. Dupliquer
 * chains TrouveParId, Enregistrer, ChargesDuPlan and EnregistrerCharges on separate connections,
 * and Supprimer walks the parent links depth-first.
 */
using MesMissions.Core;
using MesMissions.Models;
using Microsoft.Data.Sqlite;

namespace MesMissions.Data;

/// <summary>
/// Accès BDD aux plans d'affaires (Modèles + Déclinaisons + Charges),
/// table <c>BUSINESS_PLAN</c>.
/// </summary>
/// <remarks>
/// Les charges d'un plan sont rangées dans la sous-table <c>BUSINESS_CHARGE</c>
/// (liste ordonnée) et sont supprimées par le repository avec le plan.
/// </remarks>
public class BusinessPlanRepository
{
    /// <summary>
    /// Lire reads these columns by position (0 is the id, 9 is MODIF_DH), so adding or reordering a
    /// column here means changing its indexes too.
    /// </summary>
    private const string Colonnes =
        "IDBUSINESS_PLAN, LIBELLE, ANNEE, IDBUSINESS_PERE, TJM, NBJ_TRAVAILLE," +
        " CHIFFRE_AFF, COMMENTAIRE, CREATION_DH, MODIF_DH";

    /// <summary>Plans modèles = racines de l'arbre (année 0 et pas de Modèle).</summary>
    public List<BusinessPlan> ListerModeles()
    {
        using SqliteConnection connexion = Database.OuvreConnexion();
        using SqliteCommand commande = new(
            $"SELECT {Colonnes} FROM BUSINESS_PLAN" +
            $" WHERE ANNEE = 0 AND IDBUSINESS_PERE = 0 ORDER BY LIBELLE", connexion);
        return Lire(commande);
    }

    /// <summary>
    /// Tous les plans, quel que soit leur niveau.
    /// </summary>
    public List<BusinessPlan> ListerTout()
    {
        using SqliteConnection connexion = Database.OuvreConnexion();
        using SqliteCommand commande = new(
            $"SELECT {Colonnes} FROM BUSINESS_PLAN ORDER BY LIBELLE, ANNEE", connexion);
        return Lire(commande);
    }

    /// <summary>
    /// Returns null when no row has this id.
    /// </summary>
    public BusinessPlan? TrouveParId(long idPlan)
    {
        using SqliteConnection connexion = Database.OuvreConnexion();
        using SqliteCommand commande = new(
            $"SELECT {Colonnes} FROM BUSINESS_PLAN WHERE IDBUSINESS_PLAN = @id", connexion);
        commande.Parameters.AddWithValue("@id", idPlan);
        return Lire(commande).FirstOrDefault();
    }

    /// <summary>
    /// Déclinaison d'un modèle pour une année donnée (0 si aucune).
    /// </summary>
    public long TrouveAnnee(long idModele, int annee)
    {
        // An id of 0 or below returns 0 without querying, which is the same value as "not found".
        if (idModele <= 0)
        {
            return 0;
        }

        using SqliteConnection connexion = Database.OuvreConnexion();
        using SqliteCommand commande = new(
            "SELECT IDBUSINESS_PLAN FROM BUSINESS_PLAN" +
            " WHERE IDBUSINESS_PERE = @pere AND ANNEE = @annee", connexion);
        commande.Parameters.AddWithValue("@pere", idModele);
        commande.Parameters.AddWithValue("@annee", annee);
        // ExecuteScalar gives null when no row matches, and an integer column comes back as long,
        // so anything else maps to 0; if several rows share the parent and year, the first one
        // returned is used.
        object? valeur = commande.ExecuteScalar();
        return valeur is long id ? id : 0;
    }

    public long Enregistrer(BusinessPlan plan)
    {
        using SqliteConnection connexion = Database.OuvreConnexion();
        // An id of 0 means a new plan: the batch ends with SELECT last_insert_rowid(), so
        // ExecuteScalar returns the new id, which is written back into plan; Dupliquer relies on
        // this.
        if (plan.IdBusinessPlan == 0)
        {
            using SqliteCommand insertion = new(
                "INSERT INTO BUSINESS_PLAN (LIBELLE, ANNEE, IDBUSINESS_PERE, TJM," +
                " NBJ_TRAVAILLE, CHIFFRE_AFF, COMMENTAIRE, CREATION_DH)" +
                " VALUES (@libelle, @annee, @pere, @tjm, @jours, @ca, @commentaire, @creation);" +
                " SELECT last_insert_rowid();", connexion);
            Parametrer(insertion, plan);
            // CREATION_DH is set only on insert; the update sets MODIF_DH and leaves CREATION_DH
            // as it was.
            insertion.Parameters.AddWithValue("@creation", DateTime.Now);
            plan.IdBusinessPlan = (long)insertion.ExecuteScalar()!;
            return plan.IdBusinessPlan;
        }

        using SqliteCommand modification = new(
            "UPDATE BUSINESS_PLAN SET LIBELLE = @libelle, ANNEE = @annee," +
            " IDBUSINESS_PERE = @pere, TJM = @tjm, NBJ_TRAVAILLE = @jours," +
            " CHIFFRE_AFF = @ca, COMMENTAIRE = @commentaire, MODIF_DH = @modif" +
            " WHERE IDBUSINESS_PLAN = @id", connexion);
        Parametrer(modification, plan);
        // @id and @modif are specific to the update; the other parameters come from Parametrer.
        modification.Parameters.AddWithValue("@id", plan.IdBusinessPlan);
        modification.Parameters.AddWithValue("@modif", DateTime.Now);
        // If no row has this id, nothing changes, and the id is still returned.
        modification.ExecuteNonQuery();
        return plan.IdBusinessPlan;
    }

    /// <summary>
    /// Binds the seven fields shared by the INSERT and the UPDATE; the parameter names must match
    /// those in both SQL strings.
    /// </summary>
    private static void Parametrer(SqliteCommand commande, BusinessPlan plan)
    {
        commande.Parameters.AddWithValue("@libelle", plan.Libelle);
        commande.Parameters.AddWithValue("@annee", plan.Annee);
        commande.Parameters.AddWithValue("@pere", plan.IdBusinessPere);
        commande.Parameters.AddWithValue("@tjm", plan.Tjm);
        commande.Parameters.AddWithValue("@jours", plan.NbjTravaille);
        commande.Parameters.AddWithValue("@ca", plan.ChiffreAff);
        commande.Parameters.AddWithValue("@commentaire", plan.Commentaire);
    }

    /// <summary>
    /// Duplique un plan : paramètres + charges.
    /// </summary>
    public long Dupliquer(long idPlan, string libelle = "")
    {
        BusinessPlan? original = TrouveParId(idPlan);
        if (original is null)
        {
            return 0;
        }

        // A blank libelle gives "Budget (copie)" for an original named "Budget"; a non-blank one
        // is used untrimmed. The copy keeps Annee and IdBusinessPere, so it sits at the same place
        // in the tree, but the original's declinations are not copied.
        BusinessPlan copie = new()
        {
            Libelle = libelle.Trim().Length > 0 ? libelle : original.Libelle + " (copie)",
            Annee = original.Annee,
            IdBusinessPere = original.IdBusinessPere,
            Tjm = original.Tjm,
            NbjTravaille = original.NbjTravaille,
            ChiffreAff = original.ChiffreAff,
            Commentaire = original.Commentaire
        };
        // The copy's id is 0, so this inserts it and fills copie.IdBusinessPlan, which the charges
        // need next.
        Enregistrer(copie);
        // The original's charges are reinserted under the copy, with their order renumbered from
        // 1.
        EnregistrerCharges(copie.IdBusinessPlan, ChargesDuPlan(idPlan));
        return copie.IdBusinessPlan;
    }

    /// <summary>
    /// Nombre de déclinaisons (sous-plans) d'un modèle.
    /// </summary>
    public int CompterDeclinaisons(long idModele)
    {
        using SqliteConnection connexion = Database.OuvreConnexion();
        using SqliteCommand commande = new(
            "SELECT count(*) FROM BUSINESS_PLAN WHERE IDBUSINESS_PERE = @id", connexion);
        commande.Parameters.AddWithValue("@id", idModele);
        // count(*) comes back as long, hence the conversion to int.
        return Convert.ToInt32(commande.ExecuteScalar());
    }

    /// <summary>
    /// Supprime un plan avec ses charges et, récursivement, l'arbre de ses
    /// déclinaisons (sous-plans).
    /// </summary>
    public void Supprimer(long idPlan)
    {
        using SqliteConnection connexion = Database.OuvreConnexion();

        // The child ids are collected and the reader is closed before recursing; each recursive
        // call opens its own connection. Children are deleted before their parent, so a model, its
        // year plans and their sub-plans go bottom-up.
        using (SqliteCommand fils = new(
            "SELECT IDBUSINESS_PLAN FROM BUSINESS_PLAN WHERE IDBUSINESS_PERE = @id", connexion))
        {
            fils.Parameters.AddWithValue("@id", idPlan);
            List<long> enfants = new();
            using (SqliteDataReader lecteur = fils.ExecuteReader())
            {
                while (lecteur.Read())
                {
                    enfants.Add(lecteur.GetInt64(0));
                }
            }
            foreach (long enfant in enfants)
            {
                Supprimer(enfant);
            }
        }

        using SqliteCommand suppression = new(
            "DELETE FROM BUSINESS_CHARGE WHERE IDBUSINESS_PLAN = @id; " +
            "DELETE FROM BUSINESS_PLAN WHERE IDBUSINESS_PLAN = @id;", connexion);
        // In one batch, the plan's charges are deleted before the plan row itself.
        suppression.Parameters.AddWithValue("@id", idPlan);
        suppression.ExecuteNonQuery();
    }

    /// <summary>Charges accrochées à un plan, dans l'ordre, avec leur fiche de paramétrage.</summary>
    public List<ChargeCalcul> ChargesDuPlan(long idPlan)
    {
        // The inner join drops charges whose CONFIG_CHARGE row no longer exists. Null texts become
        // "", except a null TYPE_CALCUL, which becomes "CT_Mnt". Ordering by ORDRE and then by id
        // keeps tied orders stable.
        List<ChargeCalcul> charges = new();
        using SqliteConnection connexion = Database.OuvreConnexion();
        using SqliteCommand commande = new(
            "SELECT b.IDBUSINESS_CHARGE, b.ORDRE, b.CHARGE_VALEUR, c.IDCONFIG_CHARGE," +
            " c.CHARGE_TYPE, c.CHARGE_LIBELLE, c.TYPE_CALCUL, c.BASE_CALCUL" +
            " FROM BUSINESS_CHARGE b INNER JOIN CONFIG_CHARGE c" +
            " ON b.IDCONFIG_CHARGE = c.IDCONFIG_CHARGE" +
            " WHERE b.IDBUSINESS_PLAN = @plan ORDER BY b.ORDRE, b.IDBUSINESS_CHARGE", connexion);
        commande.Parameters.AddWithValue("@plan", idPlan);

        using SqliteDataReader lecteur = commande.ExecuteReader();
        while (lecteur.Read())
        {
            charges.Add(new ChargeCalcul
            {
                IdBusinessCharge = lecteur.GetInt64(0),
                Ordre = lecteur.GetInt32(1),
                Valeur = lecteur.GetDecimal(2),
                IdConfigCharge = lecteur.GetInt64(3),
                ChargeType = lecteur.IsDBNull(4) ? "" : lecteur.GetString(4),
                Libelle = lecteur.IsDBNull(5) ? "" : lecteur.GetString(5),
                CalculType = lecteur.IsDBNull(6) ? "CT_Mnt" : lecteur.GetString(6),
                CalculBase = lecteur.IsDBNull(7) ? "" : lecteur.GetString(7)
            });
        }
        return charges;
    }

    /// <summary>Remplace la liste ordonnée des charges d'un plan (ordre = rang dans la liste).</summary>
    public void EnregistrerCharges(long idPlan, IReadOnlyList<ChargeCalcul> charges)
    {
        using SqliteConnection connexion = Database.OuvreConnexion();
        using SqliteTransaction transaction = connexion.BeginTransaction();

        using SqliteCommand suppression = new(
            "DELETE FROM BUSINESS_CHARGE WHERE IDBUSINESS_PLAN = @plan",
            connexion, transaction);
        // All existing rows are deleted and the list is reinserted inside one transaction; if an
        // insert throws, disposing the uncommitted transaction rolls everything back, so the old
        // charges stay.
        suppression.Parameters.AddWithValue("@plan", idPlan);
        suppression.ExecuteNonQuery();

        // One timestamp is shared by every inserted row.
        DateTime creation = DateTime.Now;
        int ordre = 0;
        // An empty list only deletes, which leaves the plan with no charges.
        foreach (ChargeCalcul charge in charges)
        {
            using SqliteCommand insertion = new(
                "INSERT INTO BUSINESS_CHARGE (IDBUSINESS_PLAN, ORDRE, CHARGE_VALEUR," +
                " IDCONFIG_CHARGE, CREATION_DH)" +
                " VALUES (@plan, @ordre, @valeur, @config, @creation)",
                connexion, transaction);
            insertion.Parameters.AddWithValue("@plan", idPlan);
            // The order comes from the list position, not from the charge's Ordre: three charges
            // get 1, 2 and 3. Only Valeur and IdConfigCharge are kept, and IdBusinessCharge is
            // ignored, so the rows get new ids.
            insertion.Parameters.AddWithValue("@ordre", ++ordre);
            insertion.Parameters.AddWithValue("@valeur", charge.Valeur);
            insertion.Parameters.AddWithValue("@config", charge.IdConfigCharge);
            insertion.Parameters.AddWithValue("@creation", creation);
            insertion.ExecuteNonQuery();
        }

        transaction.Commit();
    }

    /// <summary>
    /// Maps rows in Colonnes order. CREATION_DH is read with no null check, while MODIF_DH stays
    /// null for a plan that was never updated.
    /// </summary>
    private static List<BusinessPlan> Lire(SqliteCommand commande)
    {
        List<BusinessPlan> plans = new();
        using SqliteDataReader lecteur = commande.ExecuteReader();
        while (lecteur.Read())
        {
            plans.Add(new BusinessPlan
            {
                IdBusinessPlan = lecteur.GetInt64(0),
                Libelle = lecteur.IsDBNull(1) ? "" : lecteur.GetString(1),
                Annee = lecteur.GetInt32(2),
                IdBusinessPere = lecteur.GetInt64(3),
                Tjm = lecteur.GetDecimal(4),
                NbjTravaille = lecteur.GetInt32(5),
                ChiffreAff = lecteur.GetDecimal(6),
                Commentaire = lecteur.IsDBNull(7) ? "" : lecteur.GetString(7),
                CreationDh = lecteur.GetDateTime(8),
                ModifDh = lecteur.IsDBNull(9) ? null : lecteur.GetDateTime(9)
            });
        }
        return plans;
    }
}

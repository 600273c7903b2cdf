/*
 * Reads and writes CONTACT rows in a SQLite database, and each query opens its own connection
 * through Database.OuvreConnexion and disposes it before returning. The listing methods build
 * their SQL text and bind parameters under the same conditions that added each clause. Every row
 * is mapped through LireLigne, which relies on the fourteen CONTACT columns coming in a fixed
 * order, and the three searches that join TIERS also read the tiers label from column 14.
 * Enregistrer chooses between insert and update from the id, and both paths bind the shared fields
 * through AjouteParametresCommuns.
 */
using Microsoft.Data.Sqlite;
using MesMissions.Models;

namespace MesMissions.Data;

// Acces aux contacts rattaches a un tiers (LIAISON_TYPE = "TIERS").
public class ContactRepository
{
    /// <summary>
    /// Returns the contacts whose liaison is the given tiers, sorted by NOM then PRENOM. An id with
    /// no contacts gives an empty list, not null, and returning inside the using blocks still
    /// disposes the reader, command and connection.
    /// </summary>
    public List<Contact> ListerParTiers(long idTiers)
    {
        List<Contact> resultats = new List<Contact>();

        using (var connexion = Database.OuvreConnexion())
        using (var commande = new SqliteCommand(
            "SELECT IDCONTACT, LIAISON_TYPE, IDLIAISON, TYPE, NOM, PRENOM, TELEPHONE1, "
            + "TELEPHONE2, ADRESSE_MAIL, LINKED_IN, REG_LANGUE, COMMENTAIRE, "
            + "CREATION_DH, MODIF_DH FROM CONTACT "
            + "WHERE LIAISON_TYPE = @liaisonType AND IDLIAISON = @idLiaison "
            + "ORDER BY NOM, PRENOM", connexion))
        {
            commande.Parameters.AddWithValue("@liaisonType", "TIERS");
            commande.Parameters.AddWithValue("@idLiaison", idTiers);

            using (SqliteDataReader lecteur = commande.ExecuteReader())
            {
                while (lecteur.Read())
                {
                    resultats.Add(LireLigne(lecteur));
                }

                return resultats;
            }
        }
    }

    // Recherche globale sur tous les contacts. Le motif cherche dans le nom,
    // le prenom, le type, les coordonnees et le tiers auquel le contact est lie.
    public List<Contact> ListerTout(string recherche = "")
    {
        List<Contact> resultats = new List<Contact>();
        // Trimming makes a blank or whitespace-only search count as empty, so it lists every
        // contact without a WHERE clause.
        recherche = recherche.Trim();

        string sql = "SELECT c.IDCONTACT, c.LIAISON_TYPE, c.IDLIAISON, c.TYPE, c.NOM, c.PRENOM,"
            + " c.TELEPHONE1, c.TELEPHONE2, c.ADRESSE_MAIL, c.LINKED_IN, c.REG_LANGUE,"
            + " c.COMMENTAIRE, c.CREATION_DH, c.MODIF_DH, t.LIBELLE FROM CONTACT c"
            + " LEFT JOIN TIERS t ON c.LIAISON_TYPE = @liaisonType AND c.IDLIAISON = t.IDTIERS ";

        if (recherche.Length > 0)
        {
            // Phones are compared after removing spaces, dots and dashes on both sides. For the
            // search "06 12", chiffres is "0612" and @motifTel is "%0612%", which matches a stored
            // "06.12.34.56.78". The @chiffres <> '' guard skips phone matching when the search has
            // no digits, since "%%" would match every non-null phone.
            sql += "WHERE c.NOM LIKE @motif OR c.PRENOM LIKE @motif OR c.TYPE LIKE @motif"
                + "    OR c.ADRESSE_MAIL LIKE @motif OR c.LINKED_IN LIKE @motif"
                + "    OR c.COMMENTAIRE LIKE @motif OR t.LIBELLE LIKE @motif"
                + "    OR (@chiffres <> '' AND ("
                + "        replace(replace(replace(c.TELEPHONE1, ' ', ''), '.', ''), '-', '') LIKE @motifTel"
                + "      OR replace(replace(replace(c.TELEPHONE2, ' ', ''), '.', ''), '-', '') LIKE @motifTel)) ";
        }

        sql += "ORDER BY c.NOM, c.PRENOM";

        using (var connexion = Database.OuvreConnexion())
        using (var commande = new SqliteCommand(sql, connexion))
        {
            commande.Parameters.AddWithValue("@liaisonType", "TIERS");

            // Parameters are bound only when the WHERE clause was appended, which keeps the SQL
            // text and its bindings in step.
            if (recherche.Length > 0)
            {
                string chiffres = new string(recherche.Where(char.IsDigit).ToArray());
                commande.Parameters.AddWithValue("@motif", "%" + recherche + "%");
                commande.Parameters.AddWithValue("@chiffres", chiffres);
                commande.Parameters.AddWithValue("@motifTel", "%" + chiffres + "%");
            }

            using (SqliteDataReader lecteur = commande.ExecuteReader())
            {
                while (lecteur.Read())
                {
                    Contact contact = LireLigne(lecteur);
                    // Column 14 is t.LIBELLE. It is null when no tiers row matched, and it becomes
                    // an empty string here.
                    contact.TiersLibelle = lecteur.IsDBNull(14) ? "" : lecteur.GetString(14);
                    resultats.Add(contact);
                }

                return resultats;
            }
        }
    }

    // Contacts candidats a un mailing : rattaches a un tiers, avec le libelle
    // du tiers, filtrables par type de tiers, fonction et registre de langue.
    public List<Contact> ListerPourMailing(string typeTiers = "", string fonction = "",
        string registreLangue = "")
    {
        List<Contact> resultats = new List<Contact>();

        string sql = "SELECT c.IDCONTACT, c.LIAISON_TYPE, c.IDLIAISON, c.TYPE, c.NOM, c.PRENOM,"
            + " c.TELEPHONE1, c.TELEPHONE2, c.ADRESSE_MAIL, c.LINKED_IN, c.REG_LANGUE,"
            + " c.COMMENTAIRE, c.CREATION_DH, c.MODIF_DH, t.LIBELLE FROM CONTACT c"
            + " INNER JOIN TIERS t ON c.IDLIAISON = t.IDTIERS"
            + " WHERE c.LIAISON_TYPE = @liaisonType ";

        // An empty filter adds no restriction, and non-empty filters combine with AND, so passing
        // all three narrows to contacts matching every one exactly.
        if (typeTiers.Length > 0)
        {
            sql += "AND t.TYPE = @typeTiers ";
        }

        if (fonction.Length > 0)
        {
            sql += "AND c.TYPE = @fonction ";
        }

        if (registreLangue.Length > 0)
        {
            sql += "AND c.REG_LANGUE = @registreLangue ";
        }

        sql += "ORDER BY c.NOM, c.PRENOM";

        using (var connexion = Database.OuvreConnexion())
        using (var commande = new SqliteCommand(sql, connexion))
        {
            commande.Parameters.AddWithValue("@liaisonType", "TIERS");

            // Each parameter is bound under the same test that added its clause above. A parameter
            // named in the SQL but never bound would make the command fail.
            if (typeTiers.Length > 0)
            {
                commande.Parameters.AddWithValue("@typeTiers", typeTiers);
            }

            if (fonction.Length > 0)
            {
                commande.Parameters.AddWithValue("@fonction", fonction);
            }

            if (registreLangue.Length > 0)
            {
                commande.Parameters.AddWithValue("@registreLangue", registreLangue);
            }

            using (SqliteDataReader lecteur = commande.ExecuteReader())
            {
                while (lecteur.Read())
                {
                    Contact contact = LireLigne(lecteur);
                    contact.TiersLibelle = lecteur.IsDBNull(14) ? "" : lecteur.GetString(14);
                    resultats.Add(contact);
                }

                return resultats;
            }
        }
    }

    // Contacts disposant d'une adresse mail, avec le libelle de leur tiers de
    // rattachement. Les contacts sans mail sont ecartes.
    public List<Contact> ListerAvecMail(string recherche = "")
    {
        List<Contact> resultats = new List<Contact>();
        recherche = recherche.Trim();

        string sql = "SELECT c.IDCONTACT, c.LIAISON_TYPE, c.IDLIAISON, c.TYPE, c.NOM, c.PRENOM,"
            + " c.TELEPHONE1, c.TELEPHONE2, c.ADRESSE_MAIL, c.LINKED_IN, c.REG_LANGUE,"
            + " c.COMMENTAIRE, c.CREATION_DH, c.MODIF_DH, t.LIBELLE FROM CONTACT c"
            + " LEFT JOIN TIERS t ON c.LIAISON_TYPE = @liaisonType AND c.IDLIAISON = t.IDTIERS"
            + " WHERE trim(coalesce(c.ADRESSE_MAIL, '')) <> '' ";

        if (recherche.Length > 0)
        {
            sql += "AND (c.NOM LIKE @motif OR c.PRENOM LIKE @motif OR c.TYPE LIKE @motif"
                + "   OR c.ADRESSE_MAIL LIKE @motif OR t.LIBELLE LIKE @motif) ";
        }

        sql += "ORDER BY c.NOM, c.PRENOM";

        using (var connexion = Database.OuvreConnexion())
        using (var commande = new SqliteCommand(sql, connexion))
        {
            commande.Parameters.AddWithValue("@liaisonType", "TIERS");

            if (recherche.Length > 0)
            {
                commande.Parameters.AddWithValue("@motif", "%" + recherche + "%");
            }

            using (SqliteDataReader lecteur = commande.ExecuteReader())
            {
                while (lecteur.Read())
                {
                    Contact contact = LireLigne(lecteur);
                    contact.TiersLibelle = lecteur.IsDBNull(14) ? "" : lecteur.GetString(14);
                    resultats.Add(contact);
                }

                return resultats;
            }
        }
    }

    public int Compter()
    {
        using (var connexion = Database.OuvreConnexion())
        using (var commande = new SqliteCommand("SELECT COUNT(*) FROM CONTACT", connexion))
        {
            // COUNT(*) comes back as a 64-bit integer, and Convert.ToInt32 narrows it. It throws
            // OverflowException past Int32.MaxValue.
            return Convert.ToInt32(commande.ExecuteScalar());
        }
    }

    public Contact? TrouveParId(long idContact)
    {
        using (var connexion = Database.OuvreConnexion())
        using (var commande = new SqliteCommand(
            "SELECT IDCONTACT, LIAISON_TYPE, IDLIAISON, TYPE, NOM, PRENOM, TELEPHONE1, "
            + "TELEPHONE2, ADRESSE_MAIL, LINKED_IN, REG_LANGUE, COMMENTAIRE, "
            + "CREATION_DH, MODIF_DH FROM CONTACT WHERE IDCONTACT = @id", connexion))
        {
            commande.Parameters.AddWithValue("@id", idContact);

            using (SqliteDataReader lecteur = commande.ExecuteReader())
            {
                // Only the first row is read, since the id is the key. An unknown id yields null.
                return lecteur.Read() ? LireLigne(lecteur) : null;
            }
        }
    }

    public long Enregistrer(Contact contact)
    {
        // An id of zero or less means not yet stored. Because Creer writes the new id back into
        // the object, saving the same instance a second time goes through Modifier.
        if (contact.IdContact <= 0)
        {
            return Creer(contact);
        }

        return Modifier(contact);
    }

    private long Creer(Contact contact)
    {
        // The timestamp is set on the object before the insert, so the caller sees the same local
        // time that is stored.
        contact.CreationDh = DateTime.Now;

        using (var connexion = Database.OuvreConnexion())
        using (var commande = new SqliteCommand(
            "INSERT INTO CONTACT (LIAISON_TYPE, IDLIAISON, TYPE, NOM, PRENOM, "
            + "TELEPHONE1, TELEPHONE2, ADRESSE_MAIL, LINKED_IN, REG_LANGUE, "
            + "COMMENTAIRE, CREATION_DH) "
            + "VALUES (@liaisonType, @idLiaison, @type, @nom, @prenom, @tel1, "
            + "@tel2, @mail, @linkedIn, @regLangue, @commentaire, @creationDh)", connexion))
        {
            AjouteParametresCommuns(commande, contact);
            commande.Parameters.AddWithValue("@creationDh", contact.CreationDh);
            commande.ExecuteNonQuery();

            // last_insert_rowid is tracked per connection, so it has to run on this same
            // connection right after the insert to return the new row's id.
            using (var commandeId = new SqliteCommand("SELECT last_insert_rowid()", connexion))
            {
                // SQLite returns this value as Int64, which is why the cast to long holds.
                contact.IdContact = (long)commandeId.ExecuteScalar()!;
                return contact.IdContact;
            }
        }
    }

    private long Modifier(Contact contact)
    {
        // CREATION_DH is absent from the UPDATE, so the creation time is kept. An id that matches
        // no row updates nothing and is still returned.
        contact.ModifDh = DateTime.Now;

        using (var connexion = Database.OuvreConnexion())
        using (var commande = new SqliteCommand(
            "UPDATE CONTACT SET LIAISON_TYPE = @liaisonType, IDLIAISON = @idLiaison, "
            + "TYPE = @type, NOM = @nom, PRENOM = @prenom, TELEPHONE1 = @tel1, "
            + "TELEPHONE2 = @tel2, ADRESSE_MAIL = @mail, LINKED_IN = @linkedIn, "
            + "REG_LANGUE = @regLangue, COMMENTAIRE = @commentaire, MODIF_DH = @modifDh "
            + "WHERE IDCONTACT = @id", connexion))
        {
            AjouteParametresCommuns(commande, contact);
            commande.Parameters.AddWithValue("@modifDh", contact.ModifDh);
            commande.Parameters.AddWithValue("@id", contact.IdContact);
            commande.ExecuteNonQuery();

            return contact.IdContact;
        }
    }

    public void Supprimer(long idContact)
    {
        using (var connexion = Database.OuvreConnexion())
        using (var commande = new SqliteCommand(
            "DELETE FROM CONTACT WHERE IDCONTACT = @id", connexion))
        {
            commande.Parameters.AddWithValue("@id", idContact);
            // The GED cleanup runs only after the row delete, and no transaction spans the two
            // steps.
            commande.ExecuteNonQuery();
            // Documents GED associes a la fiche.
            Ged.SupprimerPourFiche("CONTACT", idContact);
        }
    }

    private static void AjouteParametresCommuns(SqliteCommand commande, Contact contact)
    {
        // Unlike the searches, which bind the constant "TIERS", saving binds the contact's own
        // LiaisonType. The parameter names must match those used in both the INSERT and the UPDATE
        // text.
        commande.Parameters.AddWithValue("@liaisonType", contact.LiaisonType);
        commande.Parameters.AddWithValue("@idLiaison", contact.IdLiaison);
        commande.Parameters.AddWithValue("@type", contact.Type);
        commande.Parameters.AddWithValue("@nom", contact.Nom);
        commande.Parameters.AddWithValue("@prenom", contact.Prenom);
        commande.Parameters.AddWithValue("@tel1", contact.Telephone1);
        commande.Parameters.AddWithValue("@tel2", contact.Telephone2);
        commande.Parameters.AddWithValue("@mail", contact.AdresseMail);
        commande.Parameters.AddWithValue("@linkedIn", contact.LinkedIn);
        commande.Parameters.AddWithValue("@regLangue", contact.RegLangue);
        commande.Parameters.AddWithValue("@commentaire", contact.Commentaire);
    }

    private static Contact LireLigne(SqliteDataReader lecteur)
    {
        // The indexes 0 to 13 must match the SELECT order of every query that calls this method.
        // LIAISON_TYPE, IDLIAISON and CREATION_DH are read with no null check, so those columns
        // must hold values. Nullable text columns become empty strings, and ModifDh stays null
        // until the contact is first updated.
        return new Contact
        {
            IdContact = lecteur.GetInt64(0),
            LiaisonType = lecteur.GetString(1),
            IdLiaison = lecteur.GetInt64(2),
            Type = lecteur.IsDBNull(3) ? "" : lecteur.GetString(3),
            Nom = lecteur.IsDBNull(4) ? "" : lecteur.GetString(4),
            Prenom = lecteur.IsDBNull(5) ? "" : lecteur.GetString(5),
            Telephone1 = lecteur.IsDBNull(6) ? "" : lecteur.GetString(6),
            Telephone2 = lecteur.IsDBNull(7) ? "" : lecteur.GetString(7),
            AdresseMail = lecteur.IsDBNull(8) ? "" : lecteur.GetString(8),
            LinkedIn = lecteur.IsDBNull(9) ? "" : lecteur.GetString(9),
            RegLangue = lecteur.IsDBNull(10) ? "" : lecteur.GetString(10),
            Commentaire = lecteur.IsDBNull(11) ? "" : lecteur.GetString(11),
            CreationDh = lecteur.GetDateTime(12),
            ModifDh = lecteur.IsDBNull(13) ? null : lecteur.GetDateTime(13)
        };
    }
}

using System;
using System.Collections.Generic;
using Microsoft.Data.Sqlite;
using MesMissions.Models;

namespace MesMissions.Data
{
    /// <summary>
    /// Persistance des outils externes : la liste complete ou les seuls outils actifs, leur gestion,
    /// ainsi que le nettoyage des textes de dialogue rattaches a un outil supprime.
    /// </summary>
    public class OutilExterneRepository
    {
        private const string Colonnes =
            "IDOUTIL_EXTERNE, LIBELLE, CHEMIN, ARGUMENTS, DOSSIER_TRAVAIL, ORDRE, ACTIF, CONFIRMER, CREATION_DH, MODIF_DH";

        /// <summary>
        /// Tous les outils, inactifs compris, dans l'ordre d'affichage.
        /// </summary>
        public List<OutilExterne> ListerTout()
        {
            return Lister(false);
        }

        /// <summary>
        /// Les seuls outils actifs, dans l'ordre d'affichage.
        /// </summary>
        public List<OutilExterne> ListerActifs()
        {
            return Lister(true);
        }

        private List<OutilExterne> Lister(bool actifsSeulement)
        {
            List<OutilExterne> liste = new List<OutilExterne>();
            using (SqliteConnection connexion = Database.OuvreConnexion())
            using (SqliteCommand commande = new SqliteCommand(
                "SELECT " + Colonnes + " FROM OUTIL_EXTERNE " +
                (actifsSeulement ? "WHERE ACTIF = 1 " : "") + "ORDER BY ORDRE, LIBELLE", connexion))
            using (SqliteDataReader lecteur = commande.ExecuteReader())
            {
                while (lecteur.Read())
                {
                    liste.Add(LireLigne(lecteur));
                }
                return liste;
            }
        }

        /// <summary>
        /// Retourne l'outil demande, ou null s'il n'existe pas.
        /// </summary>
        public OutilExterne TrouveParId(long idOutil)
        {
            using (SqliteConnection connexion = Database.OuvreConnexion())
            using (SqliteCommand commande = new SqliteCommand(
                "SELECT " + Colonnes + " FROM OUTIL_EXTERNE WHERE IDOUTIL_EXTERNE = @id", connexion))
            {
                commande.Parameters.AddWithValue("@id", idOutil);
                using (SqliteDataReader lecteur = commande.ExecuteReader())
                {
                    return lecteur.Read() ? LireLigne(lecteur) : null;
                }
            }
        }

        /// <summary>
        /// Cree la ligne si IDOUTIL_EXTERNE vaut 0, sinon met a jour ; retourne l'identifiant
        /// de la ligne dans les deux cas (a reporter sur l'objet en mémoire).
        /// </summary>
        public long Enregistrer(OutilExterne outil)
        {
            using (SqliteConnection connexion = Database.OuvreConnexion())
            {
                if (outil.IdOutilExterne > 0)
                {
                    using (SqliteCommand maj = new SqliteCommand(
                        "UPDATE OUTIL_EXTERNE SET LIBELLE = @libelle, CHEMIN = @chemin, " +
                        "ARGUMENTS = @arguments, DOSSIER_TRAVAIL = @dossier, ORDRE = @ordre, " +
                        "ACTIF = @actif, CONFIRMER = @confirmer, MODIF_DH = @dh " +
                        "WHERE IDOUTIL_EXTERNE = @id", connexion))
                    {
                        Poser(maj, outil);
                        maj.Parameters.AddWithValue("@dh", DateTime.Now);
                        maj.Parameters.AddWithValue("@id", outil.IdOutilExterne);
                        maj.ExecuteNonQuery();
                    }
                    // On update the id is already known and is returned unchanged.
                    return outil.IdOutilExterne;
                }

                // An order of 0 or less means "put at the end". For example, if the largest order
                // is 3, the new tool gets 4. This only happens on creation; an update keeps the
                // value it is given.
                if (outil.Ordre <= 0)
                {
                    outil.Ordre = OrdreMax() + 1;
                }

                // last_insert_rowid() runs in the same command on the same connection, so it
                // returns the id of this insert. SQLite returns it as a 64-bit integer, hence the
                // cast to long.
                using (SqliteCommand creation = new SqliteCommand(
                    "INSERT INTO OUTIL_EXTERNE (LIBELLE, CHEMIN, ARGUMENTS, DOSSIER_TRAVAIL, ORDRE, ACTIF, CONFIRMER, CREATION_DH) " +
                    "VALUES (@libelle, @chemin, @arguments, @dossier, @ordre, @actif, @confirmer, @dh); " +
                    "SELECT last_insert_rowid();", connexion))
                {
                    Poser(creation, outil);
                    creation.Parameters.AddWithValue("@dh", DateTime.Now);
                    outil.IdOutilExterne = (long)creation.ExecuteScalar();
                }
                return outil.IdOutilExterne;
            }
        }

        /// <summary>
        /// Pose les parametres communs a la creation et a la mise a jour.
        /// </summary>
        private static void Poser(SqliteCommand commande, OutilExterne outil)
        {
            commande.Parameters.AddWithValue("@libelle", outil.Libelle);
            commande.Parameters.AddWithValue("@chemin", outil.Chemin);
            commande.Parameters.AddWithValue("@arguments", outil.Arguments);
            commande.Parameters.AddWithValue("@dossier", outil.DossierTravail);
            commande.Parameters.AddWithValue("@ordre", outil.Ordre);
            // Booleans are stored as 1/0 integers, which is what LireLigne reads back.
            commande.Parameters.AddWithValue("@actif", outil.Actif ? 1 : 0);
            commande.Parameters.AddWithValue("@confirmer", outil.Confirmer ? 1 : 0);
        }

        /// <summary>
        /// Plus grand numero d'ordre utilise (0 si la table est vide).
        /// </summary>
        public int OrdreMax()
        {
            using (SqliteConnection connexion = Database.OuvreConnexion())
            using (SqliteCommand commande = new SqliteCommand(
                "SELECT COALESCE(MAX(ORDRE), 0) FROM OUTIL_EXTERNE", connexion))
            {
                return Convert.ToInt32(commande.ExecuteScalar());
            }
        }

        /// <summary>
        /// Modifie le numero d'ordre (un seul champ, sans repasser par l'enregistrement complet).
        /// </summary>
        public void MettreAJourOrdre(long idOutil, int ordre)
        {
            // No uniqueness check is made, so two tools can end up with the same order number. The
            // listing then falls back to LIBELLE.
            using (SqliteConnection connexion = Database.OuvreConnexion())
            using (SqliteCommand commande = new SqliteCommand(
                "UPDATE OUTIL_EXTERNE SET ORDRE = @ordre, MODIF_DH = @dh WHERE IDOUTIL_EXTERNE = @id", connexion))
            {
                commande.Parameters.AddWithValue("@ordre", ordre);
                commande.Parameters.AddWithValue("@dh", DateTime.Now);
                commande.Parameters.AddWithValue("@id", idOutil);
                commande.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Supprime l'outil et les textes de demande de confirmation rattaches a lui
        /// (code DIALOGUE_CONFIG = "OUTIL_" + identifiant).
        /// </summary>
        public void Supprimer(long idOutil)
        {
            // The dialog code is built from the id. For example, tool 12 gives "OUTIL_12".
            string code = "OUTIL_" + idOutil;
            using (SqliteConnection connexion = Database.OuvreConnexion())
            using (SqliteTransaction transaction = connexion.BeginTransaction())
            {
                using (SqliteCommand texte = new SqliteCommand(
                    "DELETE FROM DIALOGUE_CONFIG WHERE CODE = @code", connexion, transaction))
                {
                    texte.Parameters.AddWithValue("@code", code);
                    texte.ExecuteNonQuery();
                }
                using (SqliteCommand outil = new SqliteCommand(
                    "DELETE FROM OUTIL_EXTERNE WHERE IDOUTIL_EXTERNE = @id", connexion, transaction))
                {
                    outil.Parameters.AddWithValue("@id", idOutil);
                    outil.ExecuteNonQuery();
                }
                transaction.Commit();
            }
        }

        /// <summary>
        /// Construit un outil a partir de la ligne courante du lecteur.
        /// </summary>
        private static OutilExterne LireLigne(SqliteDataReader lecteur)
        {
            // A NULL ACTIF or CONFIRMER reads as false, and a NULL ORDRE reads as 0. The indexes
            // follow the order of Colonnes.
            OutilExterne outil = new OutilExterne
            {
                IdOutilExterne = lecteur.GetInt64(0),
                Libelle = lecteur.IsDBNull(1) ? "" : lecteur.GetString(1),
                Chemin = lecteur.IsDBNull(2) ? "" : lecteur.GetString(2),
                Arguments = lecteur.IsDBNull(3) ? "" : lecteur.GetString(3),
                DossierTravail = lecteur.IsDBNull(4) ? "" : lecteur.GetString(4),
                Ordre = lecteur.IsDBNull(5) ? 0 : lecteur.GetInt32(5),
                Actif = !lecteur.IsDBNull(6) && lecteur.GetInt32(6) != 0,
                Confirmer = !lecteur.IsDBNull(7) && lecteur.GetInt32(7) != 0,
                CreationDh = lecteur.GetDateTime(8),
                ModifDh = lecteur.IsDBNull(9) ? null : lecteur.GetDateTime(9),
            };
            return outil;
        }
    }
}

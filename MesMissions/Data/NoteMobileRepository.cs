/*
 * Stores notes coming from the mobile in NOTE_MOBILE, each method opening and closing its own
 * connection through Database.OuvreConnexion. A note's state lives in ETAT: Importer writes new
 * rows at 0, MarquerConvertie moves them to 1 and Supprimer moves them to 2. Both of those updates
 * act only on rows still at 0, so a note leaves the pending state at most once. Lister and
 * TrouveParId select the columns in Colonnes and turn each row into a NoteMobile through Lire.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Microsoft.Data.Sqlite;
using MesMissions.Models;

namespace MesMissions.Data
{
    /// <summary>
    /// Persistance des notes recues du mobile dans la table <c>NOTE_MOBILE</c> : import (avec dedoublonnage sur
    /// l'id distant), lecture par filtre, suppression et marquage d'une note comme realisee.
    /// </summary>
    public class NoteMobileRepository
    {
        /// <summary>
        /// The column order here fixes the ordinals that Lire reads, so adding or moving a column
        /// means changing Lire the same way.
        /// </summary>
        private const string Colonnes =
            "IDNOTE_MOBILE, ID_DISTANT, TEXTE, TYPE_NOTE, IDMISSION, MISSION_LIBELLE, SAISIE_LE, RECEPTION_DH, " +
            "ETAT, CIBLE_TABLE, CIBLE_ID, CONVERSION_DH";

        /// <summary>
        /// Ecrit les notes recues ; une note deja connue (meme id distant) n'est pas recreee.
        /// </summary>
        public int Importer(IEnumerable<NoteMobile> notes)
        {
            using (SqliteConnection connexion = Database.OuvreConnexion())
            using (SqliteTransaction transaction = connexion.BeginTransaction())
            {
                // ExecuteNonQuery returns 1 for an inserted row and 0 for a row skipped by INSERT
                // OR IGNORE, so the total counts only new notes; three notes with one already
                // present give 2.
                int nbImportees = 0;
                // The time is taken once before the loop, so every note of one import gets the
                // same reception and creation time.
                DateTime maintenant = DateTime.Now;

                foreach (NoteMobile note in notes)
                {
                    // A note with an empty remote id is skipped and does not count in the total.
                    if (note.IdDistant.Length == 0)
                    {
                        continue;
                    }

                    using SqliteCommand commande = new SqliteCommand(
                        "INSERT OR IGNORE INTO NOTE_MOBILE " +
                        "(ID_DISTANT, TEXTE, TYPE_NOTE, IDMISSION, MISSION_LIBELLE, SAISIE_LE, RECEPTION_DH, ETAT, CIBLE_ID, CREATION_DH) " +
                        "VALUES (@id, @texte, @type, @mission, @libelle, @saisie, @reception, 0, 0, @creation)",
                        connexion, transaction);
                    commande.Parameters.AddWithValue("@id", note.IdDistant);
                    commande.Parameters.AddWithValue("@texte", note.Texte);
                    commande.Parameters.AddWithValue("@type", TypesNoteMobile.Normaliser(note.Type));
                    commande.Parameters.AddWithValue("@mission", note.IdMission);
                    // The mission label is stored only when the mission id is positive; otherwise
                    // an empty string is written.
                    commande.Parameters.AddWithValue("@libelle", note.IdMission > 0 ? note.MissionLibelle : "");
                    commande.Parameters.AddWithValue("@saisie", note.SaisieLe);
                    commande.Parameters.AddWithValue("@reception", maintenant);
                    commande.Parameters.AddWithValue("@creation", maintenant);
                    nbImportees += commande.ExecuteNonQuery();
                }

                // If any insert throws, Commit is never reached and disposing the transaction
                // rolls it back, so a failed import leaves no partial rows.
                transaction.Commit();
                return nbImportees;
            }
        }

        /// <summary>
        /// Liste les notes d'un filtre (par defaut les notes du mobile pas encore traitees).
        /// </summary>
        public List<NoteMobile> Lister(FiltreNotesMobiles filtre = FiltreNotesMobiles.EnAttente)
        {
            // Any filter other than EnAttente or Converties selects states 0 and 1 together, so a
            // deleted note (state 2) never comes back from this method.
            string condition = filtre switch
            {
                FiltreNotesMobiles.EnAttente => "ETAT = 0",
                FiltreNotesMobiles.Converties => "ETAT = 1",
                _ => "ETAT IN (0, 1)"
            };

            using (SqliteConnection connexion = Database.OuvreConnexion())
            using (SqliteCommand commande = new SqliteCommand(
                "SELECT " + Colonnes + " FROM NOTE_MOBILE WHERE " + condition, connexion))
            {
                List<NoteMobile> notes = new List<NoteMobile>();
                using SqliteDataReader lecteur = commande.ExecuteReader();
                while (lecteur.Read())
                {
                    notes.Add(Lire(lecteur));
                }
                // The sort happens in memory. The newest Saisie comes first, falling back to
                // ReceptionDh when Saisie is null, and the higher id breaks ties.
                return notes
                    .OrderByDescending(note => note.Saisie ?? note.ReceptionDh)
                    .ThenByDescending(note => note.IdNoteMobile)
                    .ToList();
            }
        }

        /// <summary>
        /// La note demandee, ou null si elle n'existe pas.
        /// </summary>
        public NoteMobile TrouveParId(long idNoteMobile)
        {
            using (SqliteConnection connexion = Database.OuvreConnexion())
            using (SqliteCommand commande = new SqliteCommand(
                "SELECT " + Colonnes + " FROM NOTE_MOBILE WHERE IDNOTE_MOBILE = @id", connexion))
            {
                commande.Parameters.AddWithValue("@id", idNoteMobile);
                using SqliteDataReader lecteur = commande.ExecuteReader();
                return lecteur.Read() ? Lire(lecteur) : null;
            }
        }

        /// <summary>
        /// Le nombre de notes du mobile pas encore traitees.
        /// </summary>
        public int CompterEnAttente()
        {
            using (SqliteConnection connexion = Database.OuvreConnexion())
            using (SqliteCommand commande = new SqliteCommand(
                "SELECT COUNT(*) FROM NOTE_MOBILE WHERE ETAT = 0", connexion))
            {
                // The count uses the same condition as the EnAttente filter of Lister, so it
                // matches that list's length.
                return Convert.ToInt32(commande.ExecuteScalar());
            }
        }

        /// <summary>
        /// Supprime (de facon logique) une note pas encore traitee.
        /// </summary>
        public bool Supprimer(long idNoteMobile)
        {
            // The row is kept rather than removed: it moves to state 2 and its text is cleared.
            // Because of ETAT = 0, a converted, already deleted or missing note is left as is and
            // the method returns false.
            using (SqliteConnection connexion = Database.OuvreConnexion())
            using (SqliteCommand commande = new SqliteCommand(
                "UPDATE NOTE_MOBILE SET ETAT = 2, TEXTE = '', MODIF_DH = @modif " +
                "WHERE IDNOTE_MOBILE = @id AND ETAT = 0", connexion))
            {
                commande.Parameters.AddWithValue("@id", idNoteMobile);
                commande.Parameters.AddWithValue("@modif", DateTime.Now);
                return commande.ExecuteNonQuery() > 0;
            }
        }

        /// <summary>
        /// Note une note du mobile comme traitee : elle est liee a <paramref name="idCible"/> dans <paramref name="table"/>.
        /// </summary>
        public bool MarquerConvertie(long idNoteMobile, string table, long idCible)
        {
            // Returns false when the note is missing or no longer pending, so a note cannot be
            // converted twice or after deletion. A single @quand value sets both CONVERSION_DH and
            // MODIF_DH.
            using (SqliteConnection connexion = Database.OuvreConnexion())
            using (SqliteCommand commande = new SqliteCommand(
                "UPDATE NOTE_MOBILE SET ETAT = 1, CIBLE_TABLE = @table, CIBLE_ID = @cible, " +
                "CONVERSION_DH = @quand, MODIF_DH = @quand " +
                "WHERE IDNOTE_MOBILE = @id AND ETAT = 0", connexion))
            {
                commande.Parameters.AddWithValue("@id", idNoteMobile);
                commande.Parameters.AddWithValue("@table", table);
                commande.Parameters.AddWithValue("@cible", idCible);
                commande.Parameters.AddWithValue("@quand", DateTime.Now);
                return commande.ExecuteNonQuery() > 0;
            }
        }

        /// <summary>
        /// Construit une note a partir de la ligne courante du lecteur.
        /// </summary>
        private static NoteMobile Lire(SqliteDataReader lecteur)
        {
            // Nullable text columns fall back to an empty string, and a null CONVERSION_DH gives
            // null. The id, remote id, mission id, reception time, state and target id are read
            // without a null check. ETAT is read as an integer and cast straight to
            // EtatNoteMobile.
            NoteMobile note = new NoteMobile
            {
                IdNoteMobile = lecteur.GetInt64(0),
                IdDistant = lecteur.GetString(1),
                Texte = lecteur.IsDBNull(2) ? "" : lecteur.GetString(2),
                Type = lecteur.IsDBNull(3) ? "" : lecteur.GetString(3),
                IdMission = lecteur.GetInt64(4),
                MissionLibelle = lecteur.IsDBNull(5) ? "" : lecteur.GetString(5),
                SaisieLe = lecteur.IsDBNull(6) ? "" : lecteur.GetString(6),
                ReceptionDh = lecteur.GetDateTime(7),
                Etat = (EtatNoteMobile)lecteur.GetInt64(8),
                CibleTable = lecteur.IsDBNull(9) ? "" : lecteur.GetString(9),
                CibleId = lecteur.GetInt64(10),
                ConversionDh = lecteur.IsDBNull(11) ? null : lecteur.GetDateTime(11),
            };
            return note;
        }
    }
}

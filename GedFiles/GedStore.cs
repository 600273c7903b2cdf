using System.Data.Common;
using System.Globalization;
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;

namespace GedFiles;

/// <summary>
/// La GED d'une base : ses fichiers, leur contenu, et à quoi ils sont rattachés.
///
/// Les métadonnées et les liens tiennent en quelques lignes chacun ; le <c>BLOB</c>
/// reste seul, dans une table à part qu'aucune requête de liste ne lit. Lister
/// les fichiers d'un dossier ne ramène donc pas un mégaoctet.
///
/// Un même fichier peut être rattaché à plusieurs fiches — c'est tout l'intérêt
/// d'une GED : déposer un rapport une fois, où qu'on le rende visible. Quand la
/// dernière fiche le quitte, le fichier est supprimé.
/// </summary>
public sealed class GedStore
{
    /// <summary>
    /// Plafond d'un fichier. Un seul est chargé en mémoire pour être affiché,
    /// joint à un mail ou extrait ; un document plus lourd n'a rien à faire dans
    /// ces bases, c'est affaire d'un stockage documentaire dédié.
    /// </summary>
    public const long TailleMaximale = 100L << 20;

    /// <summary>
    /// 81,920 bytes. This one buffer size serves the file streams, the BLOB write loop and the BLOB
    /// copy. It keeps each array under the 85,000-byte large object heap threshold.
    /// </summary>
    const int TailleTampon = 80 * 1024;

    /// <summary>
    /// This key names the only row of GED_MODULE that the module reads. Its value is the schema
    /// number stored as text.
    /// </summary>
    const string CleVersion = "VERSION_SCHEMA";

    /// <summary>
    /// Initialiser refuses a base whose stored number is higher than this one. Raising it makes the
    /// older modules refuse every base that this one initialises.
    /// </summary>
    const int VersionSchema = 1;

    /// <summary>
    /// Every statement is IF NOT EXISTS, so running this again on an existing base changes nothing.
    /// There are no foreign keys: SupprimerFichier alone keeps links, content and metadata
    /// consistent. The UNIQUE on ID_FICHIER gives each file at most one content row, so
    /// RangDuContenu finds a single rowid.
    /// </summary>
    const string Creation =
        "CREATE TABLE IF NOT EXISTS GED_MODULE (\n"
      + "    CLE    TEXT PRIMARY KEY,\n"
      + "    VALEUR TEXT\n"
      + ");\n"
      + "\n"
      + "-- Les métadonnées : ce que les listes affichent, sans jamais toucher au binaire.\n"
      + "CREATE TABLE IF NOT EXISTS GED_FICHIER (\n"
      + "    ID          TEXT PRIMARY KEY,       -- GUID\n"
      + "    TITRE       TEXT NOT NULL,\n"
      + "    NOM_ORIGINE TEXT NOT NULL,\n"
      + "    EXTENSION   TEXT NOT NULL,          -- '.pdf', vide sans extension\n"
      + "    TYPE_MIME   TEXT NOT NULL,\n"
      + "    TAILLE      INTEGER NOT NULL,       -- octets\n"
      + "    EMPREINTE   TEXT NOT NULL,          -- SHA-256, hexadécimal\n"
      + "    CREATION_DH TEXT NOT NULL,\n"
      + "    MODIF_DH    TEXT\n"
      + ");\n"
      + "\n"
      + "-- Le binaire, à part. La clé entière est l'alias du rowid : la lecture et\n"
      + "-- l'écriture en flux (sqlite3_blob_open) désignent une ligne par son rowid.\n"
      + "CREATE TABLE IF NOT EXISTS GED_CONTENU (\n"
      + "    ROWID_CONTENU INTEGER PRIMARY KEY,\n"
      + "    ID_FICHIER    TEXT NOT NULL UNIQUE,\n"
      + "    CONTENU       BLOB NOT NULL\n"
      + ");\n"
      + "\n"
      + "-- À quoi un fichier est rattaché, et pour quel outil. L'identifiant de la fiche\n"
      + "-- est du texte : il reçoit les entiers d'une application comme les GUID d'une\n"
      + "-- autre.\n"
      + "CREATE TABLE IF NOT EXISTS GED_LIEN (\n"
      + "    ID_FICHIER  TEXT NOT NULL,\n"
      + "    APPLICATION TEXT NOT NULL,\n"
      + "    ENTITE      TEXT NOT NULL,\n"
      + "    ID_ENTITE   TEXT NOT NULL,\n"
      + "    CREATION_DH TEXT NOT NULL,\n"
      + "    PRIMARY KEY (ID_FICHIER, APPLICATION, ENTITE, ID_ENTITE)\n"
      + ");\n"
      + "\n"
      + "CREATE INDEX IF NOT EXISTS IX_GED_LIEN_ENTITE ON GED_LIEN (APPLICATION, ENTITE, ID_ENTITE);";

    /// <summary>
    /// Not readonly because ChangerCle replaces it. Each connection reads it when it is opened.
    /// </summary>
    string _cle;

    public GedStore(string cheminBase, string cle, string application)
    {
        // A relative path would depend on the process's current directory, so the same store could
        // open different files.
        if (!Path.IsPathFullyQualified(cheminBase))
            throw new ArgumentException("Le chemin de la base doit être complet.", nameof(cheminBase));
        if (string.IsNullOrWhiteSpace(application))
            throw new ArgumentException("L'application doit être nommée.", nameof(application));

        CheminBase = cheminBase;
        Application = application;
        _cle = cle;
    }

    /// <summary>Chemin de la base SQLite hébergeant la GED.</summary>
    public string CheminBase { get; }

    /// <summary>Application à qui appartiennent les fichiers qu'on y rattache.</summary>
    public string Application { get; }

    /// <summary>
    /// Crée la GED s'il n'y en a pas et y inscrit la version de son schéma.
    /// Aucun fichier n'est perdu : cette GED ne fait qu'ajouter des tables.
    /// </summary>
    public void Initialiser()
    {
        // GetDirectoryName returns null for a root path, and there is nothing to create then.
        string? dossier = Path.GetDirectoryName(CheminBase);
        if (!string.IsNullOrEmpty(dossier)) Directory.CreateDirectory(dossier);

        // Only this call may create the file. Every other call opens ReadWrite, so a missing base
        // fails instead of being created empty without tables.
        using var connexion = Ouvrir(creer: true);
        using (var commande = connexion.CreateCommand())
        {
            commande.CommandText = Creation;
            commande.ExecuteNonQuery();
        }

        // Une base déjà versionnée est acceptée, sauf si elle vient d'une version
        // plus récente que ce module.
        using var lecture = connexion.CreateCommand();
        lecture.CommandText = "SELECT VALEUR FROM GED_MODULE WHERE CLE = @cle";
        lecture.Parameters.AddWithValue("@cle", CleVersion);
        // ExecuteScalar returns null when there is no row, which sends the call to the insert
        // below.
        if (lecture.ExecuteScalar() is string montee)
        {
            if (int.TryParse(montee, out int version) && version > VersionSchema)
                throw new GedVersionException(version);
            // An already versioned base keeps its row. A second insert would also break the
            // primary key on CLE.
            return;
        }

        using var inscription = connexion.CreateCommand();
        inscription.CommandText = "INSERT INTO GED_MODULE (CLE, VALEUR) VALUES (@cle, @valeur)";
        inscription.Parameters.AddWithValue("@cle", CleVersion);
        inscription.Parameters.AddWithValue("@valeur", VersionSchema.ToString());
        inscription.ExecuteNonQuery();
    }

    SqliteConnection Ouvrir(bool creer = false)
    {
        // The Password makes the provider key the connection as soon as it is opened, so every
        // caller sees the base under the current _cle.
        var constructeur = new SqliteConnectionStringBuilder
        {
            DataSource = CheminBase,
            Mode = creer ? SqliteOpenMode.ReadWriteCreate : SqliteOpenMode.ReadWrite,
            Password = _cle,
        };
        // Pools are keyed by connection string. After a key change the new string gets a separate
        // pool.
        var connexion = new SqliteConnection(constructeur.ToString());
        connexion.Open();
        return connexion;
    }

    /// <summary>
    /// Change la clé de chiffrement de la GED ; les connexions suivantes
    /// s'ouvrent avec la nouvelle.
    /// </summary>
    public void ChangerCle(string nouvelleCle)
    {
        using (var connexion = Ouvrir())
        {
            using var commande = connexion.CreateCommand();
            // quote() turns the key into a SQL literal with its quotes doubled, for example ab'c
            // becomes 'ab''c'. That literal is what gets concatenated below.
            commande.CommandText = "SELECT quote($cle);";
            commande.Parameters.AddWithValue("$cle", nouvelleCle);
            // SQLite ne lie pas de paramètre dans PRAGMA : on passe par quote().
            string chiffree = (string)commande.ExecuteScalar()!;

            commande.Parameters.Clear();
            // This runs on a connection keyed with the old key, which is the only one that can
            // still read the base.
            commande.CommandText = "PRAGMA rekey = " + chiffree;
            commande.ExecuteNonQuery();
        }

        // Pooled connections were opened under the old key, so they are closed here. _cle changes
        // only after rekey succeeds: if rekey throws, the store keeps the key the file still uses.
        SqliteConnection.ClearAllPools();
        _cle = nouvelleCle;
    }

    // ---------- Cycle de vie du fichier

    /// <summary>
    /// Recopie la base de la GED dans un fichier neuf, à chaud.
    ///
    /// La cible est un fichier neuf, jamais écrasé en silence. Elle est chiffrée
    /// sous la même clé que la GED.
    /// </summary>
    public void Sauvegarder(string cheminDestination)
    {
        if (!Path.IsPathFullyQualified(cheminDestination))
            throw new ArgumentException("Le chemin de la sauvegarde doit être complet.", nameof(cheminDestination));
        // ReadWriteCreate would open an existing base and BackupDatabase would overwrite its
        // content. This check is what keeps the target new.
        if (File.Exists(cheminDestination))
            throw new IOException("Une sauvegarde porte déjà ce nom : " + cheminDestination);

        using var source = Ouvrir();

        var constructeur = new SqliteConnectionStringBuilder
        {
            DataSource = cheminDestination,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Password = _cle,
            // Un fichier qu'on fabrique et qu'on va refermer tout de suite : pas
            // de pool, pour qu'il soit libéré dès la fin de la copie.
            Pooling = false,
        };
        using var destination = new SqliteConnection(constructeur.ToString());
        destination.Open();

        // SQLite's online backup copies a consistent image while the source stays open to other
        // writers.
        source.BackupDatabase(destination);
    }

    /// <summary>
    /// Rattache un fichier du disque à une fiche.
    ///
    /// Le contenu est lu en flux, par tampons successifs : la mémoire utilisée ne
    /// dépend pas de la taille du fichier (voir <see cref="TailleMaximale"/>).
    /// </summary>
    public GedFichier Ajouter(string entite, string idEntite, string cheminSource, string? titre = null)
    {
        // Sharing allows another process to keep writing to the file. That is why EcrireContenu
        // checks for a stream that ends early.
        using var contenu = new FileStream(
            cheminSource, FileMode.Open, FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete, TailleTampon);

        // The extension and MIME type come from this file name. The stream itself is never
        // inspected.
        return Ajouter(entite, idEntite, contenu, Path.GetFileName(cheminSource), titre);
    }

    /// <summary>
    /// Rattache un fichier venu d'un flux : disque, réception d'un composant,
    /// n'importe quelle source. Le <c>nomOrigine</c> fixe l'extension et le type ;
    /// le <c>titre</c> est celui qu'on affichera, nom sans extension par défaut.
    /// </summary>
    public GedFichier Ajouter(string entite, string idEntite, Stream contenu, string nomOrigine, string? titre = null)
    {
        ValiderFiche(entite, idEntite);
        if (string.IsNullOrWhiteSpace(nomOrigine))
            throw new ArgumentException("Le fichier doit avoir un nom.", nameof(nomOrigine));

        // La taille doit être connue avant de lire un seul octet : le champ du
        // BLOB est dimensionné d'un coup, sans jamais tout tenir en mémoire.
        long taille = TailleRestante(contenu);

        // Generated here so that content, metadata and link all share this one identifier.
        var id = Guid.NewGuid();
        // Example: ".PDF" becomes ".pdf", and a name with no extension gives "". TypesMime.De
        // always receives this lowercase form.
        string extension = Path.GetExtension(nomOrigine).ToLowerInvariant();
        string titreRetenu = TitrePar(titre, nomOrigine);
        // Local time, one value for both rows, so the file and its first link carry the same
        // creation instant.
        var maintenant = DateTime.Now;

        using var connexion = Ouvrir();
        // Content, metadata and link go through one transaction. Disposing it without Commit rolls
        // back, so a failure mid-stream leaves no row at all.
        using var transaction = connexion.BeginTransaction();

        // The content goes first because the hash exists only once every byte has been read, and
        // the metadata insert needs it.
        string empreinte = EcrireContenu(connexion, transaction, id, contenu, taille, creation: true);

        using (var commande = connexion.CreateCommand())
        {
            commande.Transaction = transaction;
            commande.CommandText =
                "INSERT INTO GED_FICHIER "
              + "(ID, TITRE, NOM_ORIGINE, EXTENSION, TYPE_MIME, TAILLE, EMPREINTE, CREATION_DH) "
              + "VALUES (@id, @titre, @nom, @extension, @mime, @taille, @empreinte, @dh)";
            commande.Parameters.AddWithValue("@id", id.ToString());
            commande.Parameters.AddWithValue("@titre", titreRetenu);
            commande.Parameters.AddWithValue("@nom", nomOrigine);
            commande.Parameters.AddWithValue("@extension", extension);
            commande.Parameters.AddWithValue("@mime", TypesMime.De(extension));
            commande.Parameters.AddWithValue("@taille", taille);
            commande.Parameters.AddWithValue("@empreinte", empreinte);
            // The provider binds DateTime as text, which LireFichier reads back with GetDateTime.
            commande.Parameters.AddWithValue("@dh", maintenant);
            commande.ExecuteNonQuery();
        }

        using (var commande = connexion.CreateCommand())
        {
            commande.Transaction = transaction;
            commande.CommandText =
                "INSERT INTO GED_LIEN (ID_FICHIER, APPLICATION, ENTITE, ID_ENTITE, CREATION_DH) "
              + "VALUES (@id, @application, @entite, @idEntite, @dh)";
            commande.Parameters.AddWithValue("@id", id.ToString());
            commande.Parameters.AddWithValue("@application", Application);
            commande.Parameters.AddWithValue("@entite", entite);
            commande.Parameters.AddWithValue("@idEntite", idEntite);
            commande.Parameters.AddWithValue("@dh", maintenant);
            commande.ExecuteNonQuery();
        }

        transaction.Commit();

        // Built from local values without re-reading the base. A new file has no MODIF_DH.
        return new GedFichier(
            id, titreRetenu, nomOrigine, extension, TypesMime.De(extension), taille, empreinte, maintenant, null);
    }

    /// <summary>
    /// Remplace le contenu d'un fichier existant par celui d'un disque, sous le
    /// même identifiant : tous les rattachements sont conservés tels quels.
    /// </summary>
    public GedFichier Remplacer(Guid id, string cheminSource)
    {
        using var contenu = new FileStream(
            cheminSource, FileMode.Open, FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete, TailleTampon);

        return Remplacer(id, contenu);
    }

    /// <summary>
    /// Remplace le contenu d'un fichier existant par un contenu venu d'un flux,
    /// sous le même identifiant. Voir <see cref="Remplacer(Guid, string)"/>.
    /// </summary>
    public GedFichier Remplacer(Guid id, Stream contenu)
    {
        // Measured before any connection opens, so an oversized stream fails without touching the
        // base.
        long taille = TailleRestante(contenu);
        var maintenant = DateTime.Now;

        using var connexion = Ouvrir();
        using var transaction = connexion.BeginTransaction();

        // Throws when there is no content row, so an unknown id fails before the metadata update.
        string empreinte = EcrireContenu(connexion, transaction, id, contenu, taille, creation: false);

        using (var commande = connexion.CreateCommand())
        {
            commande.Transaction = transaction;
            commande.CommandText =
                "UPDATE GED_FICHIER SET TAILLE = @taille, EMPREINTE = @empreinte, MODIF_DH = @dh "
              + "WHERE ID = @id";
            commande.Parameters.AddWithValue("@taille", taille);
            commande.Parameters.AddWithValue("@empreinte", empreinte);
            commande.Parameters.AddWithValue("@dh", maintenant);
            commande.Parameters.AddWithValue("@id", id.ToString());

            if (commande.ExecuteNonQuery() == 0) throw new GedFichierIntrouvableException(id);
        }

        transaction.Commit();

        // Read on a new connection after Commit, so the returned metadata is the committed state.
        return Trouver(id) ?? throw new GedFichierIntrouvableException(id);
    }

    /// <summary>
    /// Crée ou remplace le contenu d'un fichier, en flux par tampons successifs,
    /// et retourne son empreinte.
    ///
    /// Le champ du BLOB fait sa taille d'un coup, puis on l'y écrit par tampons :
    /// le fichier n'occupe jamais la mémoire, même transitoirement.
    /// </summary>
    static string EcrireContenu(
        SqliteConnection connexion, SqliteTransaction transaction,
        Guid id, Stream source, long taille, bool creation)
    {
        using (var commande = connexion.CreateCommand())
        {
            commande.Transaction = transaction;
            // zeroblob reserves exactly taille bytes. SqliteBlob cannot resize a value, so the
            // loop below must fill it exactly. The UPDATE keeps the row, and with it its rowid.
            commande.CommandText = creation
                ? "INSERT INTO GED_CONTENU (ID_FICHIER, CONTENU) VALUES (@id, zeroblob(@taille))"
                : "UPDATE GED_CONTENU SET CONTENU = zeroblob(@taille) WHERE ID_FICHIER = @id";
            commande.Parameters.AddWithValue("@id", id.ToString());
            commande.Parameters.AddWithValue("@taille", taille);

            // Only the UPDATE can affect zero rows. A duplicate INSERT throws on the UNIQUE
            // constraint instead.
            if (commande.ExecuteNonQuery() == 0) throw new GedFichierIntrouvableException(id);
        }

        // Looked up inside the same transaction, which still holds the uncommitted insert.
        long rang = RangDuContenu(connexion, transaction, id) ?? throw new GedFichierIntrouvableException(id);

        using var empreinte = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // false opens the BLOB for writing.
        using (var destination = new SqliteBlob(connexion, "GED_CONTENU", "CONTENU", rang, false))
        {
            var tampon = new byte[TailleTampon];

            long restant = taille;
            while (restant > 0)
            {
                // The cast cannot overflow because the minimum is at most 81,920. Example:
                // 1,000,000 bytes take 12 full reads of 81,920 and a last read of 16,960.
                int lu = source.Read(tampon, 0, (int)Math.Min(tampon.Length, restant));
                // The stream ended before the size measured up front, most likely because the file
                // was shortened meanwhile. The exception abandons the transaction.
                if (lu == 0)
                    throw new GedException("Le fichier a changé pendant sa lecture. Réessayez.", null);

                destination.Write(tampon, 0, lu);
                empreinte.AppendData(tampon, 0, lu);
                restant -= lu;
            }
        }

        // Always 64 lowercase hex characters, the form stored in EMPREINTE.
        return Convert.ToHexString(empreinte.GetHashAndReset()).ToLowerInvariant();
    }

    // ---------- Lecture

    /// <summary>
    /// Les fichiers rattachés à une fiche, par titre. Les métadonnées seules :
    /// le <c>BLOB</c> n'est jamais lu pour une liste.
    /// </summary>
    public List<GedFichier> Lister(string entite, string idEntite)
    {
        ValiderFiche(entite, idEntite);

        using var connexion = Ouvrir();
        using var commande = connexion.CreateCommand();
        // CONTENU is never selected, so the listing never reads the BLOB table.
        commande.CommandText =
            "SELECT F.ID, F.TITRE, F.NOM_ORIGINE, F.EXTENSION, F.TYPE_MIME, F.TAILLE, F.EMPREINTE, "
          + "F.CREATION_DH, F.MODIF_DH "
          + "FROM GED_FICHIER F "
          + "JOIN GED_LIEN L ON L.ID_FICHIER = F.ID "
          + "WHERE L.APPLICATION = @application "
          + "AND L.ENTITE = @entite "
          + "AND L.ID_ENTITE = @idEntite";
        commande.Parameters.AddWithValue("@application", Application);
        commande.Parameters.AddWithValue("@entite", entite);
        commande.Parameters.AddWithValue("@idEntite", idEntite);

        var resultat = new List<GedFichier>();
        using var lecteur = commande.ExecuteReader();
        while (lecteur.Read()) resultat.Add(LireFichier(lecteur));

        // The sort is done in .NET rather than in SQL so that accents follow the current culture
        // and case is ignored. Equal titles are ordered by creation time.
        return resultat
            .OrderBy(fichier => fichier.Titre, StringComparer.Create(CultureInfo.CurrentCulture, true))
            .ThenBy(fichier => fichier.CreationDh)
            .ToList();
    }

    /// <summary>Nombre de fichiers rattachés à une fiche.</summary>
    public int Compter(string entite, string idEntite)
    {
        ValiderFiche(entite, idEntite);

        using var connexion = Ouvrir();
        using var commande = connexion.CreateCommand();
        commande.CommandText =
            "SELECT COUNT(*) FROM GED_LIEN "
          + "WHERE APPLICATION = @application "
          + "AND ENTITE = @entite "
          + "AND ID_ENTITE = @idEntite";
        commande.Parameters.AddWithValue("@application", Application);
        commande.Parameters.AddWithValue("@entite", entite);
        commande.Parameters.AddWithValue("@idEntite", idEntite);

        // COUNT comes back as a 64-bit integer, hence the conversion.
        return Convert.ToInt32(commande.ExecuteScalar());
    }

    /// <summary>
    /// Pour chaque fiche d'un type donné, son nombre de fichiers rattachés.
    ///
    /// Les fiches sans fichier n'apparaissent pas : l'appelant lit l'absence comme
    /// zéro, ce qui lui évite un <c>COUNT</c> par fiche dans sa grille.
    /// </summary>
    public Dictionary<string, int> CompterParFiche(string entite)
    {
        if (string.IsNullOrWhiteSpace(entite))
            throw new ArgumentException("Le type de fiche est obligatoire.", nameof(entite));

        using var connexion = Ouvrir();
        using var commande = connexion.CreateCommand();
        commande.CommandText =
            "SELECT ID_ENTITE, COUNT(*) FROM GED_LIEN "
          + "WHERE APPLICATION = @application "
          + "AND ENTITE = @entite "
          + "GROUP BY ID_ENTITE";
        commande.Parameters.AddWithValue("@application", Application);
        commande.Parameters.AddWithValue("@entite", entite);

        // Ordinal comparison: "12" and "012" are two different records, just as in SQL.
        var resultat = new Dictionary<string, int>(StringComparer.Ordinal);
        using var lecteur = commande.ExecuteReader();
        while (lecteur.Read()) resultat[lecteur.GetString(0)] = lecteur.GetInt32(1);

        return resultat;
    }

    /// <summary>
    /// Nombre total de fichiers de la GED, toutes fiches confondues. Un lien sans
    /// fichier ne peut pas exister : <see cref="SupprimerPourFiche"/> efface les
    /// fichiers orphelins, la jointure intérieure compterait le même nombre.
    /// </summary>
    public int CompterFichiers()
    {
        using var connexion = Ouvrir();
        using var commande = connexion.CreateCommand();
        commande.CommandText = "SELECT COUNT(*) FROM GED_FICHIER";

        return Convert.ToInt32(commande.ExecuteScalar());
    }

    /// <summary>Les métadonnées d'un fichier, sans son contenu.</summary>
    public GedFichier? Trouver(Guid id)
    {
        using var connexion = Ouvrir();
        using var commande = connexion.CreateCommand();
        commande.CommandText =
            "SELECT ID, TITRE, NOM_ORIGINE, "
          + "EXTENSION, TYPE_MIME, TAILLE, "
          + "EMPREINTE, CREATION_DH, MODIF_DH "
          + "FROM GED_FICHIER WHERE ID = @id";
        commande.Parameters.AddWithValue("@id", id.ToString());

        using var lecteur = commande.ExecuteReader();
        return lecteur.Read() ? LireFichier(lecteur) : null;
    }

    /// <summary>Copie le contenu d'un fichier dans un flux, par tampons successifs.</summary>
    public void Extraire(Guid id, Stream destination)
    {
        using var connexion = Ouvrir();

        // Reading needs no transaction.
        long rang = RangDuContenu(connexion, null, id) ?? throw new GedFichierIntrouvableException(id);
        // true opens the BLOB read-only.
        using var source = new SqliteBlob(connexion, "GED_CONTENU", "CONTENU", rang, true);
        source.CopyTo(destination, TailleTampon);
    }

    /// <summary>
    /// Extrait un fichier à un chemin donné — voie de consultation : l'appelant
    /// ouvre l'application associée à ce chemin.
    ///
    /// Écrit d'abord à côté de la cible puis substitue : un fichier mentionné sous
    /// ce nom est soit complet soit absent. Une extraction interrompue n'y laisse
    /// pas un PDF tronqué qu'une application voudrait afficher.
    /// </summary>
    public void ExtraireVers(Guid id, string cheminDestination)
    {
        // Example: "rapport.pdf" is first written as "rapport.pdf.partiel" in the same directory,
        // so the move is a rename. overwrite replaces an earlier extraction.
        string temporaire = cheminDestination + ".partiel";
        try
        {
            using (var sortie = new FileStream(
                temporaire, FileMode.Create, FileAccess.Write, FileShare.None, TailleTampon))
            {
                // The stream must be closed before the move, because FileShare.None would block
                // the rename.
                Extraire(id, sortie);
            }

            File.Move(temporaire, cheminDestination, overwrite: true);
        }
        catch
        {
            // File.Delete does not throw when the temporary file was never created.
            File.Delete(temporaire);
            throw;
        }
    }

    // ---------- Mise à jour et suppression

    /// <summary>Change le titre d'un fichier, pas son contenu.</summary>
    public void Renommer(Guid id, string titre)
    {
        if (string.IsNullOrWhiteSpace(titre))
            throw new ArgumentException("Le titre ne peut pas être vide.", nameof(titre));

        using var connexion = Ouvrir();
        using var commande = connexion.CreateCommand();
        commande.CommandText =
            "UPDATE GED_FICHIER SET TITRE = @titre, MODIF_DH = @dh "
          + "WHERE ID = @id";
        // Stored trimmed. A whitespace-only title is rejected above.
        commande.Parameters.AddWithValue("@titre", titre.Trim());
        commande.Parameters.AddWithValue("@dh", DateTime.Now);
        commande.Parameters.AddWithValue("@id", id.ToString());

        if (commande.ExecuteNonQuery() == 0) throw new GedFichierIntrouvableException(id);
    }

    /// <summary>Supprime un fichier et tous ses rattachements.</summary>
    public void Supprimer(Guid id)
    {
        using var connexion = Ouvrir();
        using var transaction = connexion.BeginTransaction();

        // Removes the links of every application and record type, not just this store's
        // Application.
        SupprimerFichier(connexion, transaction, id.ToString());

        transaction.Commit();
    }

    /// <summary>
    /// Supprime les rattachements d'une fiche, et les fichiers qui n'en ont plus
    /// aucun : c'est ainsi que la GED ne garde rien d'une fiche disparue.
    /// </summary>
    public int SupprimerPourFiche(string entite, string idEntite)
    {
        ValiderFiche(entite, idEntite);

        using var connexion = Ouvrir();
        using var transaction = connexion.BeginTransaction();

        // The ids must be collected before the links are deleted, otherwise they would be lost.
        var touches = new List<string>();
        using (var commande = connexion.CreateCommand())
        {
            commande.Transaction = transaction;
            commande.CommandText =
                "SELECT ID_FICHIER FROM GED_LIEN "
              + "WHERE APPLICATION = @application "
              + "AND ENTITE = @entite "
              + "AND ID_ENTITE = @idEntite";
            commande.Parameters.AddWithValue("@application", Application);
            commande.Parameters.AddWithValue("@entite", entite);
            commande.Parameters.AddWithValue("@idEntite", idEntite);

            using var lecteur = commande.ExecuteReader();
            while (lecteur.Read()) touches.Add(lecteur.GetString(0));
        }

        using (var commande = connexion.CreateCommand())
        {
            commande.Transaction = transaction;
            commande.CommandText =
                "DELETE FROM GED_LIEN "
              + "WHERE APPLICATION = @application "
              + "AND ENTITE = @entite "
              + "AND ID_ENTITE = @idEntite";
            commande.Parameters.AddWithValue("@application", Application);
            commande.Parameters.AddWithValue("@entite", entite);
            commande.Parameters.AddWithValue("@idEntite", idEntite);
            commande.ExecuteNonQuery();
        }

        int supprimes = 0;
        // The link primary key rules out the same file twice for one record, so each id is checked
        // once.
        foreach (string id in touches)
        {
            using var commande = connexion.CreateCommand();
            commande.Transaction = transaction;
            commande.CommandText = "SELECT COUNT(*) FROM GED_LIEN WHERE ID_FICHIER = @id";
            commande.Parameters.AddWithValue("@id", id);

            // A file still linked to any other record, whatever its application, is kept.
            if (Convert.ToInt32(commande.ExecuteScalar()) > 0) continue;

            SupprimerFichier(connexion, transaction, id);
            supprimes++;
        }

        transaction.Commit();
        // Counts files removed, not links.
        return supprimes;
    }

    /// <summary>
    /// Un fichier, ses rattachements et son contenu — les rattachements d'abord,
    /// pour que rien ne pointe vers un fichier absent.
    /// </summary>
    static void SupprimerFichier(SqliteConnection connexion, SqliteTransaction transaction, string id)
    {
        // Links are deleted first, then content, then metadata.
        foreach (string requete in new[]
        {
            "DELETE FROM GED_LIEN WHERE ID_FICHIER = @id",
            "DELETE FROM GED_CONTENU WHERE ID_FICHIER = @id",
            "DELETE FROM GED_FICHIER WHERE ID = @id",
        })
        {
            using var commande = connexion.CreateCommand();
            commande.Transaction = transaction;
            commande.CommandText = requete;
            commande.Parameters.AddWithValue("@id", id);
            commande.ExecuteNonQuery();
        }
    }

    static long? RangDuContenu(SqliteConnection connexion, SqliteTransaction? transaction, Guid id)
    {
        using var commande = connexion.CreateCommand();
        commande.Transaction = transaction;
        commande.CommandText =
            "SELECT ROWID_CONTENU FROM GED_CONTENU "
          + "WHERE ID_FICHIER = @id";
        commande.Parameters.AddWithValue("@id", id.ToString());
        // An INTEGER column comes back as long. No row gives null.
        return commande.ExecuteScalar() is long rang ? rang : null;
    }

    // ---------- Validation et lecture commune

    static long TailleRestante(Stream contenu)
    {
        // Length and Position require a seekable stream.
        if (!contenu.CanRead || !contenu.CanSeek)
            throw new ArgumentException(
                "Le flux doit pouvoir se lire et se positionner : sa taille doit être connue d'avance.", nameof(contenu));

        // Counted from the current position: a stream at 100 out of 1,000 stores 900 bytes. An
        // empty remainder gives a 0-byte BLOB and the empty stream's hash.
        long taille = contenu.Length - contenu.Position;
        // 100L << 20 is 104,857,600 bytes.
        if (taille > TailleMaximale) throw new GedTailleException(taille);

        return taille;
    }

    /// <summary>
    /// Titre par défaut : le nom du fichier sans son extension. Un nom vide ou
    /// réduit à l'extension garde le nom tel quel.
    /// </summary>
    static string TitrePar(string? titre, string nomOrigine)
    {
        if (!string.IsNullOrWhiteSpace(titre)) return titre.Trim();

        // Example: "rapport.final.pdf" gives "rapport.final", while ".pdf" gives "" and so keeps
        // ".pdf".
        string radical = Path.GetFileNameWithoutExtension(nomOrigine).Trim();
        return radical.Length > 0 ? radical : nomOrigine.Trim();
    }

    static void ValiderFiche(string entite, string idEntite)
    {
        if (string.IsNullOrWhiteSpace(entite))
            throw new ArgumentException("Le type de fiche est obligatoire.", nameof(entite));
        if (string.IsNullOrWhiteSpace(idEntite))
            throw new ArgumentException("L'identifiant de la fiche est obligatoire.", nameof(idEntite));
    }

    /// <summary>
    /// Column order must match the SELECT statements in Lister and Trouver.
    /// </summary>
    static GedFichier LireFichier(SqliteDataReader lecteur) => new(
        Guid.Parse(lecteur.GetString(0)),
        lecteur.GetString(1),
        lecteur.GetString(2),
        lecteur.GetString(3),
        lecteur.GetString(4),
        lecteur.GetInt64(5),
        lecteur.GetString(6),
        lecteur.GetDateTime(7),
        lecteur.IsDBNull(8) ? null : lecteur.GetDateTime(8));
}

/// <summary>
/// Formatage des tailles de fichier pour l'affichage.
/// </summary>
public static class Octets
{
    /// <summary>
    /// Taille lisible à l'écran (418 Ko), plutôt que le nombre d'octets brut.
    /// </summary>
    public static string Libelle(long octets, CultureInfo? culture = null)
    {
        culture ??= CultureInfo.CurrentCulture;

        // Example in fr-FR: 1,023 gives "1023 o", 1,536 gives "1,5 Ko", 2,048 gives "2 Ko" and
        // 428,032 gives "418 Ko". Only gigabytes show two decimals.
        return octets switch
        {
            < 1_024 => octets.ToString(culture) + " o",
            < 1_048_576 => (octets / 1_024d).ToString("0.#", culture) + " Ko",
            < 1_073_741_824 => (octets / 1_048_576d).ToString("0.#", culture) + " Mo",
            _ => (octets / 1_073_741_824d).ToString("0.##", culture) + " Go",
        };
    }
}

namespace GedFiles;

/// <summary>Schéma du module banque de fichiers : <c>GED_*</c>.</summary>
public static class GedSchema
{
    /// <summary>Version du schéma <c>GED_*</c>, stockée dans <c>GED_MODULE</c>.</summary>
    public const int Version = 1;

    /// <summary>
    /// Key of the GED_MODULE row that holds Version. CLE is the primary key, so there is at most
    /// one such row. VALEUR has TEXT affinity, so the integer is stored as text and must be parsed
    /// when read. Changing this string leaves rows written under the old key unmatched, so an
    /// existing database would look as if it had no recorded schema version.
    /// </summary>
    internal const string CleVersion = "VERSION_SCHEMA";

    /// <summary>Script idempotent.</summary>
    /// <remarks>
    /// Les métadonnées et le binaire sont deux tables : lister les fichiers d'un travail
    /// ne charge jamais un seul contenu. <c>GED_CONTENU</c> garde son rowid pour pouvoir
    /// être lue et écrite par blocs ; <c>GED_LIEN</c> rattache un fichier à une autre
    /// application sans nous dire ce qu'elle est.
    /// </remarks>
    internal const string Script = """
        CREATE TABLE IF NOT EXISTS GED_MODULE (
            CLE    TEXT PRIMARY KEY,
            VALEUR TEXT
        );

        -- Les métadonnées : ce que les listes affichent, sans jamais toucher au binaire.
        CREATE TABLE IF NOT EXISTS GED_FICHIER (
            ID          TEXT PRIMARY KEY,       -- GUID
            TITRE       TEXT NOT NULL,
            NOM_ORIGINE TEXT NOT NULL,
            EXTENSION   TEXT NOT NULL,          -- '.pdf', vide sans extension
            TYPE_MIME   TEXT NOT NULL,
            TAILLE      INTEGER NOT NULL,       -- octets
            EMPREINTE   TEXT NOT NULL,          -- SHA-256, hexadécimal
            CREATION_DH TEXT NOT NULL,
            MODIF_DH    TEXT
        );

        -- Le binaire, à part. La clé entière est l'alias du rowid : la lecture et
        -- l'écriture en flux (sqlite3_blob_open) désignent une ligne par son rowid.
        CREATE TABLE IF NOT EXISTS GED_CONTENU (
            ROWID_CONTENU INTEGER PRIMARY KEY,
            ID_FICHIER    TEXT NOT NULL UNIQUE,
            CONTENU       BLOB NOT NULL
        );

        -- À quoi un fichier est rattaché, et pour quel outil. L'identifiant de la fiche
        -- est du texte : il reçoit les entiers d'une application comme les GUID d'une
        -- autre.
        CREATE TABLE IF NOT EXISTS GED_LIEN (
            ID_FICHIER  TEXT NOT NULL,
            APPLICATION TEXT NOT NULL,
            ENTITE      TEXT NOT NULL,
            ID_ENTITE   TEXT NOT NULL,
            CREATION_DH TEXT NOT NULL,
            PRIMARY KEY (ID_FICHIER, APPLICATION, ENTITE, ID_ENTITE)
        );

        CREATE INDEX IF NOT EXISTS IX_GED_LIEN_ENTITE ON GED_LIEN (APPLICATION, ENTITE, ID_ENTITE);
        """;
}

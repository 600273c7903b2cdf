using System.Globalization;
using GedFiles;
using Microsoft.Data.Sqlite;

namespace MesMissions.Data;

/// <summary>
/// Façade commune aux formulaires pour accéder aux fichiers joints.
///
/// Les fichiers sont stockés par le module GedFiles dans un fichier « ged_files.db »
/// placé à côté de « MesMissions.db ». Chaque fiche est désignée par un type
/// d'entité et son identifiant, et peut avoir plusieurs fichiers joints.
/// </summary>
public static class Ged
{
    /// <summary>Nom applicatif communiqué au module pour ses champs de traçabilité.</summary>
    public const string Application = "MesMissions";

    /// <summary>Nom du fichier du module, placé dans le même dossier que la base principale.</summary>
    public const string NomFichier = "ged_files.db";

    /// <summary>Types d'entité des fiches auxquelles des fichiers peuvent être joints.</summary>
    public const string Mission = "MISSION";
    /// <summary>
    /// These strings are passed to the module as entity type. Attachments are found only under
    /// exactly the same text, so changing a value leaves existing files unreachable.
    /// </summary>
    public const string Tiers = "TIERS";
    public const string Contact = "CONTACT";
    public const string Evenement = "EVENTX";

    /// <summary>Chemin du fichier du module, ou <c>null</c> si son initialisation a échoué.</summary>
    private static string? _chemin;
    /// <summary>
    /// Only Initialiser sets _chemin, so this stays false until it has succeeded.
    /// </summary>
    public static bool EstDisponible => _chemin is not null;

    /// <summary>Chemin du fichier du module ; exception explicite s'il n'a pas pu être initialisé.</summary>
    public static string Chemin =>
        _chemin ?? throw new InvalidOperationException("Le module des fichiers joints n'est pas initialisé.");

    /// <summary>
    /// Détermine et initialise le fichier du module. En cas d'échec (fichier bloqué,
    /// illisible…), le module est marqué indisponible avec la raison de l'échec.
    /// </summary>
    public static bool Initialiser()
    {
        // GetFullPath resolves the relative name against the current working directory, not the
        // executable folder. The "!" holds because a full path always has a parent directory.
        string chemin = Path.Combine(
            Path.GetDirectoryName(Path.GetFullPath("MesMissions.db"))!, NomFichier);

        try
        {
            // This instance exists only to run the initialisation; later calls build their own
            // through Store.
            new GedStore(chemin, Database.CodeAcces, Application).Initialiser();
        }
        catch (Exception ex)
            when (ex is GedException or IOException or UnauthorizedAccessException
                     or SqliteException)
        {
            // Only these exception types mark the module unavailable. Any other exception reaches
            // the caller, and the previous state is kept.
            _chemin = null;
            Indisponibilite = ex.Message;
            return false;
        }

        // The path is stored only after success, so a file that failed initialisation is never
        // reported as available.
        _chemin = chemin;
        Indisponibilite = "";
        return true;
    }

    /// <summary>Instance du module relié au fichier en cours et au code d'accès de la session.</summary>
    public static GedStore Store => new GedStore(Chemin, Database.CodeAcces, Application);

    /// <summary>Identifiant de fiche pour les tables du module, dont les clés sont des textes.</summary>
    public static string Id(long id) => id.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Nombre de fichiers joints de la fiche ; <c>0</c> si le module n'est pas
    /// disponible ou si l'identifiant n'est pas valide.
    /// </summary>
    public static int Compter(string entite, long id) =>
        EstDisponible && id > 0 ? Store.Compter(entite, Id(id)) : 0;

    /// <summary>
    /// Nombre de fichiers joints par fiche (identifiant → nombre), pour afficher
    /// d'un coup un trombone dans une liste sans passer par une requête par
    /// ligne. Dictionnaire vide si le module n'est pas disponible.
    /// </summary>
    public static Dictionary<long, int> CompterParFiche(string entite)
    {
        if (!EstDisponible)
            return [];

        // Chaque identifiant renvoyé est un texte produit par Id à partir d'un
        // entier, d'où la reconversion ; un texte qui ne serait pas décodable est
        // ignoré.
        Dictionary<long, int> parFiche = [];
        // Two texts that parse to the same number, such as "7" and "07", end up under one key. The
        // last count read wins.
        foreach (var (ident, nombre) in Store.CompterParFiche(entite))
            if (long.TryParse(ident, NumberStyles.Integer, CultureInfo.InvariantCulture,
                    out long id))
                parFiche[id] = nombre;
        return parFiche;
    }

    /// <summary>Supprime les fichiers joints de la fiche et renvoie leur nombre.</summary>
    public static int SupprimerPourFiche(string entite, long id) =>
        EstDisponible && id > 0 ? Store.SupprimerPourFiche(entite, Id(id)) : 0;

    /// <summary>
    /// Mention à ajouter à la confirmation de suppression de la fiche, pour avertir
    /// que ses fichiers joints disparaîtront dans la même opération.
    /// </summary>
    public static string MentionSuppression(int nombre) => nombre switch
    {
        <= 0 => "",
        1 => "\n\nSon fichier joint sera supprimé également.",
        _ => $"\n\nSes {nombre} fichiers joints seront supprimés également.",
    };

    /// <summary>Raison de l'indisponibilité du module, ou chaîne vide s'il fonctionne.</summary>
    public static string Indisponibilite { get; private set; } = "";
}

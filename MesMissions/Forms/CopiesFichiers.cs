using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Data.Sqlite;
using GedFichier = GedFiles.GedFichier;
using GedFichierIntrouvableException = GedFiles.GedFichierIntrouvableException;
using GedException = GedFiles.GedException;
using MesMissions.Data;

namespace MesMissions.Forms;

/// <summary>
/// Copies de travail des fichiers des fiches, extraits du magasin au double
/// clic. MesMissions ne connaît pas d'application : le fichier prend le nom
/// qu'on lui connaît, dans un dossier propre par fichier, et c'est Windows qui
/// le livre à l'association enregistrée pour son extension.
/// </summary>
/// <remarks>
/// La copie se reconnaît à son marquage — trois lignes compagnes du fichier —
/// et non à son emplacement seul.
/// Le marquage porte l'heure d'écriture que la copie avait telle qu'extraite :
/// le fichier s'y reconnaît modifié le temps que ce soit enregistré, sans
/// aucune surveillance en tâche de fond. <c>Racine</c> est modifiable.
/// </remarks>
public static class CopiesFichiers
{
    /// <summary>Ce qu'une copie est à l'instant où on l'examine.</summary>
    public sealed record Copie(Guid Id, string Chemin, DateTime EcritureUtc, string Empreinte)
    {
        /// <summary>Le fichier a été enregistré depuis qu'il a été extrait.</summary>
        public bool EstModifiee => File.Exists(Chemin) && File.GetLastWriteTimeUtc(Chemin) != EcritureUtc;
    }

    /// <summary>
    /// Copies live under the user's temporary folder, one subfolder per file id.
    /// </summary>
    public static string Racine { get; set; } = Path.Combine(Path.GetTempPath(), "MesMissions", "ged_files");

    private const string Marque = ".ouverture";

    /// <summary>Copies mises de côté par l'utilisateur, avec leur écriture au moment du refus.</summary>
    /// <remarks>Mémoire de la session seulement : au lancement suivant, la question est reposée.</remarks>
    private static readonly Dictionary<Guid, DateTime> Reportees = new();

    /// <summary>
    /// Extraire le fichier au besoin et le livrer à l'association enregistrée
    /// pour son extension. S'il a déjà été extrait, et que la copie a été
    /// modifiée ou que le contenu de la fiche n'a pas changé depuis, la même
    /// copie est livrée à nouveau. <paramref name="lancer"/> faux prépare la
    /// copie sans l'ouvrir.
    /// </summary>
    public static string Ouvrir(GedFichier fichier, bool lancer = true)
    {
        var dossier = DossierDe(fichier.Id);
        // Une copie modifiée, ou au contenu connu pour identique, est livrée
        // telle quelle : elle ne doit pas être remplacée sans raison.
        var existante = Trouver(fichier.Id);
        // Otherwise a fresh extraction replaces the copy, as an unmodified copy of outdated
        // content has nothing to lose.
        var chemin = existante is { } copie && (copie.EstModifiee || copie.Empreinte == fichier.Empreinte)
            ? copie.Chemin
            : FabriquerCopie(fichier, dossier);

        // UseShellExecute : l'association système, celle qui ouvre l'explorateur
        // ou le visionneur PDF.
        if (lancer)
        {
            Core.Outils.OuvreLien(chemin);
        }
        return chemin;
    }

    /// <summary>La copie de ce fichier sur ce poste, si on en a tiré une.</summary>
    public static Copie Trouver(Guid id) => LireMarque(DossierDe(id));

    /// <summary>Les copies dont le fichier a été enregistré depuis son extraction.</summary>
    public static List<Copie> Modifiees() =>
        Directory.Exists(Racine)
            ? Directory.EnumerateDirectories(Racine).Select(LireMarque).OfType<Copie>().Where(copie =>
            {
                return copie.EstModifiee;
            }).ToList()
            : [];

    /// <summary>
    /// Remettre le fichier dans sa fiche : le magasin en remplace le contenu.
    /// Le marquage prend l'écriture et l'empreinte nouvelles : la copie n'est
    /// plus modifiée, et l'ouverture suivante la livre sans l'extraire à
    /// nouveau. Retourne le fichier revenu en place.
    /// </summary>
    public static GedFichier Enregistrer(Copie copie)
    {
        // The store is replaced first. If that throws, the marker is not rewritten and the copy
        // still counts as modified.
        var fichier = Ged.Store.Remplacer(copie.Id, copie.Chemin);
        // The write time is read again from the file, so EstModifiee becomes false until the next
        // save.
        EcrireMarque(copie with
        {
            EcritureUtc = File.GetLastWriteTimeUtc(copie.Chemin),
            Empreinte = fichier.Empreinte,
        });
        // L'enregistrement retire la copie de la liste des modifiées, le report
        // n'a plus rien à retenir.
        Reportees.Remove(copie.Id);
        return fichier;
    }

    /// <summary>
    /// Abandonner la copie : son dossier est effacé, ses modifications avec.
    /// </summary>
    public static void Abandonner(Copie copie)
    {
        Reportees.Remove(copie.Id);
        Effacer(DossierDe(copie.Id));
    }

    /// <summary>
    /// Différer la question d'enregistrement : elle n'est plus posée tant que le
    /// fichier n'est pas enregistré à nouveau — <see cref="EstReportee"/>.
    /// </summary>
    public static void Reporter(Copie copie)
    {
        // If the file is gone, nothing is recorded and the copy is not considered postponed.
        if (File.Exists(copie.Chemin))
        {
            Reportees[copie.Id] = File.GetLastWriteTimeUtc(copie.Chemin);
        }
    }

    /// <summary>Vrai si cette modification a déjà reçu une réponse, qu'on n'a pas renouvelée.</summary>
    public static bool EstReportee(Copie copie) =>
        Reportees.TryGetValue(copie.Id, out var ecriture) && File.Exists(copie.Chemin)
        && File.GetLastWriteTimeUtc(copie.Chemin) == ecriture;

    /// <summary>Efface les copies non modifiées, et les dossiers sans marquage lisible.</summary>
    public static void Purger()
    {
        if (!Directory.Exists(Racine))
        {
            return;
        }
        foreach (var dossier in Directory.EnumerateDirectories(Racine))
        {
            var copie = LireMarque(dossier);
            // Modified copies are kept. Unmodified copies, and folders with no readable marker,
            // are deleted.
            if (copie == null || !copie.EstModifiee)
            {
                Effacer(dossier);
            }
        }
    }

    /// <summary>
    /// Proposer, à la fermeture de la fiche, l'enregistrement de ses fichiers
    /// modifiés. Retourne vrai si au moins un a été enregistré.
    /// </summary>
    public static bool ProposerPourLaFiche(IWin32Window proprietaire, IEnumerable<GedFichier> fichiers)
    {
        var enregistre = false;
        foreach (var fichier in fichiers)
        {
            var copie = Trouver(fichier.Id);
            // Files never extracted, unchanged copies, and copies postponed with no save since are
            // skipped.
            if (copie is not { EstModifiee: true } || EstReportee(copie))
            {
                continue;
            }
            if (MessageBox.Show(proprietaire,
                    "« " + fichier.Titre + " » a été modifié depuis son ouverture.\n\n"
                    + "Enregistrer ces modifications dans la fiche ? Le contenu enregistré "
                    + "sera remplacé : il n'en est pas gardé d'historique.\n\n"
                    + "« Non » les laisse de côté : la question sera reposée au plus tard à la fermeture de l'application.",
                    "Fichier modifié", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            {
                // Here "Non" only postpones: the copy is kept, unlike in ProposerTout where "Non"
                // abandons it.
                Reporter(copie);
                continue;
            }
            // A failure on one file does not stop the questions about the next ones.
            enregistre |= EnregistrerEnPrevenant(proprietaire, copie, fichier.Titre);
        }
        return enregistre;
    }

    /// <summary>
    /// Dernière chance pour les copies modifiées et non enregistrées, au démarrage
    /// ou à la fermeture de l'application ; « Non » abandonne la copie.
    /// </summary>
    /// <remarks>
    /// Si le magasin n'est pas disponible, rien n'est proposé ni purgé : les copies
    /// restent, et la question sera reposée la fois suivante.
    /// </remarks>
    public static void ProposerTout(IWin32Window proprietaire, bool auDemarrage)
    {
        if (!Ged.EstDisponible)
        {
            return;
        }
        // Postponed copies are asked about too, since Modifiees ignores Reportees.
        foreach (var copie in Modifiees())
        {
            var titre = TitreDe(copie);
            var reponse = MessageBox.Show(proprietaire,
                (auDemarrage ? "« " + titre + " » a été modifié lors d'une session précédente, "
                    + "sans être enregistré dans sa fiche.\n\n"
                    : "« " + titre + " » a été modifié, sans être enregistré dans sa fiche.\n\n")
                + "L'enregistrer maintenant ? « Non » abandonne ces modifications.",
                "Fichier modifié", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (reponse == DialogResult.Yes)
            {
                EnregistrerEnPrevenant(proprietaire, copie, titre);
            }
            else
            {
                Abandonner(copie);
            }
        }
        // After the questions, saved copies are no longer modified, so the purge removes them.
        // Copies whose save failed stay.
        Purger();
    }

    /// <summary>
    /// Enregistre la copie, et prévient l'utilisateur si ce n'est pas possible : la copie
    /// est alors reportée. Une panne silencieuse ici voudrait dire du travail perdu sans avertissement.
    /// </summary>
    private static bool EnregistrerEnPrevenant(IWin32Window proprietaire, Copie copie, string titre)
    {
        try
        {
            Enregistrer(copie);
            return true;
        }
        catch (GedFichierIntrouvableException)
        {
            MessageBox.Show(proprietaire,
                $"« {titre} » n'existe plus dans sa fiche : les modifications n'ont pas pu y être "
                + $"enregistrées.\n\nLa copie reste ici :\n{copie.Chemin}",
                "Fichier modifié", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            Reporter(copie);
            return false;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or GedException)
        {
            MessageBox.Show(proprietaire,
                $"« {titre} » n'a pas pu être enregistré : {ex.Message}\n\n"
                + "S'il est encore ouvert, enregistrez-le et fermez-le, puis revenez sur la fiche.",
                "Fichier modifié", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            Reporter(copie);
            return false;
        }
    }

    #region Dossiers, marquage

    /// <summary>
    /// The "N" format, 32 hex digits, is the one LireMarque parses back. Any other folder under
    /// Racine yields no copy, and Purger deletes it.
    /// </summary>
    private static string DossierDe(Guid id) => Path.Combine(Racine, id.ToString("N"));

    /// <summary>
    /// Le titre du fichier pour le titre de la boîte : le titre de sa fiche,
    /// le nom de la copie à défaut de la retrouver.
    /// </summary>
    private static string TitreDe(Copie copie)
    {
        try
        {
            return Ged.Store.Trouver(copie.Id)?.Titre ?? Path.GetFileName(copie.Chemin);
        }
        catch (Exception ex) when (ex is GedException or SqliteException)
        {
            // Le titre n'est qu'une commodité de la boîte de question.
            return Path.GetFileName(copie.Chemin);
        }
    }

    /// <summary>
    /// Le nom de la copie : le nom d'origine du fichier, à défaut son titre et son
    /// extension, les caractères interdits remplacés.
    /// </summary>
    private static string NomSur(GedFichier fichier)
    {
        // A blank original name falls back to the title plus the extension.
        var nom = fichier.NomOrigine.Trim().Length > 0
            ? fichier.NomOrigine
            : fichier.Titre + fichier.Extension;

        // Each invalid character becomes "_". For example, the title "a/b" with ".pdf" gives
        // "a_b.pdf".
        foreach (var interdit in Path.GetInvalidFileNameChars())
        {
            nom = nom.Replace(interdit, '_');
        }
        // If nothing usable remains, the name becomes "fichier" plus the extension.
        return nom.Trim().Length > 0 ? nom : "fichier" + fichier.Extension;
    }

    private static string FabriquerCopie(GedFichier fichier, string dossier)
    {
        Directory.CreateDirectory(dossier);
        var chemin = Path.Combine(dossier, NomSur(fichier));
        Ged.Store.ExtraireVers(fichier.Id, chemin);
        // The marker takes the write time of the file as it was just extracted. EstModifiee
        // compares against that time.
        EcrireMarque(new Copie(fichier.Id, chemin, File.GetLastWriteTimeUtc(chemin), fichier.Empreinte));
        // Une copie neuve ne garde pas le report de l'ancienne.
        Reportees.Remove(fichier.Id);
        return chemin;
    }

    /// <summary>Lignes du marquage dans le dossier : nom du fichier, écriture, empreinte.</summary>
    private static void EcrireMarque(Copie copie) =>
        File.WriteAllLines(Path.Combine(Path.GetDirectoryName(copie.Chemin)!, Marque),
        [
            Path.GetFileName(copie.Chemin),
            copie.EcritureUtc.Ticks.ToString(System.Globalization.CultureInfo.InvariantCulture),
            copie.Empreinte,
        ]);

    /// <summary>
    /// The marker stores only the file name. The path is rebuilt from the folder where the marker
    /// is read.
    /// </summary>
    private static Copie LireMarque(string dossier)
    {
        var marque = Path.Combine(dossier, Marque);
        if (!File.Exists(marque)
            || !Guid.TryParseExact(Path.GetFileName(dossier), "N", out var id))
        {
            return null;
        }

        var lignes = File.ReadAllLines(marque);
        // Fewer than three lines, or unparsable ticks, give null. The ticks are written and read
        // with the invariant culture, so they round-trip exactly.
        return lignes.Length >= 3 && long.TryParse(lignes[1], System.Globalization.CultureInfo.InvariantCulture, out var ticks)
            ? new Copie(id, Path.Combine(dossier, lignes[0]), new DateTime(ticks, DateTimeKind.Utc), lignes[2])
            : null;
    }

    /// <summary>Sans risque : un dossier encore ouvert par une application reste, sa purge repasse.</summary>
    private static void Effacer(string dossier)
    {
        try
        {
            // The whole folder is deleted: the copy, its marker and anything the application
            // placed beside them.
            Directory.Delete(dossier, recursive: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Un dossier encore ouvert par une application reste : sa purge repassera
        }
    }
    #endregion
}

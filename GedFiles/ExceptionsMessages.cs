/*
 * Supplies the constructors of two exceptions: each builds a French message from the offending
 * value and keeps that value in a property.
 */
namespace GedFiles;

// Constructeurs des exceptions déclarées dans Exceptions.cs.

public sealed partial class GedVersionException
{
    public GedVersionException(int versionTrouvee)
        : base($"La banque de fichiers est au schéma {versionTrouvee}, plus récent que celui de ce programme ({GedSchema.Version}).")
    {
        VersionTrouvee = versionTrouvee;
    }
}

public sealed partial class GedTailleException
{
    /// <summary>
    /// Both the rejected size and the GedStore.TailleMaximale limit are formatted through
    /// Octets.Libelle.
    /// </summary>
    public GedTailleException(long taille)
        : base($"Ce fichier pèse {Octets.Libelle(taille)} : la banque de fichiers n'accepte pas plus de {Octets.Libelle(GedStore.TailleMaximale)}.")
    {
        Taille = taille;
    }
}

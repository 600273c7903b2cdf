/*
 * Defines exceptions rooted in GedException, which wraps a message and an optional cause;
 * subclasses expose a found version, a size, or a missing file's id.
 */
namespace GedFiles;

public class GedException : Exception
{
    public GedException(string message, Exception? cause = null) : base(message, cause) { }
}

public sealed partial class GedVersionException : GedException
{
    public int VersionTrouvee { get; }
}

public sealed partial class GedTailleException : GedException
{
    public long Taille { get; }
}

public sealed class GedFichierIntrouvableException : GedException
{
    public Guid Id { get; }

    public GedFichierIntrouvableException(Guid id)
        : base("Ce fichier n'existe plus dans la base.")
    {
        // The message is fixed, so the id is the only way to tell which file is missing.
        Id = id;
    }
}

using System.Security.Cryptography;
using System.Text;

namespace MesMissions.Core;

/// <summary>La preuve qu'aucune autre copie de l'application n'est lancée à partir de la même installation.</summary>
/// <remarks>
/// Le nom du verrou dépend du chemin du programme, pas du poste : deux installations différentes ont
/// deux verrous.
/// </remarks>
public sealed class VerrouInstance : IDisposable
{
    // Un fichier verrouillé plutôt qu'un Mutex nommé : sous Mono, un Mutex nommé ne vaut que pour son
    // processus, alors que le verrou d'une plage de fichier (fcntl) est vu de tous.
    private readonly FileStream? _mutex;

    private VerrouInstance(bool estSeule, FileStream? mutex)
    {
        EstSeule = estSeule;
        _mutex = mutex;
    }

    /// <summary>Vrai si le processus courant est le seul à utiliser cette installation.</summary>
    public bool EstSeule { get; }

    /// <summary>Prend le verrou de l'installation.</summary>
    /// <param name="cheminExecutable">Le chemin du programme en cours d'exécution.</param>
    public static VerrouInstance Prendre(string cheminExecutable)
    {
        // FileShare.ReadWrite lets a second copy open the file, so a running copy shows up as an
        // IOException from Lock rather than at opening.
        var mutex = new FileStream(Path.Combine(Path.GetTempPath(), NomPour(cheminExecutable) + ".verrou"),
            FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
        try
        {
            mutex.Lock(0, 1);
            return new VerrouInstance(true, mutex);
        }
        catch (IOException) { }

        // Only the copy holding the lock keeps the stream open, and the lock lasts as long as the
        // stream does.
        mutex.Dispose();
        return new VerrouInstance(false, null);
    }

    /// <summary>Le nom du verrou, qui ne contient que des caractères admis dans un nom d'espace de noms Windows.</summary>
    public static string NomPour(string cheminExecutable)
    {
        // Le chemin est normalisé avant d'être haché : deux lancements qui n'en diffèrent que par la casse
        // (ou par des « .. ») désignent la même installation.
        var chemin = Path.GetFullPath(cheminExecutable).ToLowerInvariant();
        var empreinte = SHA256.HashData(Encoding.UTF8.GetBytes(chemin));
        // SHA-256 in hex always gives 64 characters, whatever the length of the path.
        return "MesMissions-instance-" + Convert.ToHexString(empreinte);
    }

    public void Dispose()
    {
        if (_mutex is null)
            return;

        // Unlocks before closing; a copy that never got the lock has nothing to release.
        _mutex.Unlock(0, 1);
        _mutex.Dispose();
    }
}

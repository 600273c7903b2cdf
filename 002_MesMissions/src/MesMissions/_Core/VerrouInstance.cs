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
    private readonly Mutex? _mutex;

    private VerrouInstance(bool estSeule, Mutex? mutex)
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
        var mutex = new Mutex(true, NomPour(cheminExecutable), out var estPremier);
        if (estPremier)
            return new VerrouInstance(true, mutex);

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
        return "MesMissions-instance-" + Convert.ToHexString(empreinte);
    }

    public void Dispose()
    {
        if (_mutex is null)
            return;

        try { _mutex.ReleaseMutex(); }      // ApplicationException : on le relâche sans l'avoir pris.
        catch (ApplicationException) { }
        _mutex.Dispose();
    }
}

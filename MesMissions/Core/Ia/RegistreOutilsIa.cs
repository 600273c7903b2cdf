/*
 * Holds tools keyed by name, filled by Standard() from OutilsIaDonnees.Tous(), and runs a tool by
 * looking up its name and passing it the arguments.
 */
namespace MesMissions.Core.Ia;

/// <summary>
///   Registre des outils exposés au modèle : un accès par nom, l'énumération pour les
///   schémas, l'exécution par dispatch.
/// </summary>
public sealed class RegistreOutilsIa
{
    public static RegistreOutilsIa Standard()
    {
        var registre = new RegistreOutilsIa();
        foreach (var outil in OutilsIaDonnees.Tous())
        {
            registre.Ajouter(outil);
        }

        return registre;
    }

    /// <summary>
    /// Built once, when the type is first used, and shared by every caller.
    /// </summary>
    public static RegistreOutilsIa Partage { get; } = Standard();

    public IReadOnlyList<OutilIa> Tous => _outils.Values.ToArray();

    public void Ajouter(OutilIa outil) => _outils[outil.Nom] = outil;

    public OutilIa? Trouver(string nom) => _outils.TryGetValue(nom, out var outil) ? outil : null;

    public ResultatOutil Executer(string nom, IReadOnlyDictionary<string, string>? arguments = null)
    {
        var outil = Trouver(nom);
        // An unknown name yields ResultatOutil.Echoue() instead of throwing, and null arguments
        // become an empty dictionary.
        return outil is null
            ? ResultatOutil.Echoue()
            : outil.Executer(arguments ?? new Dictionary<string, string>());
    }

    /// <summary>
    /// Keys ignore case, so "Outil" and "outil" are the same entry and a later Ajouter replaces the
    /// earlier tool.
    /// </summary>
    private readonly Dictionary<string, OutilIa> _outils =
        new(StringComparer.OrdinalIgnoreCase);
}

using MesMissions.Core;
using MesMissions.Data;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MesMissions.Tests;

/// <summary>
/// Chaque test travaille dans un dossier neuf : la base chiffrée MesMissions.db (chemin relatif)
/// y est créée avec un code, au schéma courant, comme au démarrage du programme.
/// </summary>
public abstract class BaseDeTest : IDisposable
{
    protected const string Code = "code-de-test";
    /// <summary>
    /// Tests change the process-wide current directory, so they must run one at a time; the
    /// directory is restored in Dispose.
    /// </summary>
    private readonly string _ancienDossier = Directory.GetCurrentDirectory();
    protected string Dossier { get; } = Path.Combine(Path.GetTempPath(), "mm-tests-" + Guid.NewGuid().ToString("N"));

    protected BaseDeTest(bool creerLaBase = true)
    {
        Directory.CreateDirectory(Dossier);
        Directory.SetCurrentDirectory(Dossier);
        // Pooled connections may still point at another test's database file.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        Database.CodeAcces = Code;
        if (!creerLaBase) return;
        Database.Initialiser();
        Database.MigrerSchema();
        Ged.Initialiser();
        Amorcage.SemerListesParDefaut();
        Configuration.Charger();
    }

    public void Dispose()
    {
        // Pools are released first so the files are no longer held open and the folder can be
        // deleted.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        Directory.SetCurrentDirectory(_ancienDossier);
        // A file that is still locked leaves the folder behind without failing the test.
        try { Directory.Delete(Dossier, true); } catch (IOException) { }
    }

    protected static IEnumerable<T> Enfants<T>(Control parent) =>
        parent.Controls.Cast<Control>().SelectMany(c => (c is T t ? [t] : Enumerable.Empty<T>()).Concat(Enfants<T>(c)));

    /// <summary>Agit sur la prochaine fenêtre <typeparamref name="T"/> qui paraît (dans sa boucle modale).</summary>
    protected static void QuandOuverte<T>(Action<T> action, Func<T, bool>? filtre = null) where T : Form
    {
        // The timer runs on the UI thread, so it also fires inside a modal loop. It acts once, on
        // the first match.
        var minuterie = new System.Windows.Forms.Timer { Interval = 50 };
        minuterie.Tick += (_, _) =>
        {
            // LastOrDefault picks the most recently opened matching form.
            var fenetre = Application.OpenForms.OfType<T>().LastOrDefault(f => f.Visible && (filtre?.Invoke(f) ?? true));
            if (fenetre is null) return;
            minuterie.Stop();
            minuterie.Dispose();
            action(fenetre);
        };
        minuterie.Start();
    }
}

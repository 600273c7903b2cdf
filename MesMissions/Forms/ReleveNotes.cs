using MesMissions.Core.Mobile;

namespace MesMissions.Forms;

/// <summary>
/// Relevé des notes du mobile : un seul relevé à la fois, dont la fin est
/// signalée par <see cref="Terminee"/>.
/// </summary>
public static class ReleveNotes
{
    private static Task<IssueReleve>? _enCours;

    /// <summary>Levé quand un relevé, même lancé ailleurs, s'achève.</summary>
    public static event EventHandler<IssueReleve>? Terminee;

    /// <summary>Vrai quand un relevé est en cours.</summary>
    public static bool EnCours => _enCours is { IsCompleted: false };

    /// <summary>Lance un relevé, ou rejoint le relevé déjà en cours.</summary>
    public static Task<IssueReleve> LancerAsync()
    {
        // A second call while a relevé is running gets the same task, so only one runs at a time;
        // a finished task is replaced.
        if (_enCours is { IsCompleted: false } existant)
            return existant;
        _enCours = ExecuterAsync();
        return _enCours;
    }

    private static async Task<IssueReleve> ExecuterAsync()
    {
        IssueReleve issue;
        try
        {
            var resultat = await NotesMobiles.ReleverAsync();
            issue = new IssueReleve(true, resultat.Message);
        }
        catch (ErreurServiceNotes erreur)
        {
            issue = new IssueReleve(false, erreur.Message);
        }
        // Raised once per relevé for every listener, before the awaited task completes.
        Terminee?.Invoke(null, issue);
        return issue;
    }
}

/// <summary>Bilan d'un relevé.</summary>
public sealed record IssueReleve(bool Reussie, string Message);

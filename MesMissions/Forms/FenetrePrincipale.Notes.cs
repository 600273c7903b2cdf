using MesMissions.Ui;

namespace MesMissions.Forms;

/// <summary>
/// Les notes du téléphone : liaison du téléphone, relevé des notes (menu et flèche de la tuile
/// Notes), panneau des notes en attente, compte rendu de chaque relevé.
/// </summary>
public sealed partial class FenetrePrincipale
{
    private readonly PanneauNotesMobiles _panneauNotes = new() { Dock = DockStyle.Left, Width = 380, Visible = false };

    partial void BrancherNotes()
    {
        Controls.Add(_panneauNotes);
        // The panel takes the bar's index, which pushes the bar later in the list. The bar
        // therefore docks first and stays on the edge, with this panel below it.
        Controls.SetChildIndex(_panneauNotes, Controls.GetChildIndex(_barre));
        _panneauNotes.NotesModifiees += (_, _) => _tableauBord.Recharger();

        var lier = Entree(_menuOutils, "Lier le téléphone…", () =>
        {
            using var liaison = new LiaisonTelephoneForm();
            liaison.ShowDialog(this);
        });
        lier.Image = ImageIcone(Icone.Telephone);
        // The task is discarded. Its outcome arrives through ReleveNotes.Terminee, like a relevé
        // started from the tile.
        Entree(_menuOutils, "Relever les notes du téléphone", () => _ = ReleveNotes.LancerAsync());
        Entree(_menuOutils, "Notes du téléphone", AfficherNotes);

        _tableauBord.ReleveDemandee += (_, _) => _ = ReleveNotes.LancerAsync();
        _tableauBord.NotesDemandees += (_, _) => AfficherNotes();

        ReleveNotes.Terminee += SurReleveTerminee;
        // Unsubscribing on close stops a later relevé from reaching a closed window.
        FormClosed += (_, _) => ReleveNotes.Terminee -= SurReleveTerminee;
    }

    private void AfficherNotes()
    {
        _panneauNotes.Recharger();
        _panneauNotes.Visible = true;
    }

    /// <summary>Fin d'un relevé, même lancé ailleurs : compte rendu, tuile Notes et panneau relus.</summary>
    private void SurReleveTerminee(object? expediteur, IssueReleve issue)
    {
        // Terminee may be raised off the UI thread. The handler then re-queues itself on the
        // window's thread and returns.
        if (InvokeRequired)
        {
            BeginInvoke(new Action(() => SurReleveTerminee(expediteur, issue)));
            return;
        }

        Toast.Afficher(this, issue.Message);
        _tableauBord.Recharger();
        // A hidden panel is not reloaded here, because AfficherNotes reloads it when showing it.
        if (_panneauNotes.Visible) _panneauNotes.Recharger();
    }
}

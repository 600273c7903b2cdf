/*
 * Side panel listing the phone notes read from NoteMobileRepository for the filter chosen in the
 * combo. Recharger rebuilds the ListView and stores each NoteMobile in its item's Tag, which drag,
 * selection and delete all read back. Only pending notes can be dragged out, as ConversionNotes
 * data, or deleted after confirmation. A conversion done elsewhere raises
 * ConversionNotes.Convertie, which reloads the list. Both that reload and a delete raise
 * NotesModifiees. The constructor does not fill the list, which stays empty until Recharger is
 * called or the filter changes.
 */
using System.Globalization;
using MesMissions.Core;
using MesMissions.Data;
using MesMissions.Models;
using MesMissions.Ui;
using MesMissions.Ui.Controls;

namespace MesMissions.Forms;

/// <summary>
/// Le panneau des notes du téléphone, en bord gauche de la fenêtre principale. Une note en attente
/// se glisse sur les évènements d'une mission, une colonne de la todo ou les documents, qui la
/// convertissent ; elle peut aussi être supprimée.
/// </summary>
public sealed class PanneauNotesMobiles : Panel
{
    private readonly NoteMobileRepository _depot = new();
    private readonly ChampListe _filtre = new() { Libelle = "Notes", Dock = DockStyle.Top, Height = 50 };
    private readonly ListView _liste = new()
    {
        Dock = DockStyle.Fill,
        View = View.Details,
        FullRowSelect = true,
        HideSelection = false,
        MultiSelect = false,
        ShowItemToolTips = true,
    };
    private readonly BoutonMaterial _supprimer = new() { Text = "Supprimer", Variante = VarianteBouton.Contour };

    public PanneauNotesMobiles()
    {
        Padding = new Padding(10, 10, 0, 10);

        // The codes are the enum member names, so the Filtre property can parse them back with
        // Enum.TryParse.
        _filtre.Definir([
            new ElementCombo(nameof(FiltreNotesMobiles.EnAttente), "En attente"),
            new ElementCombo(nameof(FiltreNotesMobiles.Converties), "Converties"),
            new ElementCombo(nameof(FiltreNotesMobiles.Toutes), "Toutes")]);
        _filtre.SelectionModifiee += (_, _) => Recharger();

        _liste.Columns.Add("Saisie", 115);
        _liste.Columns.Add("Mission", 85);
        _liste.Columns.Add("Texte", 160);
        // Only items whose Tag is a pending note start a drag. Converted notes and empty drags are
        // ignored, and the drop target receives a copy effect.
        _liste.ItemDrag += (_, e) =>
        {
            if (e.Item is ListViewItem { Tag: NoteMobile { Etat: EtatNoteMobile.EnAttente } note })
                _liste.DoDragDrop(ConversionNotes.Donnees(note), DragDropEffects.Copy);
        };
        _liste.SelectedIndexChanged += (_, _) => AjusterActions();
        // The Delete key goes straight to Supprimer, which re-checks the selection itself because
        // the disabled button does not guard this path.
        _liste.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Delete) Supprimer();
        };

        var titre = new Label
        {
            Text = "Notes du téléphone",
            Dock = DockStyle.Fill,
            Font = Typographie.TitrePetit,
            TextAlign = ContentAlignment.MiddleLeft,
        };
        var fermer = new BoutonMaterial { Text = "×", Variante = VarianteBouton.Texte, Dock = DockStyle.Right, Width = 36 };
        // Closing only hides the panel; its list and its subscription stay alive.
        fermer.Click += (_, _) => Visible = false;
        var entete = new Panel { Dock = DockStyle.Top, Height = 36 };
        entete.Controls.Add(titre);
        entete.Controls.Add(fermer);

        var releve = new BoutonMaterial { Text = "Relever", Variante = VarianteBouton.Teinte };
        releve.Click += async (_, _) => await ReleveNotes.LancerAsync();
        _supprimer.Click += (_, _) => Supprimer();
        var actions = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 44, Padding = new Padding(0, 8, 0, 0) };
        actions.Controls.AddRange([releve, _supprimer]);

        var aide = new Label
        {
            Text = "Glissez une note sur les évènements d'une mission, une colonne de la todo ou les documents.",
            Dock = DockStyle.Bottom,
            Height = 36,
            Font = Typographie.CorpsPetit,
        };

        // The Fill list is added first and docked last, so it gets the space left by the header,
        // the filter, the help text and the action strip.
        Controls.Add(_liste);
        Controls.Add(_filtre);
        Controls.Add(entete);
        Controls.Add(aide);
        Controls.Add(actions);

        ConversionNotes.Convertie += SurNoteConvertie;
        AjusterActions();
    }

    /// <summary>Levé quand une note de la liste est convertie ou supprimée.</summary>
    public event EventHandler? NotesModifiees;

    /// <summary>
    /// Falls back to pending notes whenever the combo code does not parse as a filter, such as when
    /// no item is selected.
    /// </summary>
    private FiltreNotesMobiles Filtre =>
        Enum.TryParse(_filtre.Code, out FiltreNotesMobiles filtre) ? filtre : FiltreNotesMobiles.EnAttente;

    /// <summary>Relit les notes du filtre.</summary>
    public void Recharger()
    {
        _liste.BeginUpdate();
        _liste.Items.Clear();
        foreach (NoteMobile note in _depot.Lister(Filtre))
        {
            // The first column shows when the note was written, or its reception time when that is
            // null. The "g" format gives short date and time in the user's culture.
            var ligne = new ListViewItem((note.Saisie ?? note.ReceptionDh).ToString("g", CultureInfo.CurrentCulture))
            {
                Tag = note,
                ToolTipText = Libelles.Assembler(Environment.NewLine, note.TypeLibelle, note.Texte,
                    note.CibleTable.Length > 0 ? "Convertie " + ConversionNotes.LibelleCible(note.CibleTable) : ""),
            };
            ligne.SubItems.Add(note.MissionLibelle);
            // Line breaks become spaces so the text stays on one row in the column.
            ligne.SubItems.Add(note.Texte.Replace("\r", " ").Replace("\n", " "));
            _liste.Items.Add(ligne);
        }
        _liste.EndUpdate();
        // Clearing the items drops the selection, so the delete button is re-evaluated.
        AjusterActions();
    }

    private NoteMobile? Selection => _liste.SelectedItems.Count > 0 ? _liste.SelectedItems[0].Tag as NoteMobile : null;

    /// <summary>
    /// Delete is enabled only for a selected note that is still pending.
    /// </summary>
    private void AjusterActions() => _supprimer.Enabled = Selection is { Etat: EtatNoteMobile.EnAttente };

    private void Supprimer()
    {
        if (Selection is not { Etat: EtatNoteMobile.EnAttente } note) return;
        if (MessageBox.Show(FindForm(), "Supprimer cette note du téléphone ?" + Environment.NewLine + note.Texte,
                "Notes du téléphone", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        // The list reloads and listeners are told only when the repository reports a deletion.
        if (_depot.Supprimer(note.IdNoteMobile))
        {
            Recharger();
            NotesModifiees?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Any conversion reloads the list, whichever note it was, because the filter may now include
    /// or exclude it.
    /// </summary>
    private void SurNoteConvertie(object? expediteur, NoteMobile note)
    {
        Recharger();
        NotesModifiees?.Invoke(this, EventArgs.Empty);
    }

    protected override void Dispose(bool disposing)
    {
        // ConversionNotes.Convertie is reached through the type, so the handler is detached here.
        // Otherwise the event would keep referencing, and reloading, a disposed panel.
        if (disposing) ConversionNotes.Convertie -= SurNoteConvertie;
        base.Dispose(disposing);
    }
}

/*
 * Dialog that checks the current access code, validates the new one typed twice, then asks
 * Database to switch to it. Valider clears earlier errors and runs its checks in order, stopping
 * at the first failure. Refuser shows that failure both in the message label and on the field at
 * fault, then focuses the field. Only a successful change sets DialogResult to OK and closes the
 * dialog; a failed change keeps the dialog open with the error shown.
 */
using MesMissions.Data;
using MesMissions.Ui;
using MesMissions.Ui.Controls;
using Microsoft.Data.Sqlite;

namespace MesMissions.Forms;

/// <summary>
/// Changement du code d'accès : l'ancien code, puis le nouveau saisi deux fois.
/// <see cref="Database.ChangerCode"/> rechiffre la base et le coffre des fichiers joints ;
/// l'ancien code ne les ouvre plus. Le dialogue se ferme sur <see cref="DialogResult.OK"/>.
/// </summary>
public class ChangementCodeForm : Form
{
    /// <summary>
    /// The three fields are masked; their text is only read in Valider.
    /// </summary>
    private readonly ChampTexte _ancien = new() { Libelle = "Code actuel", MotDePasse = true };
    private readonly ChampTexte _nouveau = new() { Libelle = "Nouveau code", MotDePasse = true };
    private readonly ChampTexte _confirme = new() { Libelle = "Confirmez le nouveau code", MotDePasse = true };
    private readonly Label _message = new();

    public ChangementCodeForm()
    {
        Text = "Modifier le code d'accès";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false;
        MinimizeBox = false;
        ClientSize = new Size(520, 400);
        Controls.Add(ConstruireCorps());
        Controls.Add(ConstruireBarreActions());
        Theme.Appliquer(this);
        // Focus is given on Shown, once the form is visible.
        Shown += (_, _) => _ancien.Focus();
    }

    private Control ConstruireCorps()
    {
        Panel panneau = new() { Dock = DockStyle.Fill, Padding = new Padding(40, 24, 40, 0) };
        Label explication = new()
        {
            Dock = DockStyle.Top,
            Height = 60,
            AutoSize = false,
            Text = "Le nouveau code rechiffre la base et les fichiers joints. "
                   + "Il ne pourra pas être récupéré s'il est oublié."
        };
        _message.Dock = DockStyle.Top;
        _message.Height = 40;
        _message.AutoSize = false;
        _message.ForeColor = Theme.Couleurs.Erreur;
        _message.Padding = new Padding(0, 8, 0, 0);
        // Dock = Top : le dernier ajouté se pose en haut.
        panneau.Controls.Add(_message);
        // Controls docked at the top are laid out from the last one added, so from the top the
        // order is explanation, current code, new code, confirmation, then the message label.
        foreach (ChampTexte champ in new[] { _confirme, _nouveau, _ancien })
        {
            champ.Dock = DockStyle.Top;
            champ.Height = 60;
            panneau.Controls.Add(champ);
        }
        panneau.Controls.Add(explication);
        return panneau;
    }

    private Control ConstruireBarreActions()
    {
        BoutonMaterial valider = new() { Text = "Modifier le code", Variante = VarianteBouton.Rempli };
        valider.Click += (_, _) => Valider();
        // BarreFiche builds the action bar around the validate button; Valider runs only on its
        // click.
        return BoutonsEcran.BarreFiche(this, valider);
    }

    private void Refuser(string message, ChampTexte champ)
    {
        _message.Text = message;
        // The same text goes under the form and onto the field, and Invalidate repaints the field
        // so its error shows.
        champ.Erreur = message;
        champ.Invalidate();
        champ.Focus();
    }

    private void Valider()
    {
        // Errors from an earlier attempt are cleared first, so only the current failure stays
        // visible.
        _message.Text = "";
        foreach (ChampTexte champ in new[] { _ancien, _nouveau, _confirme })
        {
            champ.Erreur = "";
            champ.Invalidate();
        }

        // The current code is checked first, so a wrong current code is reported even when the new
        // codes are also invalid.
        if (!Database.VerifierCode(_ancien.Texte))
        {
            Refuser("Code d'accès incorrect.", _ancien);
            return;
        }
        // Only emptiness is checked. The comparison with the confirmation is exact, with case and
        // spaces included.
        if (_nouveau.Texte.Length == 0)
        {
            Refuser("Le nouveau code est obligatoire.", _nouveau);
            return;
        }
        if (_nouveau.Texte != _confirme.Texte)
        {
            Refuser("Les deux codes ne correspondent pas.", _confirme);
            return;
        }

        try
        {
            // The wait cursor stays on during the change and is restored in finally, whether the
            // change succeeds, fails with a caught exception, or throws another one.
            Cursor = Cursors.WaitCursor;
            Database.ChangerCode(_nouveau.Texte);
        }
        catch (Exception ex) when (ex is SqliteException or GedFiles.GedException or IOException)
        {
            // Only SQLite, GED and IO exceptions are handled here, and their message is put on the
            // new-code field; any other exception propagates.
            Refuser("Le code n'a pas pu être changé : " + ex.Message, _nouveau);
            return;
        }
        finally
        {
            Cursor = Cursors.Default;
        }

        // Reached only after ChangerCode returns without throwing.
        MessageBox.Show("Le code d'accès a été modifié.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
        DialogResult = DialogResult.OK;
        Close();
    }
}

/*
 * Drives the phone link through the NotesMobiles service. Every button click, and the first
 * display when the form is shown, runs through Executer. Executer first saves the typed service
 * address when it changed, then disables all action buttons while the call runs, and shows any
 * ErreurServiceNotes message in the status label. AfficherEtatAsync is the one place that rebuilds
 * the code label and the status lines from the service state. Requesting a new code and unlinking
 * both end by calling it, so the display matches the service after each change.
 */
using System.Globalization;
using MesMissions.Core.Mobile;
using MesMissions.Ui;
using MesMissions.Ui.Controls;

namespace MesMissions.Forms;

/// <summary>
/// Liaison du téléphone à ce poste : adresse du service, état de la liaison, code de liaison à
/// saisir sur le téléphone, envoi des missions et déliaison.
/// </summary>
public class LiaisonTelephoneForm : Form
{
    private readonly ChampTexte _adresse = new() { Libelle = "Adresse du service des notes" };
    private readonly Label _code = new() { Dock = DockStyle.Top, Height = 56, TextAlign = ContentAlignment.MiddleCenter };
    private readonly Label _etat = new() { Dock = DockStyle.Fill, Padding = new Padding(0, 10, 0, 0) };
    /// <summary>
    /// Every button built by Action is listed here, so Executer can disable them all and no second
    /// request can start while one is pending.
    /// </summary>
    private readonly List<BoutonMaterial> _actions = [];

    public LiaisonTelephoneForm()
    {
        Text = "Lier le téléphone";
        Width = 820;
        Height = 440;
        MinimumSize = new Size(760, 380);
        StartPosition = FormStartPosition.CenterParent;

        _code.Font = Typographie.TitreGrand;
        _etat.Font = Typographie.Corps;
        _adresse.Dock = DockStyle.Top;
        _adresse.Height = 50;

        // The Fill label is added first and docked last, so it takes only the space left under the
        // address field and the code label; the address, added last among the Top controls, sits
        // at the very top.
        var corps = new Panel { Dock = DockStyle.Fill, Padding = new Padding(10) };
        corps.Controls.Add(_etat);
        corps.Controls.Add(_code);
        corps.Controls.Add(_adresse);
        Controls.Add(corps);

        // Each button goes through Action, which registers it in _actions and routes its click
        // through Executer.
        var barre = BoutonsEcran.BarreFiche(this,
            Action("Nouveau code", VarianteBouton.Rempli, AfficherCodeAsync), null, null,
            Action("Actualiser", VarianteBouton.Contour, AfficherEtatAsync),
            Action("Envoyer les missions", VarianteBouton.Contour, EnvoyerMissionsAsync),
            Action("Délier le téléphone", VarianteBouton.Danger, DelierAsync));
        Controls.Add(barre);
        Theme.Appliquer(this);

        // The field starts from the stored address. The first state read runs on Shown through
        // Executer, so a service error lands in the status label.
        _adresse.Texte = NotesMobiles.Adresse;
        Shown += async (_, _) => await Executer(AfficherEtatAsync);
    }

    private BoutonMaterial Action(string texte, VarianteBouton variante, Func<Task> action)
    {
        var bouton = new BoutonMaterial { Text = texte, Variante = variante };
        bouton.Click += async (_, _) => await Executer(action);
        _actions.Add(bouton);
        return bouton;
    }

    /// <summary>Une action auprès du service : l'adresse saisie est retenue d'abord, l'erreur est affichée.</summary>
    private async Task Executer(Func<Task> action)
    {
        // The comparison trims the typed text, but the assignment keeps it untrimmed. Text that
        // differs from the stored address only by surrounding spaces is therefore not written
        // back.
        if (_adresse.Texte.Trim() != NotesMobiles.Adresse) NotesMobiles.Adresse = _adresse.Texte;
        _actions.ForEach(bouton => bouton.Enabled = false);
        UseWaitCursor = true;
        try
        {
            // Only ErreurServiceNotes is caught and shown. Any other exception propagates, after
            // the finally block has restored the cursor and the buttons.
            await action();
        }
        catch (ErreurServiceNotes erreur)
        {
            _etat.Text = erreur.Message;
        }
        finally
        {
            UseWaitCursor = false;
            _actions.ForEach(bouton => bouton.Enabled = true);
        }
    }

    private async Task AfficherCodeAsync()
    {
        CodeLiaison code = await NotesMobiles.NouveauCodeAsync();
        _code.Text = code.Code;
        // The fresh code is shown at once. The state refresh then rewrites the same label from
        // etat.Code, and adds the expiry line.
        await AfficherEtatAsync();
    }

    private async Task AfficherEtatAsync()
    {
        EtatPoste? etat = await NotesMobiles.EtatAsync();
        // No state from the service clears the code and shows the no-phone message instead of the
        // detail lines.
        if (etat is null)
        {
            _code.Text = "";
            _etat.Text = NotesMobiles.AucunTelephone;
            return;
        }

        _code.Text = etat.Code ?? "";
        var lignes = new List<string> { "Poste : " + etat.Nom };
        // The expiry line appears only when a non-empty code and an expiry are both present. The
        // "t" format gives the short time in the user's culture.
        if (etat.Code is { Length: > 0 } && etat.CodeExpireLe is DateTime expiration)
            lignes.Add($"Code de liaison à saisir sur le téléphone, valable jusqu'à {expiration.ToString("t", CultureInfo.CurrentCulture)}.");
        lignes.Add(etat.Telephone is null
            ? NotesMobiles.AucunTelephone
            : $"Téléphone lié : {etat.Telephone.Nom}, lié le {etat.Telephone.LieLe.ToString("g", CultureInfo.CurrentCulture)}, "
              + $"vu le {etat.Telephone.VuLe.ToString("g", CultureInfo.CurrentCulture)}.");
        // Zero and one get their own wording; any other count uses the plural form with the
        // number.
        lignes.Add(etat.ARelever switch
        {
            0 => "Aucune note à relever.",
            1 => "1 note à relever.",
            var n => $"{n} notes à relever.",
        });
        _etat.Text = string.Join(Environment.NewLine, lignes);
    }

    private async Task EnvoyerMissionsAsync()
    {
        // With no registration, the status says no phone is linked and nothing is sent.
        if (!NotesMobiles.EstInscrit)
        {
            _etat.Text = NotesMobiles.AucunTelephone;
            return;
        }
        await NotesMobiles.EnvoyerMissionsAsync();
        // The count in the toast is read from MissionsActives() after the send completes.
        Toast.Afficher(this, $"{NotesMobiles.MissionsActives().Count} missions envoyées au téléphone.");
    }

    private async Task DelierAsync()
    {
        // Anything but Yes returns before the service is called.
        if (MessageBox.Show(this, "Délier le téléphone de ce poste ?", Text,
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        bool delie = await NotesMobiles.DelierAsync();
        // The service's answer tells a real unlink apart from there being no linked phone; the
        // state is refreshed in both cases.
        Toast.Afficher(this, delie ? "Le téléphone est délié." : "Aucun téléphone n'était lié.");
        await AfficherEtatAsync();
    }
}

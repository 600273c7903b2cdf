/*
 * Builds the shared "send to AI" commands for plain text fields and HTML editors. Each command
 * reads the current text only when it is clicked. There are three actions: open a send dialog, ask
 * for a mail reply, or translate. The reply and translation actions build a prompt from a fixed
 * instruction, a newline and the text, send it through ObtenirAsync, and show the answer in a
 * reply dialog. Blank text, an inactive configuration or a failed request each end in a warning
 * box instead of a dialog.
 */
namespace MesMissions.Forms;

using MesMissions.Controls;
using MesMissions.Core.Ia;
using MesMissions.Ui.Controls;
using MesMissions.Ui;

/// <summary>
/// Le menu contextuel « Envoyer à l'IA » commun à toutes les zones de texte.
/// </summary>
public static class MenuIa
{
    public const string PromptReponseMail = "Réponds au mail suivant, en utilisant un ton professionnel :";
    public const string PromptTraduction = "Traduire le texte suivant en français :";

    /// <summary>
    /// Construit un menu contextuel agissant sur le texte donné.
    /// </summary>
    public static ContextMenuStrip Construire(Func<string> texte, IWin32Window proprietaire)
    {
        ContextMenuStrip menu = Menus.Contextuel();
        // texte is a delegate called at click time, so the menu acts on the field's text as it is
        // then, not as it was when the menu was built.
        menu.Items.Add("Envoyer à l'IA…", null, (_, _) => Envoyer(texte(), proprietaire));
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Répondre à ce mail", null, (_, _) => Demander(PromptReponseMail, texte(), proprietaire));
        menu.Items.Add("Traduire en français", null, (_, _) => Traduire(texte(), proprietaire));
        return menu;
    }

    /// <summary>Rattache le menu à un champ texte.</summary>
    public static void Poser(ChampTexte champ, IWin32Window proprietaire)
    {
        champ.AttacherMenuContextuel(Construire(() => champ.TexteRetenu, proprietaire));
    }

    /// <summary>Ajoute les mêmes commandes à un éditeur HTML.</summary>
    public static void Poser(HtmlEditor editeur, IWin32Window proprietaire)
    {
        // The editor hands the text to each action itself, so no delegate is needed, and no
        // separator is added here.
        editeur.ActionsContextuelles.Add(("Envoyer à l'IA…", texte => Envoyer(texte, proprietaire)));
        editeur.ActionsContextuelles.Add((
            "Répondre à ce mail", texte => Demander(PromptReponseMail, texte, proprietaire)));
        editeur.ActionsContextuelles.Add((
            "Traduire en français", texte => Traduire(texte, proprietaire)));
    }

    private static void Envoyer(string texte, IWin32Window proprietaire)
    {
        if (!Verifier(texte, proprietaire))
        {
            return;
        }

        using IaEnvoyerForm feuille = new(texte, "");
        feuille.ShowDialog(proprietaire);
    }

    /// <summary>
    /// Being async void, this returns to the click handler at the await, and the reply dialog opens
    /// later. A null answer means ObtenirAsync has already shown a warning.
    /// </summary>
    private static async void Demander(string consigne, string texte, IWin32Window proprietaire)
    {
        if (!Verifier(texte, proprietaire))
        {
            return;
        }

        string? reponse = await ObtenirAsync(consigne + Environment.NewLine + texte, proprietaire);
        if (reponse is null)
        {
            return;
        }

        using IaReponseForm feuille = new(reponse, "");
        feuille.ShowDialog(proprietaire);
    }

    private static async void Traduire(string texte, IWin32Window proprietaire)
    {
        if (!Verifier(texte, proprietaire))
        {
            return;
        }

        string? reponse = await ObtenirAsync(PromptTraduction + Environment.NewLine + texte, proprietaire);
        if (reponse is null)
        {
            return;
        }

        string separateur = Environment.NewLine;
        // The shown text is the label, the source text, a blank line, a rule of 80 dashes, a blank
        // line, the second label and the translation, all joined by newlines.
        string presentation = string.Join(
            separateur,
            "Texte à traduire : ",
            texte,
            "",
            new string('-', 80),
            "",
            "Texte traduit : ",
            reponse);
        using IaReponseForm feuille = new(presentation, "Traduction");
        feuille.ShowDialog(proprietaire);
    }

    private static async Task<string?> ObtenirAsync(string demande, IWin32Window proprietaire)
    {
        // The configuration is loaded on every request, so settings changed after the menu was
        // built still apply.
        ConfigurationIa configuration = ConfigurationIa.Charger();
        if (!configuration.Active)
        {
            Avertir("Aucun fournisseur n'est défini !", proprietaire);
            return null;
        }

        // The previous cursor is restored in finally, so the wait cursor is cleared whether the
        // request succeeds or throws.
        Cursor curseur = Cursor.Current!;
        Cursor.Current = Cursors.WaitCursor;
        try
        {
            return await AgentIa.EnvoyerAsync(configuration, demande);
        }
        catch (Exception ex)
        {
            // Any exception becomes a warning plus null, so callers only have to test for null.
            Avertir("L'envoi a échoué : " + ex.Message, proprietaire);
            return null;
        }
        finally
        {
            Cursor.Current = curseur;
        }
    }

    private static bool Verifier(string texte, IWin32Window proprietaire)
    {
        // Trim makes whitespace-only text count as empty. For example, "  \n" trims to length 0
        // and gives the warning.
        if (texte.Trim().Length > 0)
        {
            return true;
        }

        Avertir("Aucun texte à traiter !", proprietaire);
        return false;
    }

    private static void Avertir(string message, IWin32Window proprietaire)
    {
        MessageBox.Show(proprietaire, message, "Assistant IA", MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }
}

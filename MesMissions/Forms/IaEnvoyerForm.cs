/*
 * Lets the user send a question and a text to analyse to the AI, then shows the reply. The two
 * fields are joined into one request by ConstruireDemande, and EnvoyerAsync sends it using a
 * configuration read at each send. Saved prompts are stored as parameters of type TypeParamPrompt
 * and can be chosen, added, overwritten or deleted. _idPrompt records which saved prompt is
 * loaded, and it decides whether Modifier and Supprimer are enabled. Send is enabled only while
 * both fields hold non-blank text; this is re-checked on load, on every text change and after each
 * send.
 */
using System.Windows.Forms;
using MesMissions.Ui;
using MesMissions.Ui.Controls;

namespace MesMissions.Forms;

/// <summary>
/// Fiche « Envoyer » de l'IA : le texte s'ajoute automatiquement au prompt envoyé.
/// </summary>
public class IaEnvoyerForm : Form
{
    /// <summary>
    /// The reply text, readable by the caller after the dialog closes; it is empty until a send
    /// succeeds.
    /// </summary>
    public string Reponse => _reponse.Texte;
    /// <summary>
    /// Parameter type under which prompts are saved and rewritten by EnregistrerPromptRetenu.
    /// </summary>
    public const string TypeParamPrompt = "PROMPT_IA";

    private readonly MesMissions.Data.ParametreRepository _parametres = new();
    private readonly ChampTexte _texteAnalyse = new() { Libelle = "Texte à analyser (ajouté automatiquement au prompt IA)", MultiLignes = true };
    private readonly ChampTexte _question = new() { Libelle = "Question pour l'IA (prompt utilisateur)", MultiLignes = true };
    private readonly ChampTexte _reponse = new() { Libelle = "Réponse de l'IA", MultiLignes = true, LectureSeule = true };
    private readonly ChampTexte _promptRetenu = new() { Libelle = "Prompt enregistré repris", LectureSeule = true, Indication = "Aucun" };
    private readonly BoutonMaterial _modifierPrompt =
        new() { Text = "Modifier", Variante = VarianteBouton.Contour };
    private readonly BoutonMaterial _supprimerPrompt =
        new() { Text = "Supprimer", Variante = VarianteBouton.Contour };
    private readonly BoutonMaterial _envoyer =
        new() { Text = "Envoyer", Variante = VarianteBouton.Rempli };

    /// <summary>
    /// Identifier of the saved prompt now shown; zero or less means none, and then
    /// EnregistrerPromptRetenu and SupprimerPrompt return at once.
    /// </summary>
    private long _idPrompt;

    public IaEnvoyerForm(string texteAnalyse = "", string question = "")
    {
        Text = "Interroger l'IA";
        Width = 1020;
        Height = 860;
        MinimumSize = new Size(760, 620);
        StartPosition = FormStartPosition.CenterParent;
        _texteAnalyse.Texte = texteAnalyse;
        _question.Texte = question;

        Controls.Add(ConstruireCorps());
        Controls.Add(ConstruireBarreActions());
        Theme.Appliquer(this);
        // Runs at load so the prompt buttons and the Send button match the texts passed to the
        // constructor.
        Load += (_, _) => { AfficherPromptRetenu(); AjusterEnvoi(); };
        _question.TexteModifie += (_, _) => AjusterEnvoi();
        _texteAnalyse.TexteModifie += (_, _) => AjusterEnvoi();
    }

    private Control ConstruireCorps()
    {
        var corps = new Panel { Dock = DockStyle.Fill, Padding = new Padding(10) };
        // Inner split: the question and its prompt row sit in the fixed top panel, and the reply
        // fills the bottom.
        var separateurPrincipal = new SplitContainer
        {
            Dock = DockStyle.Fill,
            Orientation = Orientation.Horizontal,
            SplitterWidth = 6,
            FixedPanel = FixedPanel.Panel1,
        };
        Separateurs.DefinirMinimums(separateurPrincipal, 140, 140);
        separateurPrincipal.Panel1.Controls.Add(ConstruireQuestion());
        separateurPrincipal.Panel2.Controls.Add(Bloc("Réponse de l'IA", _reponse, ConstruireActionsReponse()));
        MemoireSeparateur.Suivre(separateurPrincipal, "IaEnvoyer.Question", 240);

        // Outer split: the text to analyse sits on top and the inner split below, so from top to
        // bottom the order is text, question, reply.
        var separateurSecondaire = new SplitContainer
        {
            Dock = DockStyle.Fill,
            Orientation = Orientation.Horizontal,
            SplitterWidth = 6,
            FixedPanel = FixedPanel.Panel1,
        };
        Separateurs.DefinirMinimums(separateurSecondaire, 120, 280);
        separateurSecondaire.Panel1.Controls.Add(Bloc("Texte à analyser", _texteAnalyse));
        separateurSecondaire.Panel2.Controls.Add(separateurPrincipal);
        MemoireSeparateur.Suivre(separateurSecondaire, "IaEnvoyer.Texte", 260);
        corps.Controls.Add(separateurSecondaire);
        return corps;
    }

    private static Control Bloc(string titre, ChampTexte champ, Control? actions = null)
    {
        var carte = new Carte { Titre = titre, Dock = DockStyle.Fill, EcartBas = 0 };
        // The card title already names the field, so the field's own label is cleared.
        champ.Libelle = "";
        champ.Dock = DockStyle.Fill;
        carte.Controls.Add(champ);
        if (actions != null) carte.Controls.Add(actions);
        return carte;
    }

    private Control ConstruireQuestion()
    {
        var carte = new Carte { Titre = "Question pour l'IA", Dock = DockStyle.Fill, EcartBas = 0 };
        _question.Libelle = "";
        _question.Dock = DockStyle.Fill;
        carte.Controls.Add(_question);
        carte.Controls.Add(ConstruirePrompts());
        return carte;
    }

    private Control ConstruirePrompts()
    {
        var panneau = new Panel { Dock = DockStyle.Top, Height = 60 };
        // The fixed positions keep the prompt field and the four buttons on a single row.
        _promptRetenu.SetBounds(0, 0, 380, 50);
        var choisir = new BoutonMaterial
        {
            Text = "Prompts enregistrés…",
            Variante = VarianteBouton.Contour,
            Location = new Point(392, 16),
        };
        choisir.Click += (_, _) => ChoisirPrompt();
        var ajouter = new BoutonMaterial { Text = "Ajouter", Variante = VarianteBouton.Contour, Location = new Point(586, 16) };
        ajouter.Click += (_, _) => AjouterPrompt();
        new ToolTip().SetToolTip(ajouter, "Ajouter à la liste des prompts");
        _modifierPrompt.Location = new Point(686, 16);
        _modifierPrompt.Click += (_, _) => EnregistrerPromptRetenu();
        new ToolTip().SetToolTip(_modifierPrompt, "Remplacer le prompt enregistré par la question en cours");
        _supprimerPrompt.Location = new Point(796, 16);
        _supprimerPrompt.Click += (_, _) => SupprimerPrompt();
        panneau.Controls.AddRange([_promptRetenu, choisir, ajouter, _modifierPrompt, _supprimerPrompt]);
        return panneau;
    }

    private Control ConstruireActionsReponse()
    {
        var actions = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 44 };
        var copier = new BoutonMaterial { Text = "Copier", Variante = VarianteBouton.Contour };
        copier.Click += (_, _) => Copier();
        new ToolTip().SetToolTip(copier, "Copier le texte complet dans le presse-papiers");
        actions.Controls.Add(copier);
        return actions;
    }

    private Control ConstruireBarreActions()
    {
        var barre = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            Height = 64,
            FlowDirection = FlowDirection.RightToLeft,
            Padding = new Padding(10),
        };
        var fermer = new BoutonMaterial { Text = "Fermer", Variante = VarianteBouton.Contour };
        // The handler awaits EnvoyerAsync, which catches send errors itself and shows them in a
        // message box.
        _envoyer.Click += async (_, _) => await EnvoyerAsync();
        fermer.Click += (_, _) => Close();
        barre.Controls.AddRange([_envoyer, fermer]);
        return barre;
    }

    private void ChoisirPrompt()
    {
        using var liste = new PromptIaListeForm(true);
        liste.ShowDialog(this);
        // A prompt is loaded only when one was picked; closing the list without a choice leaves
        // the current prompt and question unchanged.
        if (liste.IdSelectionne > 0) ChargerPrompt(liste.IdSelectionne);
    }

    private void AjouterPrompt()
    {
        // Id 0 with the current question opens a new prompt prefilled with that text; it is loaded
        // back only if the detail form reports a saved id.
        using var detail = new PromptIaDetailForm(0, _question.Texte);
        detail.ShowDialog(this);
        if (detail.IdEnregistre > 0) ChargerPrompt(detail.IdEnregistre);
    }

    private void EnregistrerPromptRetenu()
    {
        // Keeps the shown label and replaces the stored prompt text with the current question; the
        // toast appears only if Enregistrer returns a positive count.
        if (_idPrompt <= 0) return;
        var libelle = _promptRetenu.Texte;
        if (_parametres.Enregistrer(_idPrompt, TypeParamPrompt, libelle, _question.Texte) > 0)
            Toast.Enregistrement(this, true);
    }

    private void SupprimerPrompt()
    {
        if (_idPrompt <= 0) return;
        if (MessageBox.Show("Supprimer ce prompt IA ?" + Environment.NewLine + _promptRetenu.Texte,
                Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        _parametres.SupprimerParId(_idPrompt);
        // Resetting the id before refreshing clears the shown label and disables Modifier and
        // Supprimer; the question text is kept.
        _idPrompt = 0;
        AfficherPromptRetenu();
    }

    private void ChargerPrompt(long idParam)
    {
        var texte = _parametres.LireParId(idParam, out var libelle);
        // An empty label counts as "not found": the current prompt and question stay as they were.
        if (libelle.Length == 0) return;
        _idPrompt = idParam;
        _question.Texte = texte;
        AfficherPromptRetenu(libelle);
        AjusterEnvoi();
    }

    private void AfficherPromptRetenu(string? libelle = null)
    {
        // With no label passed (at load, or after a deletion), a loaded prompt keeps its displayed
        // label and only the button states are refreshed.
        if (_idPrompt <= 0) _promptRetenu.Texte = "";
        else if (libelle != null) _promptRetenu.Texte = libelle;
        _modifierPrompt.Enabled = _idPrompt > 0;
        _supprimerPrompt.Enabled = _idPrompt > 0;
    }

    private void AjusterEnvoi()
    {
        // Trimming makes text that holds only whitespace count as empty.
        _envoyer.Enabled = _question.Texte.Trim().Length > 0 && _texteAnalyse.Texte.Trim().Length > 0;
    }

    internal string ConstruireDemande()
        => _question.Texte.Trim() + Environment.NewLine + "Texte à analyser : " + Environment.NewLine + _texteAnalyse.Texte.Trim();

    private async Task EnvoyerAsync()
    {
        // Repeats the AjusterEnvoi check, so the send stays guarded even if it is started while a
        // field is blank.
        if (_question.Texte.Trim().Length == 0 || _texteAnalyse.Texte.Trim().Length == 0)
        {
            MessageBox.Show("Aucun texte à traiter !", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // The configuration is read again at each send and is not kept in a field.
        var config = Core.Ia.ConfigurationIa.Charger();
        if (!config.Active)
        {
            MessageBox.Show("Aucun fournisseur n'est défini !", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // Send is disabled while the request runs, to stop a second send; finally calls
        // AjusterEnvoi rather than simply re-enabling it, so the state follows the current texts.
        _envoyer.Enabled = false;
        UseWaitCursor = true;
        // On failure the previous reply is left in place and only a message is shown.
        try { _reponse.Texte = await Core.Ia.AgentIa.EnvoyerAsync(config, ConstruireDemande()); }
        catch (Exception ex)
        {
            MessageBox.Show("L'envoi a échoué : " + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally { UseWaitCursor = false; AjusterEnvoi(); }
    }

    private void Copier()
    {
        // The length check skips the call for an empty reply, which Clipboard.SetText rejects.
        if (_reponse.Texte.Length > 0) Clipboard.SetText(_reponse.Texte);
    }
}

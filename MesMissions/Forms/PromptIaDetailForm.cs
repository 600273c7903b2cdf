/*
 * Edits one PROMPT_IA parameter, a label plus a multi-line prompt text, through
 * ParametreRepository. The constructor builds the controls and leaves loading to the Load event.
 * On load, an existing id is read; if the id is zero or unknown, the fields start empty apart from
 * the initial text. Any text change sets a dirty flag, which a successful Appliquer clears and
 * which FormClosing checks before offering to save. After the dialog closes, callers read
 * IdEnregistre: it holds the last saved id, or zero if nothing was saved or saving was declined at
 * close.
 */
using MesMissions.Data;
using MesMissions.Ui;
using MesMissions.Ui.Controls;

namespace MesMissions.Forms;

/// <summary>
/// Édite un prompt IA, enregistré comme paramètre de type PROMPT_IA.
/// </summary>
public class PromptIaDetailForm : Form
{
    public const string TypeParam = "PROMPT_IA";

    /// <summary>
    /// Set only by a successful Appliquer, and reset to zero when the user answers No at the
    /// closing prompt, even after an earlier apply.
    /// </summary>
    public long IdEnregistre { get; private set; }

    /// <summary>
    /// Zero means a new prompt; after the first successful save it holds the returned id, so later
    /// saves pass that id instead of zero.
    /// </summary>
    private long _idParam;
    private readonly ParametreRepository _parametres = new();
    private readonly ChampTexte _libelle = new() { Libelle = "Libellé" };
    private readonly ChampTexte _prompt = new() { Libelle = "Prompt IA", MultiLignes = true };
    /// <summary>
    /// Dirty flag: set by any text change in either field, cleared at the end of loading and after
    /// a successful save.
    /// </summary>
    private bool _modificationEnCours;

    public PromptIaDetailForm(long idParam = 0, string texteInitial = "")
    {
        _idParam = idParam;
        Text = idParam > 0 ? "Détail d'un prompt IA" : "Nouveau prompt IA";
        Width = 900;
        Height = 520;
        MinimumSize = new Size(640, 400);
        StartPosition = FormStartPosition.CenterParent;

        // The filled body is added before the bottom bar because WinForms docks controls in
        // reverse collection order, so the bar claims its strip first and the body takes the rest.
        Controls.Add(ConstruireCorps());
        Controls.Add(ConstruireBarreActions());

        Theme.Appliquer(this);

        Load += (_, _) => Charger(texteInitial);
        FormClosing += PromptIaDetailForm_FormClosing;
        // New prompts start on the label, existing ones on the prompt text; this runs on Shown so
        // the controls are visible and can take focus.
        Shown += (_, _) =>
        {
            if (_idParam > 0) _prompt.Focus();
            else _libelle.Focus();
        };
    }

    private Control ConstruireCorps()
    {
        var panneau = new Panel { Dock = DockStyle.Fill, Padding = new Padding(10) };
        var carte = new Carte { Titre = "Prompt", Dock = DockStyle.Fill };

        var haut = new Panel { Dock = DockStyle.Top, Height = 60 };
        _libelle.SetBounds(0, 0, 520, 50);
        _libelle.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        haut.Controls.Add(_libelle);

        _prompt.Dock = DockStyle.Fill;

        carte.Controls.Add(_prompt);
        // The same docking rule applies here: _prompt is added before the top panel, so the panel
        // keeps its 60 pixels and the prompt fills the remainder.
        carte.Controls.Add(haut);

        panneau.Controls.Add(carte);

        _libelle.TexteModifie += (_, _) => _modificationEnCours = true;
        _prompt.TexteModifie += (_, _) => _modificationEnCours = true;

        return panneau;
    }

    private Control ConstruireBarreActions()
    {
        var bouton = new BoutonMaterial { Text = "Valider", Variante = VarianteBouton.Rempli };
        var appliquer = new BoutonMaterial { Text = "Appliquer", Variante = VarianteBouton.Teinte };
        bouton.Click += (_, _) => ValiderEtFermer();
        // Appliquer's result is only reported through the toast; the form stays open either way.
        appliquer.Click += (_, _) => Toast.Enregistrement(this, Appliquer());
        return BoutonsEcran.BarreFiche(this, bouton, appliquer);
    }

    private void Charger(string texteInitial)
    {
        if (_idParam > 0)
        {
            var prompt = _parametres.LireParId(_idParam, out var libelle);
            // An empty label from the out parameter means the id was not found; resetting _idParam
            // to zero makes the block below treat the form as a new prompt.
            if (libelle.Length == 0)
            {
                MessageBox.Show($"Paramètre ID {_idParam} inconnu !", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                _idParam = 0;
            }
            else
            {
                _libelle.Texte = libelle;
                _prompt.Texte = prompt;
            }
        }
        if (_idParam <= 0)
        {
            _libelle.Texte = "";
            _prompt.Texte = texteInitial;
        }
        // Filling the fields above counts as text changes, so the flag is cleared here to keep
        // loaded values from counting as user edits.
        _modificationEnCours = false;
    }

    private string Valider()
    {
        // Errors are cleared first, so a field fixed since the last attempt loses its message;
        // only the first failing field is reported, and whitespace-only input counts as empty.
        _libelle.Erreur = _prompt.Erreur = "";
        if (_libelle.Texte.Trim().Length == 0) return Refuser(_libelle, "Un libellé est obligatoire.");
        if (_prompt.Texte.Trim().Length == 0) return Refuser(_prompt, "Un prompt est obligatoire.");
        return "";
    }

    private string Refuser(ChampTexte champ, string message)
    {
        champ.Erreur = message;
        champ.Invalidate();
        champ.Focus();
        return message;
    }

    private bool Appliquer()
    {
        var erreur = Valider();
        if (erreur.Length > 0)
        {
            MessageBox.Show(erreur, "Erreur de saisie", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }

        // The label is trimmed but the prompt is stored as typed; a result of zero or less is
        // reported as a duplicate label.
        long id = _parametres.Enregistrer(_idParam, TypeParam, _libelle.Texte.Trim(), _prompt.Texte);
        if (id <= 0)
        {
            MessageBox.Show("Un prompt porte déjà ce libellé.", "Erreur d'enregistrement", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            _libelle.Focus();
            return false;
        }

        _idParam = id;
        IdEnregistre = id;
        _modificationEnCours = false;
        // From here on the form behaves as the editor of this id, with the matching title.
        Text = "Détail d'un prompt IA";
        return true;
    }

    private void ValiderEtFermer()
    {
        if (Appliquer()) Close();
    }

    private void PromptIaDetailForm_FormClosing(object? expediteur, FormClosingEventArgs evenement)
    {
        // Also runs after ValiderEtFermer, but its save already cleared the flag, so no question
        // is asked then.
        if (!_modificationEnCours) return;

        var reponse = MessageBox.Show(
            "Des modifications n'ont pas été enregistrées. Les enregistrer maintenant ?",
            Text, MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
        // Cancel keeps the form open, Yes saves and stays open if the save fails, and No closes
        // with IdEnregistre set to zero.
        if (reponse == DialogResult.Cancel) evenement.Cancel = true;
        else if (reponse == DialogResult.Yes && !Appliquer()) evenement.Cancel = true;
        else if (reponse == DialogResult.No) IdEnregistre = 0;
    }
}

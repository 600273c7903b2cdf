using MesMissions.Data;
using MesMissions.Ui;
using MesMissions.Ui.Controls;

namespace MesMissions.Forms;

/// <summary>
/// Une question oui / non avec la case « Ne plus me demander ». Cochée, la réponse est gardée
/// dans DIALOGUE_CONFIG (<see cref="DialogueConfigRepository"/>) sous le code de la question, et
/// la question n'est plus posée : la réponse gardée est rendue directement. Elle se relit, se
/// change ou s'oublie dans <see cref="DialogueConfigListForm"/>.
/// </summary>
public class DialogueConfirmationForm : Form
{
    private const int LargeurTexte = 460;

    /// <summary>
    /// Mnemonics are off, so an ampersand in the question shows as typed. The size is set by hand
    /// from a measurement, hence no AutoSize.
    /// </summary>
    private readonly Label _question = new()
    {
        Name = "LIB_QUESTION",
        AutoSize = false,
        UseMnemonic = false,
    };
    private readonly CheckBox _nePlusDemander = new()
    {
        Name = "CHK_NE_PLUS_DEMANDER",
        Text = "Ne plus me demander",
        AutoSize = true,
    };

    /// <summary>Construit la question ; <see cref="Demander"/> s'en sert et garde la réponse.</summary>
    public DialogueConfirmationForm(string titre, string question)
    {
        Text = string.IsNullOrWhiteSpace(titre) ? "Confirmation" : titre;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false;
        MaximizeBox = false;
        ShowInTaskbar = false;

        _question.Text = question;

        // The Fill body is added before the bottom bar. WinForms docks the last added control
        // first, so the bar takes its edge and the body fills the rest.
        Controls.Add(ConstruireCorps());
        Controls.Add(ConstruireBarreActions());
        Theme.Appliquer(this);

        // La fenêtre prend la hauteur de la question, repliée sur la largeur du texte.
        int hauteurQuestion = TextRenderer.MeasureText(question ?? "", Font, new Size(LargeurTexte, int.MaxValue),
            TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix).Height;
        // NoPrefix in the measure matches UseMnemonic = false, so the measured height is the one
        // drawn. A null question measures as empty, and 4 px are added as slack.
        _question.Size = new Size(LargeurTexte, hauteurQuestion + 4);
        // The height stacks top padding 20, the question, a gap of 20, the check box's 28, the
        // action bar's 64 and 10 spare. The width adds 20 on each side. A 40 px question gives 500
        // × 186.
        ClientSize = new Size(LargeurTexte + 40, 20 + _question.Height + 20 + 28 + 64 + 10);
    }

    /// <summary>Vrai quand l'utilisateur a coché « Ne plus me demander ».</summary>
    public bool NePlusDemander => _nePlusDemander.Checked;

    /// <summary>
    /// Pose la question <paramref name="code"/>, ou rend la réponse gardée pour ce code.
    /// Vrai pour « Oui ». Fermer la fenêtre sans répondre vaut « Non », sans rien garder.
    /// </summary>
    /// <param name="proprietaire">La fenêtre au-dessus de laquelle la question s'affiche.</param>
    /// <param name="code">Le code de la question (constante CodeDialogue… de l'écran).</param>
    /// <param name="libelle">La description de la question, montrée avec la réponse gardée.</param>
    /// <param name="titre">Le titre de la fenêtre.</param>
    /// <param name="question">Le texte de la question.</param>
    public static bool Demander(IWin32Window proprietaire, string code, string libelle, string titre, string question)
    {
        var depot = new DialogueConfigRepository();
        // A stored answer is returned without building the window, so titre and question are
        // unused then.
        if (depot.Trouver(code) is { } gardee)
        {
            // Le libellé suit l'écran, pour que la liste des réponses reste parlante.
            if (libelle.Length > 0 && gardee.Libelle != libelle)
            {
                depot.MettreAJourLibelle(code, libelle);
            }
            return gardee.Reponse;
        }

        using var fenetre = new DialogueConfirmationForm(titre, question);
        DialogResult resultat = fenetre.ShowDialog(proprietaire);
        bool reponse = resultat == DialogResult.Yes;
        // Only an explicit Oui or Non is stored. The title-bar close gives Cancel, which counts as
        // Non and keeps nothing. Escape goes through the Non button, so it is stored.
        if (fenetre.NePlusDemander && resultat is DialogResult.Yes or DialogResult.No)
        {
            depot.Enregistrer(code, libelle, reponse);
        }
        return reponse;
    }

    private Control ConstruireCorps()
    {
        var corps = new Panel { Dock = DockStyle.Fill, Padding = new Padding(20, 20, 20, 0) };
        _question.Location = new Point(20, 20);
        // Docked at the bottom of the body, the check box stays just above the action bar whatever
        // the question height.
        _nePlusDemander.Dock = DockStyle.Bottom;
        corps.Controls.Add(_question);
        corps.Controls.Add(_nePlusDemander);
        return corps;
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
        var oui = new BoutonMaterial { Name = "BTN_OUI", Text = "Oui", Variante = VarianteBouton.Rempli };
        var non = new BoutonMaterial { Name = "BTN_NON", Text = "Non", Variante = VarianteBouton.Contour };
        oui.Click += (_, _) => Repondre(DialogResult.Yes);
        non.Click += (_, _) => Repondre(DialogResult.No);
        // The flow runs right to left, so Oui, added first, sits at the far right.
        barre.Controls.AddRange([oui, non]);

        // Enter answers Oui and Escape answers Non.
        AcceptButton = oui;
        CancelButton = non;
        return barre;
    }

    private void Repondre(DialogResult reponse)
    {
        DialogResult = reponse;
        Close();
    }
}

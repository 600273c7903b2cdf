/*
 * Modal text-entry dialog. When the user validates, the trimmed text is first checked for
 * emptiness and then passed to an optional caller-supplied validator. Only a passing value is
 * stored in Valeur, and DialogResult is then set to OK.
 */
using MesMissions.Ui;
using MesMissions.Ui.Controls;

namespace MesMissions.Forms;

/// <summary>Saisie d'une valeur texte, avec validation facultative.</summary>
public class SaisieValeurForm : Form
{
    private readonly ChampTexte _saisie = new();
    /// <summary>
    /// Returns an error message, or an empty string when the value is acceptable. A null delegate
    /// means no extra check.
    /// </summary>
    private readonly Func<string, string>? _validation;

    public string Valeur { get; private set; } = "";

    public SaisieValeurForm(string titre, string libelle, string valeurInitiale = "",
        int longueurMax = 0, Func<string, string>? validation = null)
    {
        _validation = validation;

        Text = titre;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false;
        MaximizeBox = false;
        ClientSize = new Size(480, 190);

        _saisie.Libelle = libelle;
        _saisie.Texte = valeurInitiale;
        _saisie.LongueurMax = longueurMax;

        var contenu = new Panel { Dock = DockStyle.Fill, Padding = new Padding(10, 10, 10, 0) };
        _saisie.Dock = DockStyle.Top;
        _saisie.Height = 50;
        contenu.Controls.Add(_saisie);

        // Fill content goes in before the Bottom bar so the bar docks first and the content takes
        // the remaining space.
        Controls.Add(contenu);
        Controls.Add(ConstruireBarreActions());
        Theme.Appliquer(this);

        // Focus is set in Shown because a control cannot take focus before the form is visible.
        Shown += (_, _) => _saisie.Focus();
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

        var valider = new BoutonMaterial { Text = "Valider", Variante = VarianteBouton.Rempli };
        var annuler = new BoutonMaterial { Text = "Annuler", Variante = VarianteBouton.Contour };
        valider.Click += (_, _) => Valider();
        annuler.Click += (_, _) => Close();

        barre.Controls.Add(valider);
        barre.Controls.Add(annuler);
        AcceptButton = valider;
        CancelButton = annuler;
        return barre;
    }

    private void Valider()
    {
        var texte = _saisie.Texte.Trim();
        // Whitespace-only input counts as empty: "   " trims to length 0 and gets the mandatory
        // message without the validator being called. The ?? "" covers both a missing validator
        // and a validator returning null.
        var erreur = texte.Length == 0 ? "La valeur est obligatoire."
            : _validation?.Invoke(texte) ?? "";
        if (erreur.Length > 0)
        {
            // The error is shown both on the field and in a message box, and focus returns to the
            // field so the user can correct it.
            _saisie.Erreur = erreur;
            _saisie.Invalidate();
            MessageBox.Show(erreur, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            _saisie.Focus();
            return;
        }
        // Valeur keeps the trimmed text; for example, " abc " is stored as "abc".
        Valeur = texte;
        DialogResult = DialogResult.OK;
        Close();
    }
}

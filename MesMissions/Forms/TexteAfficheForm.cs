using System.Runtime.InteropServices;
using MesMissions.Controls;
using MesMissions.Core;
using MesMissions.Ui;
using MesMissions.Ui.Controls;

namespace MesMissions.Forms;

/// <summary>
/// Affiche un rapport (un export de récapitulatif, par exemple) et le met dans le presse-papiers,
/// en texte et en HTML (format <c>CF_HTML</c>, <see cref="PressePapiersHtml.Composer"/>) : collé
/// dans un traitement de texte ou un mail, il garde sa mise en forme ; ailleurs, c'est le texte.
/// La copie est faite à l'ouverture, et refaite par « Copier ».
/// </summary>
public class TexteAfficheForm : Form
{
    private readonly string _html;
    private readonly string _texte;
    private readonly HtmlEditor _apercu = new() { Name = "HTML_RAPPORT", LectureSeule = true };

    /// <param name="titre">Le titre de la fenêtre.</param>
    /// <param name="html">Le rapport en HTML (fragment), affiché et copié.</param>
    /// <param name="texte">Le même rapport en texte brut, copié à côté du HTML.</param>
    public TexteAfficheForm(string titre, string html, string texte)
    {
        _texte = texte ?? "";
        // Without HTML, the HTML is built from the text. Both clipboard formats are then filled
        // whenever there is text.
        _html = string.IsNullOrWhiteSpace(html) ? Outils.TexteVersHtml(_texte) : html;

        Text = string.IsNullOrWhiteSpace(titre) ? "Rapport" : titre;
        Width = 900;
        Height = 700;
        MinimumSize = new Size(600, 420);
        StartPosition = FormStartPosition.CenterParent;

        Controls.Add(ConstruireCorps());
        Controls.Add(ConstruireBarreActions());
        Theme.Appliquer(this);

        Load += (_, _) => _apercu.Html = _html;
        // The copy waits for Shown, after the preview was filled at Load.
        Shown += (_, _) => Copier();
    }

    private Control ConstruireCorps()
    {
        var corps = new Panel { Dock = DockStyle.Fill, Padding = new Padding(10, 10, 10, 0) };
        _apercu.Dock = DockStyle.Fill;
        corps.Controls.Add(_apercu);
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
        var fermer = BoutonsEcran.Fermer(this);
        var copier = new BoutonMaterial { Name = "BTN_COPIER", Text = "Copier", Variante = VarianteBouton.Rempli };
        copier.Click += (_, _) => Copier();
        barre.Controls.AddRange([fermer, copier]);

        // Enter copies again and Escape closes.
        AcceptButton = copier;
        CancelButton = fermer;
        return barre;
    }

    /// <summary>Met le rapport dans le presse-papiers, en texte et en HTML.</summary>
    private void Copier()
    {
        // With nothing to copy, the clipboard is left as it was and no toast is shown.
        if (_texte.Length == 0 && _html.Length == 0)
        {
            return;
        }

        var donnees = new DataObject();
        // Texte normalisé en CRLF : certaines applications (le bloc-notes) l'exigent.
        string texte = _texte.Length > 0 ? _texte : Outils.HtmlVersTexte(_html);
        if (texte.Length > 0)
        {
            // CRLF is first collapsed to LF, so text that already has CRLF does not become
            // "\r\r\n" when every LF is expanded.
            donnees.SetText(texte.Replace("\r\n", "\n").Replace("\n", "\r\n"), TextDataFormat.UnicodeText);
        }
        if (_html.Length > 0)
        {
            donnees.SetData(DataFormats.Html, PressePapiersHtml.Composer(_html));
        }
        try
        {
            // true keeps the data on the clipboard after the application exits. ExternalException
            // is raised when another process holds the clipboard.
            Clipboard.SetDataObject(donnees, true);
            Toast.Afficher(this, "Rapport copié dans le presse-papiers");
        }
        catch (ExternalException)
        {
            MessageBox.Show(this, "Le presse-papiers est occupé par une autre application. Réessayez avec « Copier ».",
                Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }
}

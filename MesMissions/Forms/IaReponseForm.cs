using MesMissions.Ui;
using MesMissions.Ui.Controls;

namespace MesMissions.Forms;

/// <summary>La réponse complète renvoyée par l'IA, affichable et copiable en entier.
/// Elle sert de matière à une nouvelle question : « Envoyer à l'IA » la reprend
/// comme source et ouvre une fenêtre de question.</summary>
public class IaReponseForm : Form
{
    private readonly ChampTexte _texte = new()
    {
        Libelle = "",
        MultiLignes = true
    };

    /// <summary>La réponse, éventuellement corrigée, à la validation.</summary>
    public string Texte => _texte.Texte;

    public IaReponseForm(string reponse = "", string titre = "")
    {
        // A blank title falls back to the default caption.
        Text = titre.Length > 0 ? titre : "Réponse de l'IA";
        Width = 900;
        Height = 640;
        MinimumSize = new Size(600, 420);
        StartPosition = FormStartPosition.CenterParent;

        _texte.Texte = reponse;

        // The filled body is added before the bottom bar because WinForms docks in reverse order
        // of addition. The bar therefore takes its 64 pixels first, and the body fills the rest.
        Controls.Add(ConstruireCorps());
        Controls.Add(ConstruireBarreActions());

        Theme.Appliquer(this);
    }

    private Control ConstruireCorps()
    {
        Panel corps = new() { Dock = DockStyle.Fill, Padding = new Padding(10) };

        Carte carte = new()
        {
            Dock = DockStyle.Fill,
            EcartBas = 0
        };
        _texte.Dock = DockStyle.Fill;
        carte.Controls.Add(_texte);

        corps.Controls.Add(carte);
        return corps;
    }

    private Control ConstruireBarreActions()
    {
        FlowLayoutPanel rangee = new()
        {
            Dock = DockStyle.Bottom,
            Height = 64,
            FlowDirection = FlowDirection.RightToLeft,
            Padding = new Padding(10)
        };
        BoutonMaterial fermer = new() { Text = "Fermer", Variante = VarianteBouton.Contour };
        BoutonMaterial copier = new() { Text = "Copier", Variante = VarianteBouton.Contour };
        BoutonMaterial envoyer = new() { Text = "Envoyer à l'IA", Variante = VarianteBouton.Teinte };
        fermer.Click += (_, _) => Close();
        copier.Click += (_, _) => Copier();
        envoyer.Click += (_, _) => EnvoyerALIa();

        ToolTip bulles = new();
        bulles.SetToolTip(copier, "Copier le texte complet dans le presse-papiers");
        bulles.SetToolTip(envoyer, "Reprendre ce texte comme matière d'une question à l'IA");

        // With right-to-left flow the first control sits rightmost, giving Fermer, then Envoyer,
        // then Copier on the left.
        rangee.Controls.AddRange([fermer, envoyer, copier]);
        return rangee;
    }

    private void Copier()
    {
        // Clipboard.SetText throws on an empty string, so an empty text copies nothing.
        if (_texte.Texte.Length > 0)
        {
            Clipboard.SetText(_texte.Texte);
        }
    }

    /// <summary>Reprend le texte de la réponse comme source d'une nouvelle
    /// question : son contenu entier est transmis à l'IA, qui peut être
    /// priée de l'analyser ou de s'en servir.</summary>
    internal void EnvoyerALIa()
    {
        // Whitespace-only text counts as empty.
        if (_texte.Texte.Trim().Length == 0)
        {
            MessageBox.Show("Aucun texte à traiter !", Text,
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        using IaEnvoyerForm form = new(_texte.Texte);
        form.ShowDialog(this);
        // Le texte résultant remplace la matière : il pourra, à son tour,
        // être repris pour une nouvelle question.
        if (form.Reponse.Trim().Length > 0)
        {
            // A blank or whitespace-only reply leaves the current text untouched.
            _texte.Texte = form.Reponse;
        }
    }
}

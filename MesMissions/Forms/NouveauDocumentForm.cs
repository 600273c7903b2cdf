/*
 * Dialog that collects a title, an HTML body and an optional category for a new document, then
 * saves it through DocumentRepository and exposes the new id. The constructor builds the layout,
 * applies the theme, then fills the fields and the category list from its arguments, so the
 * category passed in is preselected. Clicking Valider runs Enregistrer, which rejects a blank
 * title, appends the document after the current highest order, stores the saved id in
 * IdDocumentEnregistre and closes with DialogResult.OK. Callers should read that id only after
 * that result.
 */
using System.Globalization;
using MesMissions.Controls;
using MesMissions.Data;
using MesMissions.Models;
using MesMissions.Ui;
using MesMissions.Ui.Controls;

namespace MesMissions.Forms
{
    public class NouveauDocumentForm : Form
    {
        private readonly ChampTexte _titre = new() { Name = "SAI_TITRE", Libelle = "Titre du document" };
        private readonly ChampListe _categorie = new() { Name = "COMBO_CATEGORIE", Libelle = "Catégorie" };
        private readonly HtmlEditor _editeur = new() { Name = "HTML_CONTENU" };
        /// <summary>
        /// Category id to preselect; 0 matches the "&lt;aucune&gt;" entry added by
        /// ChargerCategories.
        /// </summary>
        private readonly long _idCategorie;

        public NouveauDocumentForm(string titre, string html, long idCategorie)
        {
            _idCategorie = idCategorie;
            Text = "Nouveau document";
            Width = 900;
            Height = 700;
            MinimumSize = new System.Drawing.Size(640, 480);
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            ShowInTaskbar = false;

            // The fill body is added first, so WinForms docks it last and it takes whatever space
            // remains after the header and the action bar.
            Controls.Add(ConstruireCorps());
            Controls.Add(ConstruireEnTete());
            Controls.Add(ConstruireBarreActions());
            Theme.Appliquer(this);

            _titre.Texte = titre;
            _editeur.Html = html;
            ChargerCategories();
        }

        /// <summary>
        /// Stays 0 until Enregistrer succeeds, and is set from the repository's return value before
        /// the dialog closes.
        /// </summary>
        public long IdDocumentEnregistre { get; private set; }

        private Control ConstruireEnTete()
        {
            Panel entete = new()
            {
                Dock = DockStyle.Top,
                Height = 70,
                Padding = new Padding(10, 10, 10, 0),
            };
            _categorie.Dock = DockStyle.Right;
            _categorie.Width = 260;
            _titre.Dock = DockStyle.Fill;
            // Among Right-docked controls the last one added sits outermost. The category list
            // therefore ends at the right edge, the 10-pixel spacer sits to its left, and the
            // title fills the rest.
            entete.Controls.Add(_titre);
            entete.Controls.Add(new Panel { Dock = DockStyle.Right, Width = 10 });
            entete.Controls.Add(_categorie);
            return entete;
        }

        private Control ConstruireCorps()
        {
            Carte carte = new() { Titre = "Contenu", Dock = DockStyle.Fill, Margin = new Padding(10) };
            _editeur.Dock = DockStyle.Fill;
            carte.Controls.Add(_editeur);
            return carte;
        }

        private Control ConstruireBarreActions()
        {
            BoutonMaterial valider = new()
            {
                Name = "BTN_VALIDER",
                Text = "Valider",
                Variante = VarianteBouton.Rempli,
            };
            valider.Click += (_, _) => Enregistrer();
            return BoutonsEcran.BarreFiche(this, valider);
        }

        private void ChargerCategories()
        {
            // The sentinel entry has code "0", which Enregistrer parses back to category 0, so
            // choosing it saves the document without a category.
            List<ElementCombo> elements = [new ElementCombo("0", "<aucune>")];
            elements.AddRange(new DocCategorieRepository().ListerTout()
                .Select(categorie => new ElementCombo(categorie.IdDocCategorie.ToString(CultureInfo.InvariantCulture), categorie.Libelle)));
            _categorie.Definir(elements);
            _categorie.SelectionnerSansEvenement(_idCategorie.ToString(CultureInfo.InvariantCulture));
        }

        private void Enregistrer()
        {
            // Trimming makes a title of only spaces count as empty, and the trimmed text is what
            // gets saved.
            string titre = _titre.Texte.Trim();
            if (titre.Length == 0)
            {
                MessageBox.Show(this, "Le titre du document est obligatoire.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                _titre.Focus();
                return;
            }
            DocumentRepository depot = new();
            // Ordre is one past OrdreMax, so when existing orders go up to 7 the new document gets
            // 8 and lands last. A category code that does not parse as a long is stored as 0, the
            // same as "<aucune>".
            Document document = new()
            {
                Titre = titre,
                Valeur = _editeur.Html,
                Ordre = depot.OrdreMax() + 1,
                IdDocCategorie = long.TryParse(_categorie.Code, out long idCategorie) ? idCategorie : 0,
            };
            IdDocumentEnregistre = depot.Enregistrer(document);
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}

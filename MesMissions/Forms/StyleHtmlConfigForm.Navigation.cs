using MesMissions.Data;
using MesMissions.Models;
using MesMissions.Ui;
using MesMissions.Ui.Controls;

namespace MesMissions.Forms;

/// <summary>
/// Gestion des styles proposés pour le champ HTML : liste, création,
/// modification, suppression et ordre d'apparition dans le ruban.
/// </summary>
public class StyleHtmlConfigForm : Form
{
    private readonly StyleHtmlRepository _depot = new();
    private readonly DataGridView _grille = new();
    private readonly Label _resume = new();

    /// <summary>Crée la gestion des styles et lit les enregistrements.</summary>
    public StyleHtmlConfigForm()
    {
        Text = "Styles du champ HTML";
        Width = 860;
        Height = 520;
        MinimumSize = new System.Drawing.Size(720, 420);
        StartPosition = FormStartPosition.CenterScreen;
        // The Fill grid is added before the Top and Bottom bars because WinForms docks the last
        // added control first.
        Controls.Add(ConstruireGrille());
        Controls.Add(ConstruireBarreOutils());
        Controls.Add(ConstruireBarreEtat());
        Theme.Appliquer(this);
        Load += (_, _) => Recharger();
    }

    /// <summary>Construit la barre des trois actions ainsi que les flèches d'ordre.</summary>
    private Control ConstruireBarreOutils()
    {
        var barre = new Panel { Dock = DockStyle.Top, Height = 64, Padding = new Padding(10, 10, 10, 0) };
        var gauche = new FlowLayoutPanel
        {
            Dock = DockStyle.Left,
            AutoSize = true,
            WrapContents = false,
        };
        var creer = new BoutonMaterial { Text = "Nouveau", Variante = VarianteBouton.Rempli };
        var modifier = new BoutonMaterial { Text = "Modifier", Variante = VarianteBouton.Teinte };
        var supprimer = new BoutonMaterial { Text = "Supprimer", Variante = VarianteBouton.Contour };
        var monter = new BoutonMaterial { Text = "Monter", Variante = VarianteBouton.Contour };
        var descendre = new BoutonMaterial { Text = "Descendre", Variante = VarianteBouton.Contour };
        creer.Click += (_, _) => Creer();
        modifier.Click += (_, _) => Modifier(Selectionne());
        supprimer.Click += (_, _) => Supprimer(Selectionne());
        monter.Click += (_, _) => Deplacer(Selectionne(), -1);
        descendre.Click += (_, _) => Deplacer(Selectionne(), 1);
        gauche.Controls.AddRange([creer, modifier, supprimer, monter, descendre]);
        var fermer = BoutonsEcran.Fermer(this);
        // Escape closes the window through this button.
        CancelButton = fermer;
        var droite = new FlowLayoutPanel { Dock = DockStyle.Right, AutoSize = true };
        droite.Controls.Add(fermer);
        barre.Controls.Add(gauche);
        barre.Controls.Add(droite);
        return barre;
    }

    /// <summary>Construit la grille listant les styles proposés au ruban.</summary>
    private Control ConstruireGrille()
    {
        var panel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(10) };
        _grille.Dock = DockStyle.Fill;
        _grille.ReadOnly = true;
        _grille.AllowUserToAddRows = false;
        _grille.AllowUserToDeleteRows = false;
        _grille.MultiSelect = false;
        _grille.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        // Only the declared columns appear; IdStyle stays hidden.
        _grille.AutoGenerateColumns = false;
        _grille.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        Colonne("Nom", nameof(StyleAffiche.Libelle), poids: 30);
        Colonne("Police", nameof(StyleAffiche.PoliceLibelle), poids: 24);
        Colonne("Taille", nameof(StyleAffiche.TailleLibelle), poids: 14);
        Colonne("Traits", nameof(StyleAffiche.TraitsLibelle), poids: 32);
        _grille.CellFormatting += (_, evenement) =>
        {
            // RowIndex is -1 for header cells, which have no bound style.
            if (evenement.RowIndex < 0
                || _grille.Rows[evenement.RowIndex].DataBoundItem is not StyleAffiche affiche)
            {
                return;
            }
            // Runs for every cell of the row, so the whole row shows the style's font and text
            // colour.
            affiche.Peindre(evenement.CellStyle);
        };
        _grille.CellDoubleClick += (_, evenement) =>
        {
            // A double-click on a header opens nothing.
            if (evenement.RowIndex >= 0)
            {
                Modifier(Selectionne());
            }
        };
        panel.Controls.Add(_grille);
        return panel;
    }

    /// <summary>Ajoute une colonne de texte à la grille.</summary>
    /// <param name="entete">Titre de l'en-tête.</param>
    /// <param name="propriete">Propriété affichée.</param>
    /// <param name="poids">Poids de remplissage.</param>
    private void Colonne(string entete, string propriete, int poids)
    {
        // Columns are not sortable, so rows keep the stored order that Monter and Descendre
        // change.
        _grille.Columns.Add(new DataGridViewTextBoxColumn
        {
            HeaderText = entete,
            DataPropertyName = propriete,
            FillWeight = poids,
            SortMode = DataGridViewColumnSortMode.NotSortable,
        });
    }

    private Control ConstruireBarreEtat()
    {
        var barre = new Panel { Dock = DockStyle.Bottom, Height = 40 };
        _resume.Dock = DockStyle.Fill;
        _resume.AutoSize = false;
        _resume.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
        _resume.Padding = new Padding(10, 0, 0, 0);
        barre.Controls.Add(_resume);
        return barre;
    }

    /// <summary>Relit les enregistrements puis restaure la sélection du traitement.</summary>
    /// <param name="idASelectionner">Style à retrouver après rechargement.</param>
    private void Recharger(long idASelectionner = 0)
    {
        // Each reload builds new StyleAffiche objects, so their cached fonts are composed again on
        // the next paint.
        var styles = _depot.ListerTout();
        // Colonnes lisibles plutôt que l'entité brute.
        _grille.DataSource = styles.Select(style => new StyleAffiche(style)).ToList();
        _resume.Text = styles.Count == 0
            ? "Aucun style personnalisé. La liste du ruban ne propose que les styles du navigateur."
            : $"{styles.Count} style(s) proposé(s) dans le ruban.";
        // 0 skips the search, as after a deletion where the row is gone.
        if (idASelectionner > 0)
        {
            Retrouver(idASelectionner);
        }
    }

    /// <summary>Sélectionne la ligne portant l'identifiant donné, s'il s'y trouve.</summary>
    /// <param name="idStyle">Identifiant du style à retrouver.</param>
    private void Retrouver(long idStyle)
    {
        foreach (DataGridViewRow ligne in _grille.Rows)
        {
            if (ligne.DataBoundItem is StyleAffiche affiche && affiche.IdStyle == idStyle)
            {
                _grille.CurrentCell = ligne.Cells[0];
                return;
            }
        }
    }

    /// <summary>Retourne le style de la ligne courante.</summary>
    private StyleAffiche? Selectionne()
    {
        return _grille.CurrentRow?.DataBoundItem as StyleAffiche;
    }

    /// <summary>Crée un style après saisie sur l'écran de détail.</summary>
    private void Creer()
    {
        // 0 opens the detail screen on a new style; IdStyleEnregistre gives back the id to select.
        using var ecran = new StyleHtmlDetailForm(0);
        if (ecran.ShowDialog(this) == DialogResult.OK)
        {
            Recharger(ecran.IdStyleEnregistre);
        }
    }

    /// <summary>Modifie le style sélectionné sur l'écran de détail.</summary>
    /// <param name="affiche">Ligne sélectionnée, ou <see langword="null"/>.</param>
    private void Modifier(StyleAffiche? affiche)
    {
        if (affiche is null)
        {
            MessageBox.Show("Sélectionnez un style.", Text, MessageBoxButtons.OK,
                MessageBoxIcon.Information);
            return;
        }
        using var ecran = new StyleHtmlDetailForm(affiche.IdStyle);
        if (ecran.ShowDialog(this) == DialogResult.OK)
        {
            // The id is known beforehand, so the edited row is selected again after the reload.
            Recharger(affiche.IdStyle);
        }
    }

    /// <summary>Supprime le style sélectionné après confirmation.</summary>
    /// <param name="affiche">Ligne sélectionnée, ou <see langword="null"/>.</param>
    private void Supprimer(StyleAffiche? affiche)
    {
        if (affiche is null)
        {
            MessageBox.Show("Sélectionnez un style.", Text, MessageBoxButtons.OK,
                MessageBoxIcon.Information);
            return;
        }
        var choix = MessageBox.Show(
            "Confirmez-vous la suppression du style « " + affiche.Libelle + " » ?"
                + Environment.NewLine + "Les paragraphes déjà mis en forme gardent leur apparence.",
            Text,
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Question);
        if (choix != DialogResult.Yes)
        {
            return;
        }
        _depot.Supprimer(affiche.IdStyle);
        Recharger();
    }

    /// <summary>
    /// Échange l'ordre du style sélectionné avec celui de son voisin, après
    /// avoir renuméroté les ordres stockés selon le rang dans la liste.
    /// </summary>
    /// <param name="affiche">Ligne sélectionnée, ou <see langword="null"/>.</param>
    /// <param name="sens">-1 pour monter, 1 pour descendre.</param>
    private void Deplacer(StyleAffiche? affiche, int sens)
    {
        // Without a selection the arrows do nothing, whereas Modifier and Supprimer show a
        // message.
        if (affiche is null)
        {
            return;
        }
        var styles = _depot.ListerTout();
        // Aligne d'abord l'ordre stocké sur la liste affichée : des paires égales
        // rendraient l'échange de rangs impossible à constater.
        for (var i = 0; i < styles.Count; i++)
        {
            // Only rows whose rank differs are written; stored orders 5, 5, 7 become 1, 2, 3. This
            // renumbering is kept even when the move below is refused.
            if (styles[i].Ordre != i + 1)
            {
                _depot.MettreAJourOrdre(styles[i].IdStyleHtml, i + 1);
            }
            styles[i].Ordre = i + 1;
        }
        var rang = styles.FindIndex(style => style.IdStyleHtml == affiche.IdStyle);
        var cible = rang + sens;
        // Up on the first row or down on the last does nothing and skips the reload. rang is -1
        // when the selected style is no longer returned by the repository.
        if (rang < 0 || cible < 0 || cible >= styles.Count)
        {
            return;
        }
        // Both writes read the in-memory orders, which the first write does not change, so the two
        // values are exchanged. With orders 1, 2, 3, moving the third up writes 2 to it and 3 to
        // the second.
        _depot.MettreAJourOrdre(styles[rang].IdStyleHtml, styles[cible].Ordre);
        _depot.MettreAJourOrdre(styles[cible].IdStyleHtml, styles[rang].Ordre);
        Recharger(affiche.IdStyle);
    }

    /// <summary>
    /// Projection d'affichage du style : le libellé « 0 » de la taille et les
    /// codes hexa ne parlent pas, ils sont explicités ici le temps du rendu.
    /// </summary>
    private sealed class StyleAffiche
    {
        private readonly StyleHtml _style;
        private System.Drawing.Font? _police;

        /// <summary>Construit l'affichage d'un style.</summary>
        /// <param name="style">Style issu du dépôt.</param>
        public StyleAffiche(StyleHtml style)
        {
            _style = style;
            IdStyle = style.IdStyleHtml;
            Libelle = style.Libelle;
            PoliceLibelle = style.Police.Length > 0 ? style.Police : "(inchangée)";
            // Zero or a negative size means unchanged; 12 gives "12 pt".
            TailleLibelle = style.Taille > 0 ? style.Taille + " pt" : "(inchangée)";
            var traits = new List<string>();
            if (style.Gras)
            {
                traits.Add("gras");
            }
            if (style.Italique)
            {
                traits.Add("italique");
            }
            if (style.Souligne)
            {
                traits.Add("souligné");
            }
            if (style.Couleur.Length > 0)
            {
                traits.Add("couleur");
            }
            if (style.CouleurFond.Length > 0)
            {
                traits.Add("fond");
            }
            if (style.Interligne > 0)
            {
                // "0.##" keeps at most two decimals with the current culture's separator: 1.333
                // gives 1.33 and 1.5 gives 1.5.
                traits.Add("interligne " + style.Interligne.ToString("0.##"));
            }
            TraitsLibelle = traits.Count > 0 ? string.Join(", ", traits) : "—";
        }

        /// <summary>Identifiant du style.</summary>
        public long IdStyle
        {
            get;
        }

        /// <summary>Libellé dans la liste du ruban.</summary>
        public string Libelle
        {
            get;
        }

        /// <summary>Libellé de la police.</summary>
        public string PoliceLibelle
        {
            get;
        }

        /// <summary>Libellé de la taille.</summary>
        public string TailleLibelle
        {
            get;
        }

        /// <summary>Attributs non vides.</summary>
        public string TraitsLibelle
        {
            get;
        }

        /// <summary>
        /// Peint la cellule à l'image du style, y compris sa couleur du texte.
        /// </summary>
        /// <param name="cellule">Style de la cellule en cours de rendu.</param>
        public void Peindre(DataGridViewCellStyle cellule)
        {
            // The font is composed once per row object, from the first cell painted, then reused
            // for every cell of that row.
            cellule.Font = _police ??= Composer(cellule.Font);
            if (_style.Couleur.Length > 0)
            {
                cellule.ForeColor = Couleur(_style.Couleur, cellule.ForeColor);
            }
        }

        private Font Composer(Font modele)
        {
            var attributs = FontStyle.Regular;
            if (_style.Gras)
            {
                attributs |= FontStyle.Bold;
            }
            if (_style.Italique)
            {
                attributs |= FontStyle.Italic;
            }
            if (_style.Souligne)
            {
                attributs |= FontStyle.Underline;
            }
            var famille = _style.Police.Length > 0
                ? _style.Police
                : modele.FontFamily.Name;
            try
            {
                // Keeps the cell font's size, so Taille appears only as text in the grid.
                return new Font(famille, modele.SizeInPoints, attributs);
            }
            catch (ArgumentException)
            {
                // If the constructor rejects the family or the style combination, the cell font's
                // family is kept with the same attributes.
                return new Font(modele, attributs);
            }
        }

        /// <summary>
        /// Convertit un code hexa en couleur, retombe sur la défaut si le code
        /// est malformé : une erreur de peinture ne devrait pas se propager.
        /// </summary>
        private static System.Drawing.Color Couleur(
            string code,
            System.Drawing.Color defaut)
        {
            try
            {
                // Surrounding spaces are trimmed first. Only argument and format errors fall back;
                // any other exception propagates.
                return System.Drawing.ColorTranslator.FromHtml(code.Trim());
            }
            catch (Exception exception) when
                (exception is ArgumentException or FormatException)
            {
                return defaut;
            }
        }
    }
}

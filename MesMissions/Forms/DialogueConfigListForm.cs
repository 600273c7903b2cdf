/*
 * Shows the remembered answers in a read-only grid and lets the user flip one or forget it; every
 * change goes straight to DialogueConfigRepository. Recharger rebuilds the grid from the
 * repository after each change, and after a flip it selects the same row again by its code. Each
 * row is bound to a LigneReponse, and the buttons and the double click act on the current row.
 */
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using MesMissions.Data;
using MesMissions.Ui;
using MesMissions.Ui.Controls;

namespace MesMissions.Forms;

/// <summary>
/// Gestion des réponses mémorisées : relire, inverser une réponse, ou rendre une
/// question à l'écran. Les modifications prennent effet tout de suite.
/// </summary>
public class DialogueConfigListForm : Form
{
    private const int MargeHauteBouton = 3;

    private readonly DataGridView _grille = new();
    private readonly Label _resume = new();
    private readonly DialogueConfigRepository _depot = new();

    public DialogueConfigListForm()
    {
        Text = "Réponses mémorisées";
        Width = 820;
        Height = 520;
        MinimumSize = new Size(620, 360);
        StartPosition = FormStartPosition.CenterParent;

        // The Fill panel is added before the two bars. WinForms docks the later-added controls
        // first, so the grid takes only the space the bars leave.
        Controls.Add(ConstruireGrille());
        Controls.Add(ConstruireBarreOutils());
        Controls.Add(ConstruireBarreEtat());
        Theme.Appliquer(this);

        // The grid is first filled on Load, then again after each change or refresh.
        Load += (_, _) => Recharger();
    }

    #region Construction

    private Control ConstruireBarreOutils()
    {
        var conteneur = new Panel { Dock = DockStyle.Top, Height = 56, Padding = new Padding(10, 10, 10, 0) };

        var barre = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, WrapContents = false };
        var changer = new BoutonMaterial { Text = "Changer la réponse", Variante = VarianteBouton.Teinte };
        var oublier = new BoutonMaterial { Text = "Reposer la question", Variante = VarianteBouton.Contour };
        var rafraichir = new BoutonMaterial { Text = "Rafraîchir", Variante = VarianteBouton.Contour };

        changer.Click += (_, _) => Basculer(Selection());
        oublier.Click += (_, _) => Oublier(Selection());
        rafraichir.Click += (_, _) => Recharger();

        barre.Controls.AddRange([changer, oublier, rafraichir]);
        conteneur.Controls.Add(barre);
        BoutonsEcran.AjouterADroite(conteneur, this, MargeHauteBouton);
        return conteneur;
    }

    private Control ConstruireGrille()
    {
        var conteneur = new Panel { Dock = DockStyle.Fill, Padding = new Padding(10) };
        _grille.Dock = DockStyle.Fill;
        _grille.ReadOnly = true;
        _grille.AllowUserToAddRows = false;
        _grille.AllowUserToDeleteRows = false;
        _grille.MultiSelect = false;
        _grille.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        // Only the three declared columns appear; the boolean Reponse property stays hidden and is
        // used only by Basculer.
        _grille.AutoGenerateColumns = false;
        _grille.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;

        Colonne("Question", nameof(LigneReponse.Libelle), 50);
        Colonne("Réponse retenue", nameof(LigneReponse.ReponseLibelle), 20);
        Colonne("Code", nameof(LigneReponse.Code), 30);

        _grille.CellDoubleClick += (_, e) =>
        {
            // A header double click gives RowIndex -1 and must not flip anything.
            if (e.RowIndex >= 0)
            {
                Basculer(Selection());
            }
        };

        conteneur.Controls.Add(_grille);
        return conteneur;
    }

    private void Colonne(string entete, string propriete, int poids)
    {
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
        _resume.Dock = DockStyle.Bottom;
        _resume.Height = 26;
        _resume.AutoSize = false;
        _resume.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
        _resume.Padding = new Padding(10, 0, 0, 0);
        return _resume;
    }
    #endregion

    /// <summary>
    /// An empty code means "keep what is selected now". That code is read before DataSource is
    /// replaced, because rebinding discards the current row.
    /// </summary>
    private void Recharger(string codeASelectionner = "")
    {
        if (codeASelectionner.Length == 0)
        {
            codeASelectionner = Selection()?.Code ?? "";
        }

        var lignes = _depot.ListerTout().Select(reponse => new LigneReponse(reponse)).ToList();
        _grille.DataSource = lignes;

        _resume.ForeColor = Theme.Couleurs.SurSurfaceAttenue;
        // Example: 0 rows gives the sentence saying every question will be asked, 1 gives the
        // singular, and 5 gives "5 réponses mémorisées".
        _resume.Text = lignes.Count switch
        {
            0 => "Aucune réponse mémorisée : toutes les questions sont posées.",
            1 => "1 réponse mémorisée",
            _ => $"{lignes.Count} réponses mémorisées",
        };

        Selectionner(codeASelectionner);
    }

    /// <summary>
    /// Selects the first row whose code matches. If none matches, for example after the row was
    /// forgotten, the grid keeps whatever selection the rebinding left.
    /// </summary>
    private void Selectionner(string code)
    {
        foreach (DataGridViewRow ligne in _grille.Rows)
        {
            if (ligne.DataBoundItem is LigneReponse reponse && reponse.Code == code)
            {
                ligne.Selected = true;
                // Setting CurrentCell is what moves CurrentRow, which Selection reads. Without it
                // the highlighted row and the row the buttons act on could differ.
                _grille.CurrentCell = ligne.Cells[0];
                return;
            }
        }
    }

    /// <summary>La réponse sur la ligne choisie, ou null.</summary>
    private LigneReponse Selection() => _grille.CurrentRow?.DataBoundItem as LigneReponse;

    private void Basculer(LigneReponse ligne)
    {
        if (ligne == null)
        {
            MessageBox.Show("Sélectionnez une réponse.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // Writes the opposite of the stored answer, along with the label shown. When the
        // repository label was empty, that shown label is the code.
        _depot.Enregistrer(ligne.Code, ligne.Libelle, !ligne.Reponse);
        Recharger(ligne.Code);
        // ligne is the snapshot taken before the flip, so its Reponse is the old value. Example:
        // an old true means the new answer is "non".
        Toast.Afficher(this, ligne.Libelle + " : " + (ligne.Reponse ? "non" : "oui"));
    }

    private void Oublier(LigneReponse ligne)
    {
        if (ligne == null)
        {
            MessageBox.Show("Sélectionnez une réponse.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        if (MessageBox.Show("La question « " + ligne.Libelle + " » sera de nouveau posée. Continuer ?",
            Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
        {
            return;
        }

        // After this the row is gone, so the empty-argument Recharger finds no row with that code
        // to reselect.
        _depot.Oublier(ligne.Code);
        Recharger();
        Toast.Afficher(this, "Question rendue à l'écran");
    }

    /// <summary>
    /// Projection d'une <see cref="DialogueConfig"/> pour la grille : le libellé est
    /// lisible (le code à défaut), la réponse parlante au lieu d'un 0/1, et le code
    /// reste à côté — c'est lui qui sert ici d'identifiant.
    /// </summary>
    private sealed class LigneReponse
    {
        public LigneReponse(DialogueConfig reponse)
        {
            Code = reponse.Code;
            // An empty label falls back to the code, so the Question column is never blank.
            Libelle = reponse.Libelle.Length > 0 ? reponse.Libelle : reponse.Code;
            Reponse = reponse.Reponse;
            ReponseLibelle = reponse.Reponse ? "Oui" : "Non";
        }

        public string Code { get; }

        public string Libelle { get; }

        public bool Reponse { get; }

        public string ReponseLibelle { get; }
    }
}

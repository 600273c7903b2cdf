/*
 * Shows an InfosMissionIa as an editable Rubrique/Valeur grid beside an editable comments box,
 * with the full answer read-only under the grid. The constructor copies each information into a
 * new InformationIa held in a BindingList, so grid edits and deletions change the copies, not the
 * caller's objects. Both row actions and the grid work on that list. Only ValiderEtFermer sets
 * Retenu: it keeps rows whose code is not blank, trims code and value, adds the comments, and
 * closes with OK. If the window closes any other way, Retenu keeps its initial Vide value.
 */
using System.ComponentModel;
using MesMissions.Core.Ia;
using MesMissions.Ui;
using MesMissions.Ui.Controls;

namespace MesMissions.Forms;

/// <summary>Affiche la réponse de l'IA sous forme de grille éditable et de
/// commentaires à reporter. Les données lues ne sont pas enregistrées par cet
/// écran : il sert à relire et corriger.</summary>
public class JsonAfficheForm : Form
{
    private readonly DataGridView _informations = new();
    /// <summary>
    /// A BindingList lets rows removed by SupprimerLigne, or added in the grid, appear without
    /// rebinding.
    /// </summary>
    private readonly BindingList<InformationIa> _lignes = [];
    private readonly ChampTexte _commentaires = new()
    {
        Libelle = "Commentaires à récupérer",
        MultiLignes = true
    };
    private readonly ChampTexte _reponse = new()
    {
        Libelle = "Réponse complète",
        MultiLignes = true,
        LectureSeule = true
    };

    /// <summary>Informations retenues (réponses de l'IA corrigées) et
    /// commentaires saisis ici, après validation.</summary>
    public InfosMissionIa Retenu { get; private set; } = InfosMissionIa.Vide;

    public JsonAfficheForm(InfosMissionIa infos, string reponseComplete = "")
    {
        Text = "Assistant IA";
        Width = 1000;
        Height = 620;
        MinimumSize = new Size(820, 520);
        StartPosition = FormStartPosition.CenterParent;

        foreach (InformationIa info in infos.Informations)
        {
            _lignes.Add(new InformationIa(info.Code, info.Valeur));
        }
        _commentaires.Texte = infos.Commentaires;
        _reponse.Texte = reponseComplete;

        Controls.Add(ConstruireCorps());
        Controls.Add(ConstruireBarreActions());

        Theme.Appliquer(this);
    }

    private Control ConstruireCorps()
    {
        Panel corps = new() { Dock = DockStyle.Fill, Padding = new Padding(10) };

        // Vertical orientation places the results on the left and the comments on the right.
        // Fixing Panel2 means a resize only changes the width of the left side.
        SplitContainer principal = new()
        {
            Dock = DockStyle.Fill,
            Orientation = Orientation.Vertical,
            SplitterWidth = 6,
            FixedPanel = FixedPanel.Panel2
        };
        Separateurs.DefinirMinimums(principal, 380, 220);
        principal.Panel1.Controls.Add(ConstruireResultat());
        principal.Panel2.Controls.Add(ConstruireCommentaires());
        MemoireSeparateur.Suivre(principal, "JsonAffiche.Commentaires", 360);

        corps.Controls.Add(principal);
        return corps;
    }

    private Control ConstruireResultat()
    {
        // Horizontal orientation stacks the grid above the full answer. The answer panel is fixed,
        // so extra height goes to the grid.
        SplitContainer resultat = new()
        {
            Dock = DockStyle.Fill,
            Orientation = Orientation.Horizontal,
            SplitterWidth = 6,
            FixedPanel = FixedPanel.Panel2
        };
        Separateurs.DefinirMinimums(resultat, 120, 100);

        Carte carteGrille = new()
        {
            Titre = "Informations extraites",
            Dock = DockStyle.Fill,
            EcartBas = 0
        };
        _informations.Dock = DockStyle.Fill;
        _informations.AutoGenerateColumns = false;
        _informations.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        // Rows the user adds may be left with an empty code; ValiderEtFermer and
        // ResultatVersCommentaires skip those rows.
        _informations.AllowUserToAddRows = true;
        _informations.AllowUserToDeleteRows = true;
        _informations.MultiSelect = false;
        _informations.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        Colonne("Rubrique", nameof(InformationIa.Code), 34);
        Colonne("Valeur", nameof(InformationIa.Valeur), 66);
        _informations.DataSource = _lignes;

        carteGrille.Controls.Add(_informations);
        carteGrille.Controls.Add(ConstruireActionsTable());

        Carte carteReponse = new()
        {
            Titre = "Réponse complète",
            Dock = DockStyle.Fill,
            EcartBas = 0
        };
        _reponse.Dock = DockStyle.Fill;
        // The label is cleared because the surrounding card already shows the same title; the same
        // applies to the comments at 519.
        _reponse.Libelle = "";
        carteReponse.Controls.Add(_reponse);

        resultat.Panel1.Controls.Add(carteGrille);
        resultat.Panel2.Controls.Add(carteReponse);
        MemoireSeparateur.Suivre(resultat, "JsonAffiche.Reponse", 180);
        return resultat;
    }

    private Control ConstruireActionsTable()
    {
        FlowLayoutPanel rangee = new() { Dock = DockStyle.Top, Height = 44 };
        BoutonMaterial supprimer = new() { Text = "Supprimer la ligne", Variante = VarianteBouton.Contour };
        BoutonMaterial versCommentaires = new() { Text = "Résultat vers commentaires", Variante = VarianteBouton.Contour };
        supprimer.Click += (_, _) => SupprimerLigne();
        versCommentaires.Click += (_, _) => ResultatVersCommentaires();
        foreach (BoutonMaterial bouton in new[] { supprimer, versCommentaires })
        {
            bouton.Margin = new Padding(0, 0, 10, 0);
        }

        rangee.Controls.AddRange(new Control[] { supprimer, versCommentaires });
        return rangee;
    }

    private Control ConstruireCommentaires()
    {
        Carte carte = new()
        {
            Titre = "Commentaires à récupérer",
            Dock = DockStyle.Fill,
            EcartBas = 0
        };
        _commentaires.Dock = DockStyle.Fill;
        _commentaires.Libelle = "";
        carte.Controls.Add(_commentaires);
        return carte;
    }

    private void Colonne(string entete, string propriete, int poids)
    {
        _informations.Columns.Add(new DataGridViewTextBoxColumn
        {
            HeaderText = entete,
            DataPropertyName = propriete,
            FillWeight = poids,
            SortMode = DataGridViewColumnSortMode.NotSortable
        });
    }

    private Control ConstruireBarreActions()
    {
        BoutonMaterial valider = new() { Text = "Valider", Variante = VarianteBouton.Rempli };
        valider.Click += (_, _) => ValiderEtFermer();

        return BoutonsEcran.BarreFiche(this, valider);
    }

    private void SupprimerLigne()
    {
        // CurrentRow is null when the grid has no current cell, and nothing is removed in that
        // case.
        if (_informations.CurrentRow?.DataBoundItem is InformationIa ligne)
        {
            _lignes.Remove(ligne);
        }
    }

    private void ResultatVersCommentaires()
    {
        // Rows with a blank code are skipped, and Valeur is used untrimmed here, unlike at
        // validation.
        IEnumerable<string> resultats = _lignes
            .Where(ligne => ligne.Code.Trim().Length > 0)
            .Select(ligne => ligne.Code + " : " + ligne.Valeur);

        // Appends a block to whatever is already there. For example, "Notes" with a row (Client,
        // X) becomes "Notes", "", "Génération IA :", "Client : X" on separate lines. Each click
        // adds another block.
        _commentaires.Texte = string.Join(Environment.NewLine, new[] { _commentaires.Texte, "", "Génération IA :" }.Concat(resultats));
    }

    private void ValiderEtFermer()
    {
        // Commits the cell still being edited; without this, the last value typed would be missing
        // from _lignes.
        _informations.EndEdit();
        List<InformationIa> retenues = _lignes
            .Where(ligne => ligne.Code.Trim().Length > 0)
            .Select(ligne => new InformationIa(ligne.Code.Trim(), ligne.Valeur.Trim()))
            .ToList();
        Retenu = new InfosMissionIa(retenues, _commentaires.Texte);

        DialogResult = DialogResult.OK;
        Close();
    }
}

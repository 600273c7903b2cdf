/*
 * Modal picker that lists the third parties from the repository, filtered by a case-insensitive
 * substring match on their label, and returns the chosen id in IdTiersSelectionne. The Nouveau
 * button opens the detail form pre-filled with the search text. If a record was saved there, its
 * id becomes the selection and the dialog closes with OK.
 */
using MesMissions.Core;
using MesMissions.Data;
using MesMissions.Models;
using MesMissions.Ui;
using MesMissions.Ui.Controls;

namespace MesMissions.Forms;

/// <summary>Choix d'un tiers dans la liste, filtrée par la recherche.</summary>
public class SelectionTiersForm : Form
{
    private readonly TiersRepository _depot = new();
    private readonly ListBox _liste = new();
    private readonly ChampTexte _recherche = new() { Libelle = "Rechercher" };
    /// <summary>
    /// Kept in the same order as the ListBox items, so a selected index maps directly to an entity.
    /// </summary>
    private List<Tiers> _tiers = [];

    /// <summary>
    /// Remains 0 until a choice or a creation succeeds.
    /// </summary>
    public long IdTiersSelectionne { get; private set; }

    public SelectionTiersForm(string invite = "Sélectionnez un tiers")
    {
        Text = invite;
        Width = 520;
        Height = 560;
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false;
        MaximizeBox = false;

        _liste.Dock = DockStyle.Fill;
        _liste.IntegralHeight = false;
        _liste.DoubleClick += (_, _) => Valider();
        _recherche.Dock = DockStyle.Top;
        _recherche.Height = 50;
        // Every change to the search text re-queries the repository and rebuilds the list.
        _recherche.TexteModifie += (_, _) => Recharger();

        var contenu = new Panel { Dock = DockStyle.Fill, Padding = new Padding(10) };
        contenu.Controls.Add(_liste);
        contenu.Controls.Add(_recherche);

        Controls.Add(contenu);
        Controls.Add(ConstruireBarreActions());
        Theme.Appliquer(this);
        // The first fill happens in Load, once the form is about to be shown.
        Load += (_, _) => Recharger();
    }

    private Control ConstruireBarreActions()
    {
        // Choisir / Annuler à droite, Nouveau à gauche.
        var barre = new Panel { Dock = DockStyle.Bottom, Height = 60, Padding = new Padding(10, 10, 10, 10) };
        var groupeDroit = new FlowLayoutPanel
        {
            Dock = DockStyle.Right,
            AutoSize = true,
            WrapContents = false,
            FlowDirection = FlowDirection.RightToLeft,
        };
        var choisir = new BoutonMaterial { Text = "Choisir", Variante = VarianteBouton.Rempli };
        var annuler = new BoutonMaterial { Text = "Annuler", Variante = VarianteBouton.Contour };
        choisir.Click += (_, _) => Valider();
        annuler.Click += (_, _) => Close();
        groupeDroit.Controls.Add(choisir);
        groupeDroit.Controls.Add(annuler);

        var groupeGauche = new FlowLayoutPanel { Dock = DockStyle.Left, AutoSize = true, WrapContents = false };
        var nouveau = new BoutonMaterial { Name = "BTN_NOUVEAU", Text = "Nouveau", Variante = VarianteBouton.Teinte };
        nouveau.Click += (_, _) => CreerTiers();
        new ToolTip().SetToolTip(nouveau, "Créer le tiers s'il n'est pas dans la liste");
        groupeGauche.Controls.Add(nouveau);

        barre.Controls.Add(groupeDroit);
        barre.Controls.Add(groupeGauche);
        AcceptButton = choisir;
        CancelButton = annuler;
        return barre;
    }

    private void CreerTiers()
    {
        // When the evaluation limit blocks a new third party, nothing is opened.
        if (LimiteEvaluation.BloqueTiers(this))
            return;
        // Id 0 asks the detail form for a new record, and the current search text is offered as
        // its starting value.
        using var formulaire = new TiersDetailForm(0, _recherche.Texte);
        formulaire.ShowDialog(this);
        // A non-positive id means nothing was saved, so the picker stays open.
        if (formulaire.IdTiersEnregistre <= 0)
            return;
        IdTiersSelectionne = formulaire.IdTiersEnregistre;
        DialogResult = DialogResult.OK;
        Close();
    }

    private void Recharger()
    {
        // An empty search (after trimming) matches every third party.
        var motif = _recherche.Texte.Trim();
        _tiers = [.. _depot.ListerTout()
            .Where(t => motif.Length == 0 || t.Libelle.Contains(motif, StringComparison.OrdinalIgnoreCase))];
        _liste.BeginUpdate();
        _liste.Items.Clear();
        foreach (var tiers in _tiers)
            _liste.Items.Add(Libelles.Assembler(" ", tiers.Libelle, tiers.TypeLibelle.Length > 0 ? "[" + tiers.TypeLibelle + "]" : ""));
        _liste.EndUpdate();
        // Preselecting the first match lets Enter choose it without touching the list.
        if (_liste.Items.Count > 0)
            _liste.SelectedIndex = 0;
    }

    private void Valider()
    {
        // This guard covers an empty list and any index without a matching entity.
        if (_liste.SelectedIndex < 0 || _liste.SelectedIndex >= _tiers.Count)
        {
            MessageBox.Show("Sélectionnez un tiers.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        IdTiersSelectionne = _tiers[_liste.SelectedIndex].IdTiers;
        DialogResult = DialogResult.OK;
        Close();
    }
}

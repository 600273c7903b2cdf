/*
 * Edits a title template string. A text field holds the template, and double-clicking a marker
 * from TitreMission.Marqueurs inserts that marker's text at the field's caret. Each text change
 * rebuilds the preview by passing the current template and one example mission to
 * TitreMission.Composer. Only Valider writes the trimmed text to Modele and closes with OK, so
 * after Annuler the caller reads back the template it passed in.
 */
using MesMissions.Core;
using MesMissions.Data;
using MesMissions.Models;
using MesMissions.Ui;
using MesMissions.Ui.Controls;

namespace MesMissions.Forms;

/// <summary>
/// Composition du modèle de titre d'une mission : le texte du modèle, les marqueurs de
/// <see cref="TitreMission.Marqueurs"/> à insérer au curseur (double-clic), et l'aperçu du titre
/// sur la dernière mission saisie. Le modèle n'est pas enregistré ici : l'appelant le reprend.
/// </summary>
public class ConfigTitreMissionForm : Form
{
    private readonly ChampTexte _modele = new() { Libelle = "Modèle du titre" };
    private readonly ListBox _marqueurs = new() { IntegralHeight = false, BorderStyle = BorderStyle.None };
    private readonly Label _apercu = new() { AutoSize = false, Dock = DockStyle.Bottom, Height = 52 };
    /// <summary>
    /// Read once, when the form is built, so missions saved while it is open never reach the
    /// preview. The example is the mission with the highest IdMission; it is null when there are
    /// none, and Apercu then shows a notice instead of composing.
    /// </summary>
    private readonly Mission? _exemple = new MissionRepository().Lister()
        .OrderByDescending(mission => mission.IdMission).FirstOrDefault();

    /// <summary>Le modèle composé, après validation.</summary>
    public string Modele { get; private set; }

    public ConfigTitreMissionForm(string modele)
    {
        // Set before any control exists, so a cancelled dialog still hands back the caller's
        // template unchanged.
        Modele = modele;
        Text = "Titre d'une mission";
        Width = 620;
        Height = 520;
        MinimumSize = new Size(480, 400);
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false;

        // The fill card is added first because WinForms docks the last-added controls first. The
        // card then takes whatever the preview, the template field and the 10-pixel spacer leave.
        Panel corps = new() { Dock = DockStyle.Fill, Padding = new Padding(10) };
        Carte carteMarqueurs = new() { Titre = "Marqueurs (double-clic pour insérer)", Dock = DockStyle.Fill };
        _marqueurs.Dock = DockStyle.Fill;
        _marqueurs.Font = Typographie.Corps;
        foreach (MarqueurTitre marqueur in TitreMission.Marqueurs)
            _marqueurs.Items.Add(new ElementMarqueur(marqueur));
        _marqueurs.DoubleClick += (_, _) => Inserer();
        carteMarqueurs.Controls.Add(_marqueurs);

        _modele.Dock = DockStyle.Top;
        _modele.Texte = modele;
        _modele.TexteModifie += (_, _) => Apercu();
        _apercu.Font = Typographie.Corps;
        _apercu.Padding = new Padding(0, 8, 0, 0);

        corps.Controls.Add(carteMarqueurs);
        corps.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 10 });
        corps.Controls.Add(_modele);
        corps.Controls.Add(_apercu);
        Controls.Add(corps);
        Controls.Add(ConstruireBoutons());
        Theme.Appliquer(this);
        // Runs after Theme.Appliquer, so the muted colour set in Apercu is applied after the theme
        // pass, and the label is filled before any edit.
        Apercu();
    }

    private Control ConstruireBoutons()
    {
        BoutonMaterial valider = new() { Text = "Valider", Variante = VarianteBouton.Rempli };
        BoutonMaterial annuler = new() { Text = "Annuler", Variante = VarianteBouton.Texte, DialogResult = DialogResult.Cancel };
        valider.Click += (_, _) =>
        {
            // Trimmed here only; the preview composes the untrimmed text as typed.
            Modele = _modele.Texte.Trim();
            DialogResult = DialogResult.OK;
        };
        return BoutonsEcran.BarreFiche(this, valider, fermer: annuler);
    }

    private void Inserer()
    {
        // A double-click that lands on no item leaves the template untouched.
        if (_marqueurs.SelectedItem is not ElementMarqueur element) return;
        _modele.InsererAuCurseur(element.Marqueur.Marqueur);
        _modele.Focus();
    }

    private void Apercu()
    {
        _apercu.ForeColor = Theme.Couleurs.SurSurfaceAttenue;
        _apercu.Text = _exemple is null
            ? "Aperçu : aucune mission saisie."
            : "Aperçu (dernière mission) : " + TitreMission.Composer(_modele.Texte, _exemple);
    }

    private sealed record ElementMarqueur(MarqueurTitre Marqueur)
    {
        /// <summary>
        /// Each list row reads as the marker text, a dash, then its label, so the user sees what
        /// will be inserted.
        /// </summary>
        public override string ToString() => $"{Marqueur.Marqueur}  —  {Marqueur.Libelle}";
    }
}

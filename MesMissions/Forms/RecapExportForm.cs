/*
 * Dialog that lets the user choose a report format (detailed or simplified) and a scope (the
 * selected monthly recap or every recap of its mission). The constructor looks up the recap's
 * mission once, builds two choice cards and a mission card, and fills the labels. After the dialog
 * closes with OK, the caller reads TousLesRecapitulatifs, Format and TitreExport, or calls Rapport
 * or Texte. Both selectors are read by index, so the option order set in ConstruireCorps and
 * AfficherMission decides what index 1 means.
 */
using MesMissions.Core;
using MesMissions.Data;
using MesMissions.Models;
using MesMissions.Ui;
using MesMissions.Ui.Controls;

namespace MesMissions.Forms;

/// <summary>Exporte un récapitulatif mensuel ou tous ceux d'une mission, en détaillé ou simplifié.</summary>
public class RecapExportForm : Form
{
    private readonly RecapMoisRepository _depot = new();
    private readonly SelecteurSegmente _portee = new() { Name = "SEL_PORTEE" };
    private readonly SelecteurSegmente _format = new() { Name = "SEL_FORMAT" };
    private readonly Label _mission = new() { Name = "LIB_MISSION" };
    private readonly Label _recap = new() { Name = "LIB_RECAP" };
    private readonly long _idRecap;
    /// <summary>
    /// Holds 0 when the recap is not found or has no mission. AfficherMission treats any value of 0
    /// or less as "no mission".
    /// </summary>
    private readonly long _idMission;

    public const string RecapSelectionne = "Récapitulatif sélectionné";
    public const string TousLesRecaps = "Tous les récapitulatifs de la mission";
    public const string RapportDetaille = "Rapport détaillé";
    public const string RapportSimplifie = "Rapport simplifié";

    public RecapExportForm(long idRecap)
    {
        _idRecap = idRecap;
        // The null-conditional falls back to 0 when TrouveParId returns nothing, so a missing
        // recap does not throw here.
        _idMission = _depot.TrouveParId(idRecap)?.IdMission ?? 0;
        Text = "Exporter le récapitulatif";
        Width = 640;
        Height = 480;
        MinimumSize = new Size(560, 480);
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false;
        MaximizeBox = false;
        // The Fill body is added before the Bottom bar because WinForms docks controls in reverse
        // collection order. The bar therefore claims its 64-pixel strip first, and the body takes
        // the rest.
        Controls.Add(ConstruireCorps());
        Controls.Add(ConstruireBarreActions());
        Theme.Appliquer(this);
        // This runs after Theme.Appliquer, so the colour it sets on the recap label is the last
        // one applied.
        AfficherMission();
    }

    /// <summary>Vrai quand il faut exporter tous les récapitulatifs de la mission.</summary>
    public bool TousLesRecapitulatifs => _portee.IndexSelectionne == 1;

    /// <summary>Le rapport retenu.</summary>
    public FormatExportRecap Format => _format.IndexSelectionne == 1
        ? FormatExportRecap.Simplifie : FormatExportRecap.Detaille;

    /// <summary>Le titre de l'export (boîte de dialogue et document).</summary>
    public string TitreExport => TousLesRecapitulatifs
        ? "Export des récapitulatifs de la mission" : "Export du récapitulatif mensuel";

    /// <summary>Le rapport correspondant au choix.</summary>
    public RapportRecap Rapport()
    {
        // Nothing is cached. Each call queries the repository again with the current selector
        // state, and Texte triggers one more such call.
        return TousLesRecapitulatifs
            ? _depot.RapportMission(_idMission, Format)
            : _depot.Rapport(_idRecap, Format);
    }

    /// <summary>Le rapport, au format texte.</summary>
    public string Texte() => Rapport().EnTexte();

    // -- Construction ------------------------------------------------------

    private Control ConstruireCorps()
    {
        var corps = new Panel { Dock = DockStyle.Fill, Padding = new Padding(10) };
        // With Dock Top and reverse docking order, the last card added sits highest. On screen the
        // mission card comes first, then the scope choice, then the format choice.
        corps.Controls.Add(ConstruireChoix("Rapport", _format,
            [RapportDetaille, RapportSimplifie]));
        corps.Controls.Add(ConstruireChoix("Récapitulatifs", _portee,
            [RecapSelectionne, TousLesRecaps]));
        corps.Controls.Add(ConstruireMission());
        return corps;
    }

    private Control ConstruireMission()
    {
        // Two label rows of 34 pixels each, one for the recap and one for the mission.
        var hauteur = 34 + 34;
        var carte = new Carte { Titre = "Mission", Dock = DockStyle.Top, Height = Carte.Hauteur("Mission", hauteur) };
        // Both labels dock Top, so _mission, added last, appears above _recap.
        foreach (var levier in new[] { _recap, _mission })
        {
            levier.Dock = DockStyle.Top;
            levier.Height = 34;
            levier.AutoSize = false;
            levier.AutoEllipsis = true;
            levier.TextAlign = ContentAlignment.MiddleLeft;
            carte.Controls.Add(levier);
        }
        _mission.Font = Typographie.Libelle;
        return carte;
    }

    private static Control ConstruireChoix(string titre, SelecteurSegmente selecteur, string[] options)
    {
        // Asks Carte for the height of a card with this title holding one 34-pixel row.
        var carte = new Carte { Titre = titre, Dock = DockStyle.Top, Height = Carte.Hauteur(titre, 34) };
        selecteur.Definir(options);
        selecteur.Dock = DockStyle.Top;
        carte.Controls.Add(selecteur);
        return carte;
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
        var exporter = new BoutonMaterial { Text = "Exporter", Variante = VarianteBouton.Rempli };
        var annuler = new BoutonMaterial { Text = "Annuler", Variante = VarianteBouton.Contour };
        // Only Exporter sets OK. Annuler closes without setting a result, so the caller never sees
        // OK from it.
        exporter.Click += (_, _) => { DialogResult = DialogResult.OK; Close(); };
        annuler.Click += (_, _) => Close();
        barre.Controls.AddRange([exporter, annuler]);
        AcceptButton = exporter;
        CancelButton = annuler;
        return barre;
    }

    private void AfficherMission()
    {
        // The recap label is filled whether or not a mission exists.
        _recap.Text = "Récapitulatif : " + Libelles.RecapMois(_idRecap, Libelles.FormatRecap.Mois);
        _recap.ForeColor = Theme.Couleurs.SurSurfaceAttenue;
        if (_idMission <= 0)
        {
            _mission.Text = "(sans mission)";
            _portee.Enabled = false;
            return;
        }
        _mission.Text = Libelles.Mission(_idMission);
        // Counts by listing every recap and matching its mission. For example, three matches give
        // the label "Tous les récapitulatifs de la mission (3)". This second Definir call replaces
        // the options set in ConstruireCorps but keeps the all-recaps option at index 1.
        var recaps = _depot.Lister().Count(recap => recap.IdMission == _idMission);
        _portee.Definir([RecapSelectionne, $"{TousLesRecaps} ({recaps})"]);
    }
}

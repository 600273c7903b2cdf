/*
 * Edits one business-plan charge, or creates one, possibly prefilled from a duplicated charge. The
 * constructor fixes the identifier, builds the field body and the bottom bar, and defers data work
 * to Load. Load fills the three lists, loads the charge into the fields, then runs the mode
 * refresh. Changing the calculation mode later updates the value label, the explanation and
 * whether the base list is shown. Valider builds a fresh charge from the fields with Saisi, stops
 * on the model's error message, and otherwise saves it, records the returned id and closes with
 * OK.
 */
using MesMissions.Core;
using MesMissions.Data;
using MesMissions.Models;
using MesMissions.Ui;
using MesMissions.Ui.Controls;

namespace MesMissions.Forms;

/// <summary>
/// Fiche détaillée d'une charge du business plan : libellé,
/// type, mode de saisie puis montant ou taux et base de calcul.
/// </summary>
public class BusinessChargeDetailForm : Form
{
    private readonly long _idCharge;
    private readonly ConfigChargeRepository _depot = new();

    private readonly ChampTexte _libelle = new() { Libelle = "Libellé" };
    private readonly ChampListe _type = new() { Libelle = "Type de charge" };
    private readonly ChampListe _calcul = new() { Libelle = "Mode de calcul" };
    private readonly ChampListe _base = new() { Libelle = "Base de calcul" };
    private readonly ChampTexte _valeur = new() { AligneADroite = true };
    private readonly Label _explication = new();
    private readonly ChampTexte _commentaire = new() { Libelle = "Commentaire", MultiLignes = true };

    /// <summary>
    /// Loaded charge, kept after Charger so that Saisi can carry over its Code and CreationDh,
    /// which have no field on the form.
    /// </summary>
    private ConfigCharge _charge = new();

    /// <summary>Identifiant de la charge enregistrée, marque d'enregistrement.</summary>
    public long IdChargeEnregistree { get; private set; }

    /// <summary>
    /// Ouvre la charge <paramref name="idCharge"/> pour modification, ou une charge
    /// nouvelle si l'identifiant est nul. Un <paramref name="duplique"/> fournit les
    /// valeurs de départ d'une création issue de « Dupliquer ».
    /// </summary>
    public BusinessChargeDetailForm(long idCharge, ConfigCharge? duplique = null)
    {
        // A duplicate always starts at id 0, whatever id is passed, so it is saved with
        // IdConfigCharge 0 like a new charge instead of under the source's id.
        _idCharge = duplique is null ? idCharge : 0;
        Text = _idCharge > 0 ? "Détail d'une charge" : "Nouvelle charge";
        Width = 620;
        Height = 560;
        MinimumSize = new Size(520, 480);
        StartPosition = FormStartPosition.CenterParent;
        // The Fill body is added before the bottom-docked bar so that WinForms docking gives the
        // bar its 52-pixel strip first and the body takes the rest.
        Controls.Add(ConstruireCorps());
        Controls.Add(ConstruireBarreOutils());
        Theme.Appliquer(this);
        Load += (_, _) =>
        {
            // Lists must be filled before Charger, which selects codes inside them.
            ChargerListes();
            Charger(duplique);
            _libelle.Focus();
        };
    }

    /// <summary>Barre <b>Valider</b> à gauche, <b>Fermer</b> à droite.</summary>
    private Control ConstruireBarreOutils()
    {
        Panel barre = new()
        {
            Dock = DockStyle.Bottom,
            Height = 52,
            Padding = new Padding(10, 10, 10, 0)
        };

        FlowLayoutPanel gauche = new()
        {
            Dock = DockStyle.Left,
            AutoSize = true,
            WrapContents = false
        };
        BoutonMaterial valider = new() { Text = "Valider", Variante = VarianteBouton.Rempli };
        valider.Click += (_, _) => Valider();
        gauche.Controls.Add(valider);
        barre.Controls.Add(gauche);

        // The shared helper docks Fermer on the right of the same bar, opposite the left-docked
        // Valider panel.
        BoutonsEcran.AjouterADroite(barre, this);
        return barre;
    }

    private Control ConstruireCorps()
    {
        Panel corps = new()
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(10)
        };

        _commentaire.Dock = DockStyle.Fill;
        _commentaire.Margin = new Padding(0, 6, 0, 0);

        // A height of 210 holds three 60-pixel rows (y 0, 60, 120) plus the explanation line at y
        // 180.
        Panel lignes = new() { Dock = DockStyle.Top, Height = 210 };
        Poser(lignes, _libelle, colonne: 0, ligne: 0, largeurEnColonnes: 2);
        Poser(lignes, _type, colonne: 0, ligne: 1, largeurEnColonnes: 1);
        Poser(lignes, _calcul, colonne: 1, ligne: 1, largeurEnColonnes: 1);
        Poser(lignes, _base, colonne: 0, ligne: 2, largeurEnColonnes: 1);
        Poser(lignes, _valeur, colonne: 1, ligne: 2, largeurEnColonnes: 1);
        _explication.SetBounds(0, 180, 560, 22);
        _explication.Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top;
        _explication.AutoSize = false;
        _explication.Font = Typographie.CorpsPetit;
        lignes.Controls.Add(_explication);

        corps.Controls.Add(_commentaire);
        corps.Controls.Add(lignes);
        // Loading selects without raising this event, so Charger calls AppliquerModeDeCalcul
        // itself once the values are set.
        _calcul.SelectionModifiee += (_, _) => AppliquerModeDeCalcul();
        return corps;
    }

    /// <summary>
    /// Pose un champ dans la grille virtuelle de <paramref name="hote"/> : deux
    /// colonnes de demi-largeur séparées d'un intervalle de 10, chaque ligne faisant
    /// 60 de hauteur.
    /// </summary>
    private static void Poser(Control hote, Control champ, int colonne, int ligne, int largeurEnColonnes)
    {
        champ.Height = 50;
        champ.Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top;
        void Recadrer()
        {
            // Example: a client width of 570 gives demiLargeur 280, so column 1 starts at x 290
            // and a two-column field is 280*2 + 10 = 570 wide.
            int demiLargeur = (hote.ClientSize.Width - 10) / 2;
            champ.SetBounds(colonne * (demiLargeur + 10), ligne * 60,
                            demiLargeur * largeurEnColonnes + (largeurEnColonnes - 1) * 10,
                            champ.Height);
        }
        // The closure keeps the field's column and row, so every resize of the host places it
        // again; the direct call below places it right away.
        hote.Resize += (_, _) => Recadrer();
        hote.Controls.Add(champ);
        Recadrer();
    }

    private void ChargerListes()
    {
        Combos.ChargerParam(_type, "CHARGE_TYPE", "",
            TypesCharge.ParDefaut.Select(v => new ElementCombo(v.Code, v.Libelle)));
        Combos.ChargerEnumeration(_calcul, TypesCalculCharge.Instance, "");
        // The "-" entry stands for turnover; Charger selects it whenever BaseChiffreAffaires
        // recognises the stored base.
        List<ElementCombo> bases = [new ElementCombo("-", "<Chiffre d'affaire>")];
        bases.AddRange(new ParametreRepository().Lister("CHARGE_TYPE")
            .Select(p => new ElementCombo(p.Code, p.Valeur)));
        // Pas de paramètre CHARGE_TYPE pour la base : mêmes valeurs qu'à la saisie du type.
        if (bases.Count == 1)
        {
            bases.AddRange(TypesCharge.ParDefaut.Select(v => new ElementCombo(v.Code, v.Libelle)));
        }
        _base.Definir(bases);
    }

    private void Charger(ConfigCharge? duplique)
    {
        // The order is duplicate first, then the stored charge when the id is positive, then a
        // default new charge, which also covers an id that TrouveParId does not find.
        _charge = duplique ?? (_idCharge > 0 ? _depot.TrouveParId(_idCharge) : null) ?? NouvelleCharge();
        // Only a duplicate gets the " (copie)" suffix on its label.
        _libelle.Texte = duplique is null ? _charge.ChargeLibelle : _charge.ChargeLibelle + " (copie)";
        _type.SelectionnerSansEvenement(_charge.ChargeType);
        _calcul.SelectionnerSansEvenement(_charge.TypeCalcul);
        _base.SelectionnerSansEvenement(
            TypesCharge.BaseChiffreAffaires(_charge.BaseCalcul) ? "-" : _charge.BaseCalcul);
        _valeur.Texte = _charge.MontantCalcul.ToString(System.Globalization.CultureInfo.CurrentCulture);
        _commentaire.Texte = _charge.Commentaire;
        AppliquerModeDeCalcul();
    }

    private static ConfigCharge NouvelleCharge() => new() { ChargeType = "CHARGE", TypeCalcul = "CT_Mnt" };

    /// <summary>
    /// Adapte le libellé du montant, l'explication et la visibilité de la base de
    /// calcul (taux utilisé) au mode de saisie.
    /// </summary>
    private void AppliquerModeDeCalcul()
    {
        // Any code other than CT_Mnt or CT_Jour, including an empty selection, falls to the rate
        // branches below.
        string calcul = Combos.CodeSelectionne(_calcul);
        _valeur.Libelle = calcul switch
        {
            "CT_Mnt" => $"Montant ({Configuration.Devise})",
            "CT_Jour" => $"Prix par jour ({Configuration.Devise})",
            _ => "Taux (%)"
        };
        // The base is shown only for CT_Taux; for every other mode Saisi also saves an empty base.
        _base.Visible = calcul == "CT_Taux";
        _explication.Text = calcul switch
        {
            "CT_Mnt" => "Montant repris tel quel dans le business plan.",
            "CT_Jour" => "Multiplié par le nombre de jours travaillés du business plan.",
            _ => "Pourcentage appliqué à la base de calcul choisie."
        };
        _explication.ForeColor = Theme.Couleurs.SurSurfaceAttenue;
    }

    private ConfigCharge Saisi()
    {
        // An empty mode is saved as CT_Mnt, matching the default given to new charges.
        string calcul = Combos.CodeSelectionne(_calcul);
        return new ConfigCharge
        {
            IdConfigCharge = _idCharge,
            Code = _charge.Code,
            ChargeLibelle = _libelle.Texte.Trim(),
            ChargeType = Combos.CodeSelectionne(_type),
            TypeCalcul = calcul.Length == 0 ? "CT_Mnt" : calcul,
            BaseCalcul = calcul == "CT_Taux" ? Combos.CodeSelectionne(_base) : "",
            MontantCalcul = Outils.Nombre(_valeur.Texte),
            Commentaire = _commentaire.Texte,
            CreationDh = _charge.CreationDh
        };
    }

    /// <summary>Valide puis enregistre la charge et ferme la fiche.</summary>
    private void Valider()
    {
        ConfigCharge charge = Saisi();
        // An empty string means the charge passed the check; any other text is shown to the user
        // as the reason.
        string erreur = charge.Valider();
        if (erreur.Length > 0)
        {
            MessageBox.Show(erreur, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            _libelle.Focus();
            return;
        }
        // The id is set before DialogResult OK, so a caller that sees OK from ShowDialog can read
        // IdChargeEnregistree.
        IdChargeEnregistree = _depot.Enregistrer(charge);
        DialogResult = DialogResult.OK;
        Close();
    }
}

/*
 * Shows a three-year business plan projection for a chosen model. On load, the form fills the
 * model list and the charge-type labels, then `Recharger` picks a plan and charges for each year
 * and hands them to one `ColonneAnnee` per year. For each year it uses the saved year if one
 * exists, and otherwise the model itself. Inside a column, editing the TJM, the days or a charge
 * value triggers `Recalculer`, which asks `CalculBusinessPlan` for the revenue, per-charge amounts
 * and totals. `Enregistrer` writes the year as a child plan of the model, together with its
 * charges, and keeps the resulting id for the column.
 */
using System.Globalization;
using MesMissions.Core;
using MesMissions.Data;
using MesMissions.Models;
using MesMissions.Ui;
using MesMissions.Ui.Controls;

namespace MesMissions.Forms;

/// <summary>
/// Le business plan : pour un modèle choisi et les trois annees qui se suivent a partir
/// de l'annee de depart, il affiche, pour chaque annee, ses charges hors honoraires, le
/// TJM et les jours travailles, d'ou le chiffre d'affaires, puis il retranche les charges
/// pour trouver la remuneration. Chaque valeur se retouche a la volee et se recalcule
/// aussitot, sans rien quitter ; un bouton par annee conserve celle qu'on vient de revoir.
/// </summary>
public class BusinessPlanForm : Form
{
    /// <summary>
    /// Drives the number of columns, their percent widths and the year range shown in the status
    /// bar.
    /// </summary>
    private const int NombreAnnees = 3;

    private readonly BusinessPlanRepository _depot = new();
    private readonly ParametreRepository _parametres = new();
    private readonly ChampListe _modele = new() { Libelle = "Business plan" };
    private readonly ChampTexte _anneeDebut = new() { Libelle = "À partir de", AligneADroite = true };
    private readonly TableLayoutPanel _colonnes = new();
    /// <summary>
    /// Kept in display order, so index i holds the year start + i in `Recharger`.
    /// </summary>
    private readonly List<ColonneAnnee> _annees = [];
    private readonly Label _resume = new();

    /// <summary>
    /// Maps a charge-type code to its label, from the `CHARGE_TYPE` parameters; it stays empty
    /// until `ChargerListes` runs on Load.
    /// </summary>
    private Dictionary<string, string> _types = [];

    public BusinessPlanForm()
    {
        Text = "Business Plan";
        Width = 1320;
        Height = 860;
        MinimumSize = new Size(1000, 620);
        StartPosition = FormStartPosition.CenterScreen;

        // WinForms docks controls from the last added to the first, so the Fill column panel,
        // added first, gets whatever space is left. The toolbar, added after the filters, sits
        // above them.
        Controls.Add(ConstruireColonnes());
        Controls.Add(ConstruireFiltres());
        Controls.Add(ConstruireBarreOutils());
        Controls.Add(ConstruireBarreEtat());

        Theme.Appliquer(this);
        // `ChargerListes` must run before `Recharger`, because it fills the model list and a
        // default start year that `Recharger` reads.
        Load += (_, _) => { ChargerListes(); Recharger(); };
    }

    private Control ConstruireBarreOutils()
    {
        var barre = new Panel { Dock = DockStyle.Top, Height = 52, Padding = new Padding(10, 10, 10, 0) };

        var gauche = new FlowLayoutPanel { Dock = DockStyle.Left, AutoSize = true, WrapContents = false };
        var configuration = new BoutonMaterial { Text = "Configuration", Variante = VarianteBouton.Teinte };
        configuration.Click += (_, _) =>
        {
            using BusinessPlanConfigForm ecran = new();
            MemoireFenetre.Suivre(ecran, nameof(BusinessPlanConfigForm), false);
            ecran.ShowDialog(this);
            // The configuration dialog may have changed models or charge types, so both lists are
            // reloaded before the projection is redrawn.
            ChargerListes();
            Recharger();
        };
        gauche.Controls.Add(configuration);

        barre.Controls.Add(gauche);
        BoutonsEcran.AjouterADroite(barre, this);
        return barre;
    }

    private Control ConstruireFiltres()
    {
        Carte carte = new()
        {
            Titre = "Filtres",
            Dock = DockStyle.Top,
            Height = Carte.Hauteur("Filtres", 60),
        };
        FlowLayoutPanel grille = new() { Dock = DockStyle.Fill, WrapContents = false, AutoSize = false };

        _modele.Width = 320;
        _modele.Height = Taille.Champ;
        _modele.Margin = new Padding(0, 0, 10, 0);
        _modele.SelectionModifiee += (_, _) => Recharger();

        _anneeDebut.Width = 120;
        _anneeDebut.Height = Taille.Champ;
        _anneeDebut.Margin = new Padding(0, 0, 10, 0);
        _anneeDebut.ValidationDemandee += (_, _) => Recharger();

        var reinit = new BoutonMaterial { Text = "Réinitialiser", Variante = VarianteBouton.Contour };
        reinit.Margin = new Padding(0, 16, 10, 0);
        // Resetting puts back only the current year; the selected model stays.
        reinit.Click += (_, _) => { _anneeDebut.Texte = DateTime.Today.Year.ToString(); Recharger(); };

        var rafraichir = new BoutonMaterial { Text = "Rafraîchir", Variante = VarianteBouton.Contour };
        rafraichir.Margin = new Padding(0, 16, 0, 0);
        rafraichir.Click += (_, _) => Recharger();

        grille.Controls.AddRange([_modele, _anneeDebut, reinit, rafraichir]);
        carte.Controls.Add(grille);
        return carte;
    }

    private Control ConstruireColonnes()
    {
        _colonnes.Dock = DockStyle.Fill;
        _colonnes.ColumnCount = NombreAnnees;
        _colonnes.RowCount = 1;
        _colonnes.Padding = new Padding(10);
        for (int i = 0; i < NombreAnnees; i++)
        {
            // Each column takes an equal share, for example 100 / 3 ≈ 33.3 percent.
            _colonnes.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f / NombreAnnees));
            ColonneAnnee colonne = new(this);
            _annees.Add(colonne);
            _colonnes.Controls.Add(colonne, i, 0);
        }
        return _colonnes;
    }

    private Control ConstruireBarreEtat()
    {
        _resume.Dock = DockStyle.Bottom;
        _resume.Height = 30;
        _resume.AutoSize = false;
        _resume.Padding = new Padding(10, 6, 0, 0);
        return _resume;
    }

    private void ChargerListes()
    {
        List<BusinessPlan> plans = _depot.ListerModeles();
        // Combo codes are plan ids written as strings; `Recharger` parses them back with
        // `long.TryParse`.
        _modele.Definir(plans.Select(plan => new ElementCombo(plan.IdBusinessPlan.ToString(), plan.Libelle)).ToList());

        // The year is filled only when blank, so reloading after the configuration dialog keeps
        // the year the user typed.
        if (_anneeDebut.Texte.Trim().Length == 0)
        {
            _anneeDebut.Texte = DateTime.Today.Year.ToString();
        }

        // Grouping by code and keeping the first value per group stops `ToDictionary` from
        // throwing when a code appears more than once.
        _types = _parametres.Lister("CHARGE_TYPE")
            .GroupBy(parametre => parametre.Code)
            .ToDictionary(groupe => groupe.Key, groupe => groupe.First().Valeur);
    }

    private void Recharger()
    {
        // An empty or non-numeric code gives 0, which is treated as "no model selected".
        long modele = long.TryParse(_modele.Code, out long valeur) ? valeur : 0;
        int debut = (int)Outils.Nombre(_anneeDebut.Texte);
        // A start year of zero or less falls back to today's year. A start of 2025 gives the
        // columns 2025, 2026 and 2027.
        if (debut <= 0) debut = DateTime.Today.Year;

        if (modele <= 0)
        {
            foreach (ColonneAnnee colonne in _annees) colonne.Vider();
            _resume.ForeColor = Theme.Couleurs.SurSurfaceAttenue;
            _resume.Text = "Choisissez un business plan à projeter.";
            return;
        }

        for (int decalage = 0; decalage < _annees.Count; decalage++)
        {
            int annee = debut + decalage;
            // On reprend l'annee deja enregistree si elle existe ; sinon on repart de la
            // base du modele avec ses charges standard.
            long anneeEnregistree = _depot.TrouveAnnee(modele, annee);
            BusinessPlan? plan = anneeEnregistree > 0
                ? _depot.TrouveParId(anneeEnregistree)
                : null;
            // This fallback also covers a saved id whose plan can no longer be found.
            plan ??= _depot.TrouveParId(modele);

            if (plan is null) continue;

            List<ChargeCalcul> charges = _depot.ChargesDuPlan(plan.IdBusinessPlan);
            // A saved year with no charges of its own borrows the model's charges, so the grid is
            // not empty.
            if (charges.Count == 0 && plan.IdBusinessPlan != modele)
            {
                charges = _depot.ChargesDuPlan(modele);
            }

            // `anneeEnregistree` is 0 for an unsaved year, so the column shows the bare year and
            // saving it sends id 0.
            _annees[decalage].Poser(modele, anneeEnregistree, annee, plan, charges);
        }

        _resume.ForeColor = Theme.Couleurs.SurSurfaceAttenue;
        // For example, a start of 2025 gives "Projection 2025 – 2027".
        _resume.Text = $"Projection {debut} – {debut + NombreAnnees - 1}. " +
                       "Les valeurs se retouchent librement ; « Enregistrer cette année » les conserve.";
    }

    /// <summary>
    /// An empty or unknown code is returned as is, so a label is always available.
    /// </summary>
    private string LibelleType(string code) => code.Length > 0 && _types.TryGetValue(code, out string? libelle) ? libelle : code;

    /// <summary>Une annee de la projection.</summary>
    private sealed class ColonneAnnee : Carte
    {
        /// <summary>
        /// Lets each `LigneCharge` reach the form's type labels, and gives `Toast` its owner
        /// window.
        /// </summary>
        private readonly BusinessPlanForm _ecran;
        private readonly ChampTexte _tjm = new() { Libelle = "TJM", AligneADroite = true };
        private readonly ChampTexte _jours = new() { Libelle = "Jours", AligneADroite = true };
        private readonly ChampTexte _chiffreAffaires = new() { Libelle = "Chiffre d'affaires", AligneADroite = true, LectureSeule = true };
        private readonly DataGridView _grille = new();
        private readonly Label _resultat = new();
        private readonly BoutonMaterial _enregistrer = new() { Text = "Enregistrer cette année", Variante = VarianteBouton.Contour };

        /// <summary>
        /// The next five fields are set only by `Poser`. A null `_plan` marks the column as empty,
        /// and both `Recalculer` and `Enregistrer` then return at once.
        /// </summary>
        private long _idModele;
        private long _idAnnee;
        private int _annee;
        private BusinessPlan? _plan;
        private List<LigneCharge> _lignes = [];

        public ColonneAnnee(BusinessPlanForm ecran)
        {
            _ecran = ecran;
            Dock = DockStyle.Fill;
            Margin = new Padding(6);
            Titre = "—";

            // The Fill grid is added first so it is docked last, between the bottom result panel
            // and the top assumptions strip.
            Controls.Add(ConstruireGrille());
            Controls.Add(ConstruireResultat());
            Controls.Add(ConstruireHypotheses());
        }

        /// <summary>
        /// Le TJM et les jours sont cote a cote, et le chiffre d'affaires passe en dessous,
        /// sur toute la largeur de la colonne : c'est la reponse que l'ecran cherche, on
        /// ne la cache pas au bord d'un bandeau trop etroit.
        /// </summary>
        private Control ConstruireHypotheses()
        {
            Panel bandeau = new() { Dock = DockStyle.Top, Height = 120 };
            // Each row is `Taille.Champ` + 10 pixels tall, and each half column is (width − 6) / 2
            // wide with a 6-pixel gap. At a width of 306, `demi` is 150, the second field starts
            // at x = 156, and a two-column field spans all 306.
            void Place(Control champ, int ligne, int colonne, int nbColonnes)
            {
                champ.Height = Taille.Champ;
                void Positionner()
                {
                    int demi = (bandeau.ClientSize.Width - 6) / 2;
                    champ.SetBounds(colonne * (demi + 6), ligne * (Taille.Champ + 10),
                        nbColonnes == 2 ? bandeau.ClientSize.Width : demi, champ.Height);
                }
                // Bounds are absolute, so each field is placed again whenever the strip changes
                // width.
                bandeau.Resize += (_, _) => Positionner();
                bandeau.Controls.Add(champ);
                Positionner();
            }
            Place(_tjm, 0, 0, 1);
            Place(_jours, 0, 1, 1);
            Place(_chiffreAffaires, 1, 0, 2);
            _tjm.TexteModifie += (_, _) => Recalculer();
            _jours.TexteModifie += (_, _) => Recalculer();
            return bandeau;
        }

        private Control ConstruireGrille()
        {
            _grille.Dock = DockStyle.Fill;
            _grille.AllowUserToAddRows = false;
            _grille.AllowUserToDeleteRows = false;
            _grille.AutoGenerateColumns = false;
            _grille.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            _grille.SelectionMode = DataGridViewSelectionMode.CellSelect;
            _grille.MultiSelect = false;

            _grille.Columns.Add(new DataGridViewTextBoxColumn
            {
                HeaderText = "Charge",
                DataPropertyName = nameof(LigneCharge.Libelle),
                FillWeight = 150,
                MinimumWidth = 90,
                ReadOnly = true,
                SortMode = DataGridViewColumnSortMode.NotSortable,
            });
            _grille.Columns.Add(new DataGridViewTextBoxColumn
            {
                HeaderText = "Valeur",
                DataPropertyName = nameof(LigneCharge.ValeurSaisie),
                FillWeight = 80,
                MinimumWidth = 70,
                SortMode = DataGridViewColumnSortMode.NotSortable,
                DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleRight },
            });
            _grille.Columns.Add(new DataGridViewTextBoxColumn
            {
                HeaderText = "Montant",
                DataPropertyName = nameof(LigneCharge.Montant),
                FillWeight = 100,
                MinimumWidth = 80,
                ReadOnly = true,
                SortMode = DataGridViewColumnSortMode.NotSortable,
                DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleRight },
            });

            // Committing as soon as the cell turns dirty raises `CellValueChanged` while the user
            // is still typing, so amounts update without leaving the cell.
            _grille.CurrentCellDirtyStateChanged += (_, _) =>
            {
                if (_grille.IsCurrentCellDirty) _grille.CommitEdit(DataGridViewDataErrorContexts.Commit);
            };
            _grille.CellValueChanged += (_, _) => Recalculer();
            // A value that fails conversion is ignored instead of raising the grid's error dialog.
            _grille.DataError += (_, evenement) => evenement.ThrowException = false;

            return _grille;
        }

        private Control ConstruireResultat()
        {
            Panel bas = new() { Dock = DockStyle.Bottom, Height = 96 };

            _resultat.Dock = DockStyle.Fill;
            _resultat.AutoSize = false;
            _resultat.Font = Typographie.CorpsPetit;

            _enregistrer.Dock = DockStyle.Bottom;
            _enregistrer.Click += (_, _) => Enregistrer();

            bas.Controls.Add(_resultat);
            bas.Controls.Add(_enregistrer);
            return bas;
        }

        public void Vider()
        {
            _plan = null;
            _lignes = [];
            Titre = "—";
            _tjm.Texte = "";
            _jours.Texte = "";
            _chiffreAffaires.Texte = "";
            _resultat.Text = "";
            _grille.DataSource = null;
            // Saving is disabled so an empty column cannot write anything.
            _enregistrer.Enabled = false;
        }

        /// <summary>
        /// Affiche une annee avec son plan et une copie de ses charges, puis la recalcule.
        /// </summary>
        public void Poser(long idModele, long idAnnee, int annee, BusinessPlan plan, List<ChargeCalcul> charges)
        {
            _idModele = idModele;
            _idAnnee = idAnnee;
            _annee = annee;
            _plan = plan;
            // The grid rows wrap the objects returned by `Copie`, and grid edits act on those.
            _lignes = [.. charges.Select(charge => new LigneCharge(charge.Copie(), _ecran))];

            Titre = idAnnee > 0 ? $"{annee} (enregistrée)" : $"{annee}";
            _tjm.Texte = plan.Tjm.ToString(CultureInfo.CurrentCulture);
            _jours.Texte = plan.NbjTravaille.ToString(CultureInfo.CurrentCulture);

            // The grid is cleared first so it rebinds to the new list even when the list instance
            // would otherwise be treated as unchanged.
            _grille.DataSource = null;
            _grille.DataSource = _lignes;
            _enregistrer.Enabled = true;
            Recalculer();
        }

        private void Recalculer()
        {
            if (_plan is null) return;

            // These fields are parsed the same way as in `Enregistrer`, so the displayed figures
            // match the saved ones.
            decimal tjm = Outils.Nombre(_tjm.Texte);
            int jours = (int)Outils.Nombre(_jours.Texte);
            // The same full list goes to `Resultat` and to each `Montant` call, so every line's
            // amount is computed against all the current charges.
            List<ChargeCalcul> charges = [.. _lignes.Select(ligne => ligne.Charge)];

            ResultatBusinessPlan resultat = CalculBusinessPlan.Resultat(tjm, jours, charges);

            _chiffreAffaires.Texte = resultat.ChiffreAffaires.ToString("N0") + " " + Configuration.Devise;

            foreach (LigneCharge ligne in _lignes)
            {
                decimal montant = CalculBusinessPlan.Montant(ligne.Charge, tjm, jours, charges);
                ligne.Montant = montant.ToString("N0") + " " + Configuration.Devise;
            }
            // `LigneCharge` raises no change notifications, so without this refresh the grid would
            // keep showing the old amounts.
            _grille.Refresh();

            _resultat.Text = string.Join(Environment.NewLine,
            [
                $"Charges : {resultat.TotalCharges:N0} {Configuration.Devise}",
                $"Rémunération : {resultat.Remuneration:N0} {Configuration.Devise}",
                $"Net : {resultat.RemunerationNette:N0} {Configuration.Devise}   ({resultat.RemunerationMensuelle:N0} {Configuration.Devise} / mois)",
                $"Part du chiffre d'affaires : {resultat.Taux:N1} %",
            ]);
            // The result text turns to the error colour when `Benefice` is negative.
            _resultat.ForeColor = resultat.Benefice < 0 ? Theme.Couleurs.Erreur : Theme.Couleurs.SurSurface;
        }

        private void Enregistrer()
        {
            if (_plan is null || _idModele <= 0) return;

            BusinessPlanRepository depot = new();
            BusinessPlan plan = new()
            {
                IdBusinessPlan = _idAnnee,
                Libelle = _plan.Libelle,
                Annee = _annee,
                IdBusinessPere = _idModele,
                Tjm = Outils.Nombre(_tjm.Texte),
                NbjTravaille = (int)Outils.Nombre(_jours.Texte),
                Commentaire = _plan.Commentaire,
            };
            // Revenue is recomputed from the parsed TJM and days rather than taken from the
            // read-only display text.
            plan.ChiffreAff = CalculBusinessPlan.ChiffreAffaires(plan.Tjm, plan.NbjTravaille);

            depot.Enregistrer(plan);
            // The id is read after the save, so the charges are stored under whatever id the plan
            // carries once saved.
            long id = plan.IdBusinessPlan;
            depot.EnregistrerCharges(id, [.. _lignes.Select(ligne => ligne.Charge)]);

            // Keeping the id makes the next save of this column send it instead of 0, and the
            // title now shows the year as saved.
            _idAnnee = plan.IdBusinessPlan;
            Titre = $"{_annee} (enregistrée)";
            Toast.Afficher(_ecran, $"Année {_annee} enregistrée");
        }
    }

    /// <summary>Une charge de l'annee, avec son montant calcule pour la valeur courante.</summary>
    public sealed class LigneCharge(ChargeCalcul charge, BusinessPlanForm ecran)
    {
        public ChargeCalcul Charge { get; } = charge;
        public string Libelle => Charge.Libelle;
        /// <summary>
        /// Looks up the label through the form's dictionary and falls back to the raw code.
        /// </summary>
        public string Type => ecran.LibelleType(Charge.ChargeType);

        /// <summary>La valeur se retouche dans la grille, avec son unite rappelee.</summary>
        public string ValeurSaisie
        {
            // Shows two decimals followed by the unit for the calculation type; a value of 12.5
            // shows as 12.50 plus its unit, using the current culture's separators.
            get => Charge.Valeur.ToString("N2") + " " + CalculBusinessPlan.Unite(Charge.CalculType);
            // The grid's "Valeur" column writes here, and `Outils.Nombre` turns the typed text
            // back into the charge's value.
            set => Charge.Valeur = Outils.Nombre(value);
        }

        /// <summary>
        /// Filled by `Recalculer` as formatted text with the currency; the grid column bound to it
        /// is read-only.
        /// </summary>
        public string Montant { get; set; } = "";
    }
}

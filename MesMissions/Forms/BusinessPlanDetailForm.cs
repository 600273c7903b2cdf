/* Détail d'un business plan.

   Le plan réunit un libellé, une année, les hypothèses (TJM, jours
   travaillés, commentaire) et la liste des charges. Le chiffre d'affaires
   est le produit des deux premières hypothèses.

   Les charges se composent depuis la palette de droite, le catalogue des
   charges. Glisser une charge vers le tableau (ou la demander depuis la
   palette) en copie la configuration enregistrée ; la charge reste
   modifiable ensuite, sans toucher au catalogue. Les montants comme le
   résultat se recalculent à chaque changement. */

using System.Globalization;
using MesMissions.Core;
using MesMissions.Data;
using MesMissions.Models;
using MesMissions.Ui;
using MesMissions.Ui.Controls;

namespace MesMissions.Forms;

/// <summary>
/// Détail d'un business plan : le plan à gauche — hypothèses, tableau des
/// charges, bilan du résultat —, la palette du catalogue à droite, et la
/// barre d'outils en haut.
/// </summary>
public class BusinessPlanDetailForm : Form
{
    /// <summary>
    /// Une charge du plan, telle qu'affichée dans le tableau. Sa propriété
    /// <see cref="ValeurSaisie"/> est la liaison du champ Valeur : saisie ici,
    /// elle alimente <see cref="Core.ChargeCalcul.Valeur"/> que les calculs lisent.
    /// </summary>
    public sealed class LigneCharge(ChargeCalcul charge, BusinessPlanDetailForm ecran)
    {
        /// <summary>La charge sous-jacente, que le calcul consomme et l'enregistrement persiste.</summary>
        public ChargeCalcul Charge { get; } = charge;

        /// <summary>Le libellé de la charge.</summary>
        public string Libelle => Charge.Libelle;

        /// <summary>Le type de charge, sous sa forme d'affichage.</summary>
        public string Type => ecran.LibelleType(Charge.ChargeType);

        /// <summary>Le mode de calcul, lisible.</summary>
        public string Calcul => TypesCalculCharge.Instance.Libelle(Charge.CalculType);

        /// <summary>
        /// En mode Taux, la base du calcul — le chiffre d'affaires, ou le type
        /// de charge choisi ; vide sinon.
        /// </summary>
        public string Base
        {
            get
            {
                // Base only means something for rate charges (CT_Taux). Every other calculation
                // mode shows an empty cell.
                if (Charge.CalculType != "CT_Taux") return "";
                return TypesCharge.BaseChiffreAffaires(Charge.CalculBase)
                    ? "<Chiffre d'affaire>"
                    : ecran.LibelleType(Charge.CalculBase);
            }
        }

        /// <summary>La saisie brute, telle que l'agent la tape (formatée à l'affichage).</summary>
        public string ValeurSaisie
        {
            get => Charge.Valeur.ToString("N2") + " "
                + CalculBusinessPlan.Unite(Charge.CalculType);
            // The value is written straight into the ChargeCalcul, so the next recalculation sees
            // it with no copy step.
            set => Charge.Valeur = Outils.Nombre(value);
        }

        /// <summary>Le montant calculé, recopié après chaque recalcul.</summary>
        public string Montant { get; set; } = "";
    }

    /// <summary>Le plan à ouvrir ; 0 pour une création.</summary>
    private readonly long _idPlan;

    /// <summary>Persistance du plan et de son détail de charges.</summary>
    private readonly BusinessPlanRepository _depot = new();

    /// <summary>Le catalogue, d'où proviennent les charges ajoutées.</summary>
    private readonly ConfigChargeRepository _catalogue = new();

    /// <summary>Les libellés des codes (type de charge, unité…).</summary>
    private readonly ParametreRepository _parametres = new();

    private readonly ChampTexte _libelle = new() { Libelle = "Libellé" };
    private readonly ChampTexte _annee = new() { Libelle = "Année", AligneADroite = true };
    private readonly ChampTexte _tjm = new() { Libelle = "TJM", AligneADroite = true };
    private readonly ChampTexte _jours = new() { Libelle = "Jours travaillés", AligneADroite = true };
    private readonly ChampTexte _chiffreAffaires = new()
    { Libelle = "Chiffre d'affaires", AligneADroite = true, LectureSeule = true };
    private readonly ChampTexte _commentaire = new() { Libelle = "Commentaire", MultiLignes = true };
    private readonly DataGridView _grille = new();
    private readonly ListeChargesConfig _palette = new(avecAjout: true);

    // Plan à gauche, palette à droite, séparés par un filet : la palette est
    // ainsi devant l'agent en permanence — c'est depuis elle qu'il compose
    // les charges du plan.
    private readonly SeparateurMaterial _separateur = new()
    { Dock = DockStyle.Fill, Orientation = Orientation.Vertical,
      Panel1MinSize = 460, Panel2MinSize = 320 };
    private readonly Label _totalCharges = new();
    private readonly Label _remuneration = new();
    private readonly Label _benefice = new();
    private readonly Label _nette = new();
    private readonly Label _mensuelle = new();
    private readonly Label _taux = new();

    /// <summary>Les charges du plan, chacune associée à sa saisie de Valeur et à son résultat.</summary>
    private List<LigneCharge> _lignes = [];

    /// <summary>Le libellé de chaque code de type de charge, pour la colonne Type.</summary>
    private Dictionary<string, string> _types = [];

    /// <summary>Le plan en cours d'édition ; sert à garder la création et la date d'origine.</summary>
    private BusinessPlan _plan = new();

    /// <summary>Identifiant du plan enregistré, pour la réouverture après validation.</summary>
    public long IdPlanEnregistre { get; private set; }

    public BusinessPlanDetailForm(long idPlan, int annee = 0, long idModele = 0)
    {
        _idPlan = idPlan;
        _plan.Annee = annee;
        _plan.IdBusinessPere = idModele;
        Text = idPlan > 0 ? "Détail d'un business plan" : "Nouveau business plan";
        Width = 1240;
        Height = 800;
        MinimumSize = new Size(980, 620);
        StartPosition = FormStartPosition.CenterParent;

        // La zone Fill est ajoutée en premier : elle se dispose en dernier,
        // dans l'espace que lui laissent l'en-tête et la barre.
        Controls.Add(ConstruireZones());
        // The toolbar is added last, so it docks to the very top, above the header.
        Controls.Add(ConstruireEntete());
        Controls.Add(ConstruireBarreOutils());
        Theme.Appliquer(this);
        // Runs after the controls and theme are in place, because it reads the palette's action
        // width and the current frame size.
        AccorderLesMinimums();
        MemoireFenetre.Suivre(this, nameof(BusinessPlanDetailForm));

        Load += (_, _) =>
        {
            Charger();
            _palette.Recharger();
            _libelle.Focus();
        };
    }

    /// <summary>
    /// La barre des outils du plan : Valider et Appliquer à gauche, les
    /// boutons de l'écran à droite.
    /// </summary>
    private Control ConstruireBarreOutils()
    {
        Panel barre = new()
        {
            Dock = DockStyle.Top,
            Height = 52,
            Padding = new Padding(10, 10, 10, 0),
        };
        FlowLayoutPanel actions = new()
        {
            Dock = DockStyle.Left,
            AutoSize = true,
            WrapContents = false,
        };
        BoutonMaterial valider = new()
        {
            Text = "Valider",
            Variante = VarianteBouton.Rempli,
        };
        valider.Click += (_, _) =>
        {
            // Close() on a modal form returns Cancel even after a successful save. Callers
            // therefore check IdPlanEnregistre to detect that a save happened.
            if (Enregistrer()) Close();
        };
        BoutonMaterial appliquer = new()
        {
            Text = "Appliquer",
            Variante = VarianteBouton.Teinte,
        };
        appliquer.Click += (_, _) =>
        {
            if (Enregistrer()) Toast.Afficher(this, "Enregistré");
        };
        foreach (BoutonMaterial bouton in (BoutonMaterial[])[valider, appliquer])
        {
            bouton.Margin = new Padding(0, 0, 6, 0);
            actions.Controls.Add(bouton);
        }
        barre.Controls.Add(actions);
        BoutonsEcran.AjouterADroite(barre, this);
        return barre;
    }

    /// <summary>
    /// L'en-tête du plan, encadré d'un titre « Hypothèses ». Les champs sont
    /// posés en pixels absolus sur trois colonnes, recalculées à chaque
    /// redimensionnement.
    /// </summary>
    private Control ConstruireEntete()
    {
        Carte carte = new()
        {
            Titre = "Hypothèses",
            Dock = DockStyle.Top,
            Height = Carte.Hauteur("Hypothèses", 130),
        };
        Panel hote = new() { Dock = DockStyle.Fill };
        static void Poser(Control hote, Control champ, int colonne, int ligne, int largeurEnColonnes)
        {
            void Ajuster()
            {
                // Three columns with two 10 px gaps. For example, a width of 920 gives 300 per
                // column, columns at x = 0, 310 and 620, and a two-column span of 610.
                int demi = (hote.ClientSize.Width - 2 * 10) / 3;
                champ.SetBounds(
                    colonne * (demi + 10), ligne * 60,
                    demi * largeurEnColonnes + (largeurEnColonnes - 1) * 10,
                    champ.Height);
            }
            // Set before the first Ajuster, which keeps the field's current height. Rows are 60 px
            // apart, so 50 px leaves a 10 px gap.
            champ.Height = 50;
            // Recomputes each field's position on every resize. The direct call below places it
            // immediately.
            hote.Resize += (_, _) => Ajuster();
            hote.Controls.Add(champ);
            Ajuster();
        }
        Poser(hote, _libelle, 0, 0, 2);
        Poser(hote, _annee, 2, 0, 1);
        Poser(hote, _tjm, 0, 1, 1);
        Poser(hote, _jours, 1, 1, 1);
        Poser(hote, _chiffreAffaires, 2, 1, 1);
        // Le calcul se fait en direct ; la création du plan, elle, n'a lieu
        // qu'à l'enregistrement.
        _tjm.TexteModifie += (_, _) => Recalculer();
        _jours.TexteModifie += (_, _) => Recalculer();
        carte.Controls.Add(hote);
        return carte;
    }

    /// <summary>
    /// Les charges et la palette, séparées par un filet glissable. Sa position
    /// est mémorisée (<see cref="MemoireSeparateur"/>) : l'agent retient la
    /// largeur qui lui convient.
    /// </summary>
    private Control ConstruireZones()
    {
        _separateur.Panel1.Controls.Add(ConstruireCharges());
        _separateur.Panel2.Controls.Add(ConstruirePalette());
        MemoireSeparateur.Suivre(_separateur, "BUSINESS_PLAN_DETAIL_PALETTE", 420);
        return _separateur;
    }

    /// <summary>
    /// Fenêtre pas plus étroite que la somme de ses zones : la palette garde
    /// au moins la largeur de ses actions.
    /// </summary>
    private void AccorderLesMinimums()
    {
        // The palette is never narrower than its action buttons, even if that exceeds the 320 set
        // at construction.
        _separateur.Panel2MinSize = Math.Max(
            _separateur.Panel2MinSize, _palette.LargeurDesActions);
        int zones = _separateur.Panel1MinSize
            + _separateur.SplitterWidth + _separateur.Panel2MinSize;
        // Border and title bar thickness. For example, Width 1240 with a client width of 1224
        // gives 16.
        int cadre = Width - ClientSize.Width;
        MinimumSize = new Size(
            Math.Max(MinimumSize.Width, zones + cadre), MinimumSize.Height);
        // Enforces the new minimum on a window that is already open.
        if (Width < MinimumSize.Width) Width = MinimumSize.Width;
    }

    /// <summary>
    /// La colonne de gauche : les actions en haut, le tableau des charges,
    /// puis le bilan et le commentaire en bas. Aux Dock, le dernier contrôle
    /// ajouté se place le premier contre son bord : le commentaire touche le
    /// fond, le bilan se pose au-dessus.
    /// </summary>
    private Control ConstruireCharges()
    {
        Panel colonne = new() { Dock = DockStyle.Fill, Padding = new Padding(10) };
        _grille.Dock = DockStyle.Fill;
        _grille.AllowUserToAddRows = false;
        _grille.AllowUserToDeleteRows = false;
        _grille.AutoGenerateColumns = false;
        _grille.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        _grille.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        _grille.MultiSelect = false;
        Colonne("Charge", nameof(LigneCharge.Libelle), 180, true);
        Colonne("Type", nameof(LigneCharge.Type), 110, true);
        Colonne("Calcul", nameof(LigneCharge.Calcul), 100, true);
        Colonne("Base", nameof(LigneCharge.Base), 120, true);
        Colonne("Valeur", nameof(LigneCharge.ValeurSaisie), 90, false);
        Colonne("Montant", nameof(LigneCharge.Montant), 110, true);
        _grille.CurrentCellDirtyStateChanged += (_, _) =>
        {
            // Pushes the pending edit into the bound LigneCharge without waiting for the cell to
            // be left, so CellValueChanged fires during typing.
            if (_grille.IsCurrentCellDirty)
                _grille.CommitEdit(DataGridViewDataErrorContexts.Commit);
        };
        // Tout changement — saisie de la valeur comprise — passe par cet
        // événement : une seule voie de recalcul, les montants suivent la
        // frappe.
        _grille.CellValueChanged += (_, _) => Recalculer();
        // Valeur hors norme, ou collage dans une cellule en lecture seule :
        // l'incident est ignoré.
        _grille.DataError += (_, evenement) => evenement.ThrowException = false;

        _grille.AllowDrop = true;
        // Only a palette payload is accepted, and always as a copy, so the palette keeps its
        // entries.
        _grille.DragEnter += (_, evenement) => evenement.Effect =
            evenement.Data?.GetDataPresent(typeof(ListeChargesConfig.ChargesGlissees)) == true
                ? DragDropEffects.Copy : DragDropEffects.None;
        _grille.DragDrop += (_, evenement) =>
        {
            // Les charges glissées depuis la palette — copie, sans la bouger.
            if (evenement.Data?.GetData(typeof(ListeChargesConfig.ChargesGlissees))
                is ListeChargesConfig.ChargesGlissees deposees)
                Ajouter(deposees.Charges);
        };
        _commentaire.Dock = DockStyle.Bottom;
        _commentaire.Height = 70;
        // The grid is added first so it fills only the height left by the actions, result and
        // comment.
        colonne.Controls.Add(_grille);
        colonne.Controls.Add(ConstruireResultat());
        colonne.Controls.Add(_commentaire);
        colonne.Controls.Add(ConstruireActionsCharges());
        return colonne;
    }

    /// <summary>Une colonne du tableau, en lecture seule sauf mention contraire.</summary>
    private void Colonne(string entete, string propriete, int largeur, bool lectureSeule)
    {
        _grille.Columns.Add(new DataGridViewTextBoxColumn
        {
            HeaderText = entete,
            DataPropertyName = propriete,
            FillWeight = largeur,
            MinimumWidth = 70,
            ReadOnly = lectureSeule,
            SortMode = DataGridViewColumnSortMode.NotSortable,
            DefaultCellStyle = new DataGridViewCellStyle
            {
                Alignment = lectureSeule && propriete != nameof(LigneCharge.Montant)
                    ? DataGridViewContentAlignment.MiddleLeft
                    : DataGridViewContentAlignment.MiddleRight,
            },
        });
    }

    /// <summary>Les actions sur la charge sélectionnée : monter, descendre, retirer.</summary>
    private Control ConstruireActionsCharges()
    {
        Panel barre = new() { Dock = DockStyle.Top, Height = 44 };
        FlowLayoutPanel actions = new()
        {
            Dock = DockStyle.Fill,
            WrapContents = false,
            AutoSize = false,
        };
        void Action(string texte, Action action)
        {
            BoutonMaterial bouton = new()
            {
                Text = texte,
                Variante = VarianteBouton.Contour,
                Margin = new Padding(0, 0, 6, 0),
            };
            bouton.Click += (_, _) => action();
            actions.Controls.Add(bouton);
        }
        Action("Monter", () => Deplacer(-1));
        Action("Descendre", () => Deplacer(1));
        Action("Retirer", Retirer);
        barre.Controls.Add(actions);
        return barre;
    }

    /// <summary>
    /// Le bilan du plan, sous un titre « Résultat » : charges, rémunération,
    /// bénéfice, soit six montants sur deux rangs.
    /// </summary>
    private Control ConstruireResultat()
    {
        Carte resultat = new()
        {
            Titre = "Résultat",
            Dock = DockStyle.Bottom,
            Height = Carte.Hauteur("Résultat", 98),
        };
        TableLayoutPanel grille = new()
        {
            Dock = DockStyle.Fill,
            ColumnCount = 4,
            RowCount = 2,
        };
        void Cellule(string titre, Label valeur, int colonne, int ligne)
        {
            Label libelle = new()
            {
                Text = titre,
                Dock = DockStyle.Top,
                Height = 18,
                AutoSize = false,
                Font = Typographie.CorpsPetit,
                ForeColor = Theme.Couleurs.SurSurfaceAttenue,
                TextAlign = ContentAlignment.MiddleLeft,
            };
            valeur.Dock = DockStyle.Fill;
            valeur.AutoSize = false;
            valeur.Font = Typographie.TitrePetit;
            valeur.TextAlign = ContentAlignment.MiddleLeft;
            // L'étiquette, ajoutée en dernier, prend le haut ; le montant,
            // Fill, occupe le reste.
            Panel bloc = new() { Dock = DockStyle.Fill, Margin = new Padding(0) };
            bloc.Controls.Add(valeur);
            bloc.Controls.Add(libelle);
            grille.Controls.Add(bloc, colonne, ligne);
        }
        for (int i = 0; i < 4; i++)
            grille.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25));
        for (int i = 0; i < 2; i++)
            grille.RowStyles.Add(new RowStyle(SizeType.Absolute, 46));
        Cellule("Charges hors rémunération", _totalCharges, 0, 0);
        Cellule("Rémunération", _remuneration, 1, 0);
        Cellule("Bénéfice", _benefice, 2, 0);
        Cellule("Rémunération nette", _nette, 3, 0);
        Cellule("Soit par mois", _mensuelle, 0, 1);
        Cellule("Part du chiffre d'affaires", _taux, 1, 1);
        resultat.Controls.Add(grille);
        return resultat;
    }

    /// <summary>
    /// La palette : le catalogue des charges, posé à droite du tableau.
    /// Glisser une charge en copie la configuration enregistrée dans le plan.
    /// </summary>
    private Control ConstruirePalette()
    {
        // The spread copies the request into a list, the shape Ajouter expects.
        _palette.AjoutDemande += charges => Ajouter([.. charges]);
        // Une modification du catalogue relance le calcul.
        _palette.CatalogueModifie += (_, _) => Recalculer();
        _palette.OuvrirFiche = idCharge =>
        {
            using BusinessChargeDetailForm fiche = new(idCharge);
            return fiche.ShowDialog(this) == DialogResult.OK;
        };
        _palette.DupliquerFiche = idCharge =>
        {
            // Duplication : la fiche reprend les valeurs de la charge choisie
            // et s'enregistre comme une nouvelle charge.
            ConfigCharge? lieu = _catalogue.TrouveParId(idCharge);
            if (lieu == null) return false;
            using BusinessChargeDetailForm fiche = new BusinessChargeDetailForm(0, lieu);
            return fiche.ShowDialog(this) == DialogResult.OK;
        };
        Label titre = new()
        {
            Text = "Catalogue des charges",
            Dock = DockStyle.Top,
            Height = 26,
            Font = Typographie.TitrePetit,
            Padding = new Padding(10, 6, 0, 0),
        };
        Panel conteneur = new() { Dock = DockStyle.Fill };
        conteneur.Controls.Add(_palette);
        conteneur.Controls.Add(titre);
        return conteneur;
    }

    // ---------------------------------------------------------------
    // Chargement, mise en forme, recalculs
    // ---------------------------------------------------------------

    /// <summary>
    /// Charge les référentiels et, en modification, le plan choisi ; en
    /// création, prépare un plan vide avec les valeurs par défaut (TJM,
    /// jours travaillés) et les charges proposées par défaut.
    /// </summary>
    private void Charger()
    {
        // Duplicate codes keep their first label. Without the grouping, ToDictionary would throw
        // on a repeated code.
        _types = _parametres.Lister("CHARGE_TYPE")
            .GroupBy(parametre => parametre.Code)
            .ToDictionary(groupe => groupe.Key, groupe => groupe.First().Valeur);
        // An id that is no longer found falls back to a new plan, keeping the year and parent
        // passed to the constructor.
        _plan = _idPlan > 0
            ? _depot.TrouveParId(_idPlan) ?? NouveauPlan(_plan.Annee, _plan.IdBusinessPere)
            : NouveauPlan(_plan.Annee, _plan.IdBusinessPere);
        _libelle.Texte = _plan.Libelle;
        _annee.Texte = _plan.Annee > 0 ? _plan.Annee.ToString() : "";
        _tjm.Texte = _plan.Tjm.ToString(CultureInfo.CurrentCulture);
        _jours.Texte = _plan.NbjTravaille.ToString(CultureInfo.CurrentCulture);
        _commentaire.Texte = _plan.Commentaire;
        // Une fois l'année fixée, l'année et le libellé ne se modifient plus.
        bool verrouille = _plan.Annee > 0;
        // Templates (year 0) hide the year field. A dated plan shows it locked, and its label is
        // locked too.
        _annee.Visible = verrouille;
        _annee.LectureSeule = verrouille;
        _libelle.LectureSeule = verrouille;
        _lignes = [.. (_idPlan > 0
                ? _depot.ChargesDuPlan(_idPlan)
                : ChargesParDefaut())
            .Select(charge => new LigneCharge(charge, this))];
        Rafraichir();
    }

    /// <summary>Un plan vierge pour l'année et le plan père demandés.</summary>
    private static BusinessPlan NouveauPlan(int annee, long idPere) =>
        new()
        {
            Annee = annee,
            IdBusinessPere = idPere,
            Tjm = (decimal)Configuration.TjmParDefaut,
            NbjTravaille = 218,
        };

    /// <summary>
    /// Le jeu de charges pré-choisi à la création, tiré du catalogue dans
    /// l'ordre de la liste par défaut. Les codes absents du catalogue sont écartés.
    /// </summary>
    private List<ChargeCalcul> ChargesParDefaut()
    {
        List<ConfigCharge> catalogue = _catalogue.ListerTout();
        int ordre = 0;
        // Keeps the default list's order. Codes missing from the catalogue are dropped before
        // numbering, so the order has no gaps: three codes with the middle one missing give orders
        // 1 and 2.
        return [.. Amorcage.CodesChargesParDefaut
            .Select(code => catalogue.FirstOrDefault(charge => charge.Code == code))
            .OfType<ConfigCharge>()
            .Select(charge => Depuis(charge, ++ordre))];
    }

    /// <summary>La charge du plan issue d'une configuration du catalogue, rangée à la suite.</summary>
    private static ChargeCalcul Depuis(ConfigCharge charge, int ordre) => new()
    {
        IdConfigCharge = charge.IdConfigCharge,
        Ordre = ordre,
        ChargeType = charge.ChargeType,
        Libelle = charge.ChargeLibelle,
        CalculType = charge.TypeCalcul,
        CalculBase = charge.BaseCalcul,
        Valeur = charge.MontantCalcul,
    };

    /// <summary>Le libellé d'un code de type de charge, sinon le code lui-même.</summary>
    private string LibelleType(string code) =>
        code.Length > 0 && _types.TryGetValue(code, out string? libelle) ? libelle : code;

    /// <summary>
    /// Ajoute en fin de plan les charges choisies dans la palette, chacune
    /// comme une copie par valeur — le catalogue n'est pas relié à leur saisie.
    /// </summary>
    private void Ajouter(IReadOnlyList<ConfigCharge> charges)
    {
        // New charges are numbered after the highest existing order. Rafraichir then renumbers
        // from 1.
        int ordre = _lignes.Count == 0 ? 0 : _lignes.Max(ligne => ligne.Charge.Ordre);
        List<string> dejaPresentes = [];
        foreach (ConfigCharge charge in charges)
        {
            // Le plan ne retient une charge qu'une fois : redemandée, elle
            // est signalée et ignorée.
            if (_lignes.Any(ligne =>
                    ligne.Charge.IdConfigCharge == charge.IdConfigCharge))
            {
                dejaPresentes.Add(charge.ChargeLibelle);
                continue;
            }
            _lignes.Add(new LigneCharge(Depuis(charge, ++ordre), this));
        }
        if (dejaPresentes.Count > 0)
            Toast.Afficher(this, dejaPresentes.Count == 1
                ? $"« {dejaPresentes[0]} » est déjà dans ce plan."
                : $"{dejaPresentes.Count} charges étaient déjà dans ce plan.");
        Rafraichir();
    }

    /// <summary>Retire du plan la charge sélectionnée dans le tableau.</summary>
    private void Retirer()
    {
        if (_grille.CurrentRow?.DataBoundItem is not LigneCharge charge) return;
        _lignes.Remove(charge);
        Renumeroter();
        Rafraichir();
    }

    /// <summary>Déplace la charge sélectionnée d'un rang ; sans effet hors des bornes.</summary>
    private void Deplacer(int pas)
    {
        if (_grille.CurrentRow?.DataBoundItem is not LigneCharge charge) return;
        int index = _lignes.IndexOf(charge);
        int cible = index + pas;
        if (cible < 0 || cible >= _lignes.Count) return;
        _lignes.RemoveAt(index);
        _lignes.Insert(cible, charge);
        Renumeroter();
        Rafraichir();
        // Rafraichir restored the old row. The selection follows the moved charge so that repeated
        // clicks keep moving it.
        _grille.CurrentCell = _grille.Rows[cible].Cells[0];
    }

    /// <summary>Réécrit l'ordre des charges d'après leur position dans le tableau, à partir d'1.</summary>
    private void Renumeroter()
    {
        int rang = 0;
        foreach (LigneCharge ligne in _lignes) ligne.Charge.Ordre = ++rang;
    }

    /// <summary>
    /// Recopie l'état des charges vers le tableau : l'ordre, la sélection
    /// (perdue par le réaffichage), puis montants et résultat.
    /// </summary>
    private void Rafraichir()
    {
        Renumeroter();
        // Without a current row, selection restarts at the first row. A rank past the end, for
        // example after removing the last line, is skipped below.
        int rang = _grille.CurrentRow?.Index ?? 0;
        // Recharger la source efface la sélection, donc la position « ligne
        // courante » : on mémorise le rang, on repose la sélection ensuite —
        // les actions Monter/Descendre en dépendent. La remise à null force
        // la grille à relire la liste.
        _grille.DataSource = null;
        _grille.DataSource = _lignes;
        if (rang >= 0 && rang < _grille.Rows.Count)
            _grille.CurrentCell = _grille.Rows[rang].Cells[0];
        Recalculer();
    }

    /// <summary>
    /// Chiffre d'affaires, montants et résultat, tous recopiés des calculs de
    /// <see cref="CalculBusinessPlan"/>.
    /// </summary>
    private void Recalculer()
    {
        decimal tjm = Outils.Nombre(_tjm.Texte);
        // The day count is truncated to an integer: 218.7 gives 218.
        int jours = (int)Outils.Nombre(_jours.Texte);
        List<ChargeCalcul> charges = [.. _lignes.Select(ligne => ligne.Charge)];
        ResultatBusinessPlan resultat = CalculBusinessPlan.Resultat(tjm, jours, charges);
        _chiffreAffaires.Texte = Montant(resultat.ChiffreAffaires);
        foreach (LigneCharge ligne in _lignes)
        {
            // Each amount receives the whole list, since a rate charge can be based on another
            // charge type.
            ligne.Montant = Montant(CalculBusinessPlan.Montant(ligne.Charge, tjm, jours, charges));
        }
        // LigneCharge raises no change notification, so the grid shows the new Montant values only
        // once it repaints.
        _grille.Refresh();
        _totalCharges.Text = Montant(resultat.TotalCharges);
        _remuneration.Text = Montant(resultat.Remuneration);
        _benefice.Text = Montant(resultat.Benefice);
        _nette.Text = Montant(resultat.RemunerationNette);
        _mensuelle.Text = Montant(resultat.RemunerationMensuelle);
        _taux.Text = resultat.Taux.ToString("N1") + " %";
        // A negative profit is shown in the error colour.
        _benefice.ForeColor = resultat.Benefice < 0 ? Theme.Couleurs.Erreur : Theme.Couleurs.SurSurface;
    }

    private static string Montant(decimal valeur) =>
        valeur.ToString("N2") + " " + Configuration.Devise;

    // ---------------------------------------------------------------
    // Enregistrement
    // ---------------------------------------------------------------

    /// <summary>
    /// Valide l'en-tête, enregistre le plan puis son détail de charges dans
    /// l'ordre affiché, et retient l'identifiant obtenu. Le chiffre d'affaires
    /// est recalculé depuis le TJM et les jours travaillés.
    /// </summary>
    private bool Enregistrer()
    {
        // Tout — création comprise — se fait à l'enregistrement : une saisie
        // abandonnée ne laisse rien en base.
        BusinessPlan plan = new()
        {
            IdBusinessPlan = _plan.IdBusinessPlan,
            Libelle = _libelle.Texte.Trim(),
            Annee = (int)Outils.Nombre(_annee.Texte),
            IdBusinessPere = _plan.IdBusinessPere,
            Tjm = Outils.Nombre(_tjm.Texte),
            NbjTravaille = (int)Outils.Nombre(_jours.Texte),
            Commentaire = _commentaire.Texte,
            CreationDh = _plan.CreationDh,
        };
        // The turnover is recomputed from the entered TJM and days, not read back from the
        // displayed field.
        plan.ChiffreAff = CalculBusinessPlan.ChiffreAffaires(plan.Tjm, plan.NbjTravaille);
        string erreur = plan.Valider();
        // An empty message means the plan is valid.
        if (erreur.Length > 0)
        {
            MessageBox.Show(erreur, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            _libelle.Focus();
            return false;
        }
        // The plan is written before its charges, which are keyed by plan.IdBusinessPlan as it
        // stands after that save.
        _depot.Enregistrer(plan);
        _depot.EnregistrerCharges(plan.IdBusinessPlan, [.. _lignes.Select(ligne => ligne.Charge)]);
        // Keeps the saved plan so that a further Appliquer updates the same record with the same
        // creation date.
        _plan = plan;
        IdPlanEnregistre = plan.IdBusinessPlan;
        return true;
    }
}

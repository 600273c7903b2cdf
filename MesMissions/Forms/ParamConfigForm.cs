using MesMissions.Data;
using MesMissions.Models;
using MesMissions.Ui;
using MesMissions.Ui.Controls;
using System.ComponentModel;

namespace MesMissions.Forms;

/// <summary>
/// Écran unique de gestion d'une table de paramètres : liste, ajout,
/// modification et suppression. Paramétré par le type stocké en base,
/// de sorte que chaque table dispose du même écran sans duplication de
/// code. Le menu Paramétrage l'ouvre en mode autonome ; les listes
/// déroulantes du reste de l'application l'ouvrent via « Configurer… »,
/// puis se rechargent.
/// </summary>
public class ParamConfigForm : Form
{
    /// <summary>
    /// Passed to ChampTexte.LongueurMax in both dialogues, so the limit applies when an entry is
    /// created and when it is edited.
    /// </summary>
    private const int LongueurMaxCode = 20;
    private const int LongueurMaxValeur = 100;

    private readonly ParametreRepository _depot = new();
    private readonly DataGridView _grille = new();
    private readonly Label _resume = new();
    private readonly string _type;

    /// <summary>Type de paramètre géré par cet écran.</summary>
    public string TypeParam => _type;

    public ParamConfigForm(string type, string titre)
    {
        _type = type;
        Text = titre;
        Width = 680;
        Height = 560;
        MinimumSize = new Size(520, 420);
        StartPosition = FormStartPosition.CenterParent;

        // Docked controls are laid out from the last one added back to the first. The Fill grid is
        // added first, so the toolbar and status bar take their edges and the grid gets the space
        // that remains. Adding the grid last would let the bars overlap it.
        Controls.Add(ConstruireGrille());
        Controls.Add(ConstruireBarreOutils());
        Controls.Add(ConstruireBarreEtat());
        Theme.Appliquer(this);

        // The first load runs on Load rather than in the constructor. The repository is only read
        // once the form is being shown.
        Load += (_, _) => Recharger();
    }

    /// <summary>
    /// Barre d'outils : on y gère les entrées elles-mêmes et on ferme l'écran.
    /// Le bouton Fermer est marqué comme bouton d'annulation pour que Échap
    /// referme l'écran au clavier.
    /// </summary>
    private Control ConstruireBarreOutils()
    {
        var barre = new Panel
        {
            Dock = DockStyle.Top,
            Height = 64,
            Padding = new Padding(10, 10, 10, 0),
        };

        var gauche = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            AutoSize = true,
            WrapContents = false,
        };
        var nouveau = new BoutonMaterial { Text = "Nouveau", Variante = VarianteBouton.Rempli };
        var modifier = new BoutonMaterial { Text = "Modifier", Variante = VarianteBouton.Teinte };
        var supprimer = new BoutonMaterial { Text = "Supprimer", Variante = VarianteBouton.Contour };
        nouveau.Click += (_, _) => Creer();
        modifier.Click += (_, _) => Modifier(Selection());
        supprimer.Click += (_, _) => Supprimer(Selection());
        gauche.Controls.AddRange([nouveau, modifier, supprimer]);

        var fermer = BoutonsEcran.Fermer(this);
        CancelButton = fermer;
        var droite = new FlowLayoutPanel
        {
            Dock = DockStyle.Right,
            AutoSize = true,
        };
        droite.Controls.Add(fermer);

        // Same docking rule: the right-hand panel claims its edge, and the left-hand panel fills
        // what remains.
        barre.Controls.Add(gauche);
        barre.Controls.Add(droite);
        return barre;
    }

    /// <summary>Grille des entrées du type courant, en lecture seule.</summary>
    private Control ConstruireGrille()
    {
        var cadre = new Panel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(10),
        };

        _grille.Dock = DockStyle.Fill;
        _grille.ReadOnly = true;
        _grille.AllowUserToAddRows = false;
        _grille.AllowUserToDeleteRows = false;
        _grille.MultiSelect = false;
        _grille.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        // Without this, binding LigneParam would add a column for each public property, including
        // Parametre and NbUtilisations.
        _grille.AutoGenerateColumns = false;
        _grille.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        Colonne("Code", nameof(Parametre.Code), 28);
        Colonne("Valeur affichée", nameof(Parametre.Valeur), 56);
        // Nombre de fiches qui référencent chaque entrée : signale, à l'usage,
        // les entrées devenues inutiles. Absente pour les tables dont
        // l'utilisation n'est pas connue.
        if (ParametreRepository.UtilisationConnue(_type))
        {
            // This property name must match LigneParam.Utilisation, which is written as a literal
            // here rather than with nameof. Recharger uses the same UtilisationConnue test for its
            // unused count.
            Colonne("Utilisation", "Utilisation", 16).DefaultCellStyle.Alignment =
                DataGridViewContentAlignment.MiddleCenter;
        }

        _grille.CellDoubleClick += (_, e) =>
        {
            // A double-click on the column header gives RowIndex -1 and is ignored.
            if (e.RowIndex >= 0) Modifier(Selection());
        };
        _grille.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Delete)
            {
                Supprimer(Selection());
                // Marks the key as handled, so the grid does no further processing of Delete.
                e.Handled = true;
            }
        };

        cadre.Controls.Add(_grille);
        return cadre;
    }

    private DataGridViewColumn Colonne(string entete, string propriete, int poids)
    {
        var colonne = new DataGridViewTextBoxColumn
        {
            HeaderText = entete,
            DataPropertyName = propriete,
            FillWeight = poids,
            // Le tri par en-tête est désactivé.
            SortMode = DataGridViewColumnSortMode.NotSortable,
        };
        _grille.Columns.Add(colonne);
        return colonne;
    }

    /// <summary>Nombre d'entrées, bas de l'écran (statut d'un simple Label).</summary>
    private Control ConstruireBarreEtat()
    {
        var barre = new Panel { Dock = DockStyle.Bottom, Height = 40 };
        _resume.Dock = DockStyle.Fill;
        _resume.AutoSize = false;
        _resume.Padding = new Padding(10, 0, 0, 0);
        _resume.TextAlign = ContentAlignment.MiddleLeft;
        barre.Controls.Add(_resume);
        return barre;
    }

    /// <summary>
    /// Recharge la grille depuis le dépôt, en retrouvant la ligne désignée.
    /// Sans désignation, on retrouve l'entrée actuellement sélectionnée.
    /// </summary>
    private void Recharger(string codeASelectionner = "")
    {
        // The current code must be read before DataSource is replaced, because rebinding changes
        // the current row.
        if (codeASelectionner.Length == 0)
        {
            codeASelectionner = Selection()?.Code ?? "";
        }

        // A code that no record references is absent from the counts, so GetValueOrDefault gives 0
        // and the cell shows "—".
        var utilisations = _depot.CompterUtilisations(_type);
        // Case-insensitive order, so "abc" and "ABD" sort next to each other.
        var lignes = _depot.Lister(_type)
            .OrderBy(parametre => parametre.Code, StringComparer.CurrentCultureIgnoreCase)
            .Select(parametre => new LigneParam(
                parametre,
                utilisations.GetValueOrDefault(parametre.Code)))
            .ToList();
        _grille.DataSource = lignes;

        _resume.ForeColor = Theme.Couleurs.SurSurfaceAttenue;
        // Example: 3 entries, one of them unused, gives "3 entrées — 1 non utilisée".
        _resume.Text = lignes.Count switch
        {
            0 => "Aucune entrée. Utilisez « Nouveau » pour en créer une.",
            1 => "1 entrée",
            var n => $"{n} entrées",
        };
        // Entrées sans aucune fiche : candidates à la suppression par
        // l'utilisateur.
        if (ParametreRepository.UtilisationConnue(_type) && lignes.Count > 0)
        {
            var inutilisees = lignes.Count(ligne => ligne.NbUtilisations == 0);
            _resume.Text += inutilisees switch
            {
                0 => " — toutes utilisées",
                1 => " — 1 non utilisée",
                var n => $" — {n} non utilisées",
            };
        }

        // If the code is no longer in the list, for instance after a delete, no row is explicitly
        // selected.
        Selectionner(codeASelectionner);
    }

    private void Selectionner(string code)
    {
        foreach (DataGridViewRow row in _grille.Rows)
        {
            // The match is exact and case-sensitive, unlike CodeExiste.
            if (row.DataBoundItem is LigneParam ligne && ligne.Code == code)
            {
                row.Selected = true;
                // Setting Selected alone does not move CurrentRow. Selection reads CurrentRow, so
                // CurrentCell is moved as well.
                _grille.CurrentCell = row.Cells[0];
                break;
            }
        }
    }

    /// <summary>Entrée sélectionnée, ou null s'il n'y en a pas.</summary>
    private Parametre? Selection() =>
        (_grille.CurrentRow?.DataBoundItem as LigneParam)?.Parametre;

    private void Creer()
    {
        // Le code de recherche (clé) doit être unique pour la table.
        using var dialogue = new ParamDetailForm(
            "Nouvelle entrée",
            "",
            "",
            LongueurMaxCode,
            LongueurMaxValeur,
            validation: (code, _) => CodeExiste(code) ? "Ce code existe déjà." : "");
        if (dialogue.ShowDialog(this) != DialogResult.OK) return;

        // dialogue.Code is already trimmed. Reloading with it selects the new entry.
        _depot.Ecrire(_type, dialogue.Code, dialogue.Valeur);
        Recharger(dialogue.Code);
    }

    private void Modifier(Parametre? selection)
    {
        if (selection is null)
        {
            MessageBox.Show("Sélectionnez une entrée.", Text,
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // No duplicate check is needed here, because the code cannot be changed in this mode.
        using var dialogue = new ParamDetailForm(
            "Modifier l'entrée",
            selection.Code,
            selection.Valeur,
            LongueurMaxCode,
            LongueurMaxValeur,
            codeModifiable: false);
        if (dialogue.ShowDialog(this) != DialogResult.OK) return;

        // The original code is written, not the dialogue's, since the code field is read-only
        // here.
        _depot.Ecrire(_type, selection.Code, dialogue.Valeur);
        Recharger(selection.Code);
    }

    private void Supprimer(Parametre? selection)
    {
        if (selection is null)
        {
            MessageBox.Show("Sélectionnez une entrée.", Text,
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        if (MessageBox.Show(
                $"Confirmez-vous la suppression de l'entrée « {selection.Valeur} » ?\n\n" +
                $"Les fiches qui utilisent ce code afficheront alors le code brut.",
                Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
        {
            return;
        }

        // The delete goes by IdParam, not by code. Reloading then looks for the deleted entry's
        // code, which is gone.
        _depot.SupprimerParId(selection.IdParam);
        Recharger();
    }

    /// <summary>
    /// This re-reads the table on each validation attempt. The comparison ignores case, so "ABC" is
    /// refused when "abc" already exists.
    /// </summary>
    private bool CodeExiste(string code) =>
        _depot.Lister(_type).Any(p => string.Equals(p.Code, code, StringComparison.OrdinalIgnoreCase));

    /// <summary>Ligne de la grille : l'entrée et son nombre d'utilisations.</summary>
    private sealed class LigneParam(Parametre parametre, int nbUtilisations)
    {
        public Parametre Parametre { get; } = parametre;
        public string Code => Parametre.Code;
        public string Valeur => Parametre.Valeur;
        public int NbUtilisations { get; } = nbUtilisations;

        // « — » plutôt que 0 : plus lisible qu'une rangée de zéros.
        public string Utilisation => NbUtilisations == 0
            ? "—"
            : NbUtilisations.ToString(System.Globalization.CultureInfo.CurrentCulture);
    }
}

/// <summary>
/// Détail d'une entrée de paramétrage : code et valeur affichée. Le code est
/// unique dans sa table (contrôle effectué par l'appelant) et n'est
/// modifiable qu'à la création — changer un code existant dissocierait les
/// fiches qui l'utilisent.
/// </summary>
public sealed class ParamDetailForm : Form
{
    private readonly Func<string, string, string>? _validation;
    private readonly bool _codeModifiable;

    private readonly ChampTexte _code = new() { Libelle = "Code" };
    private readonly ChampTexte _valeur = new() { Libelle = "Valeur affichée" };

    public string Code { get; private set; } = "";
    public string Valeur { get; private set; } = "";

    public ParamDetailForm(
        string titre,
        string code,
        string valeur,
        int longueurMaxCode,
        int longueurMaxValeur,
        bool codeModifiable = true,
        Func<string, string, string>? validation = null)
    {
        _codeModifiable = codeModifiable;
        _validation = validation;

        Text = titre;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false;
        MaximizeBox = false;
        ClientSize = new Size(480, 250);

        _code.Texte = code;
        _code.LongueurMax = longueurMaxCode;
        _code.LectureSeule = !codeModifiable;
        _valeur.Texte = valeur;
        _valeur.LongueurMax = longueurMaxValeur;

        Controls.Add(ConstruireCorps());
        Controls.Add(ConstruireBarreActions());
        Theme.Appliquer(this);
        // Focus is set on Shown because a focus call before the form is displayed has no effect.
        // In edit mode the read-only code field is skipped.
        Shown += (_, _) => (codeModifiable ? _code : _valeur).Focus();
    }

    /// <summary>Corps du dialogue : les deux champs, dans leur ordre de saisie.</summary>
    private Control ConstruireCorps()
    {
        // Champs ancrés en haut : le dernier ajouté s'affiche au-dessus,
        // d'où l'ajout en ordre inverse (le code apparaît en premier).
        _valeur.Dock = DockStyle.Top;
        _valeur.Height = 50;
        _valeur.Margin = new Padding(0, 10, 0, 0);
        _code.Dock = DockStyle.Top;
        _code.Height = 50;

        var cadre = new Panel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(10, 10, 10, 0),
        };
        cadre.Controls.Add(_valeur);
        // This spacer creates the 10-pixel gap between the two fields.
        cadre.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 10 });
        cadre.Controls.Add(_code);
        return cadre;
    }

    private Control ConstruireBarreActions()
    {
        var valider = new BoutonMaterial { Text = "Valider", Variante = VarianteBouton.Rempli };
        valider.Click += (_, _) => Valider();
        return BoutonsEcran.BarreFiche(this, valider);
    }

    private void Valider()
    {
        // Text is trimmed, so a field holding only spaces counts as empty.
        var code = _code.Texte.Trim();
        var valeur = _valeur.Texte.Trim();

        // Checks run in order: code, then value, then the caller's rule. The caller's rule is
        // reached only when both fields are non-empty. A missing validator, or a null result from
        // one, becomes "", which means accepted.
        var raison = code.Length == 0
            ? "Le code est obligatoire."
            : valeur.Length == 0
                ? "La valeur est obligatoire."
                : _validation?.Invoke(code, valeur) ?? "";

        if (raison.Length > 0)
        {
            MessageBox.Show(raison, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            (_codeModifiable ? _code : _valeur).Focus();
            return;
        }

        // Code and Valeur are filled only on success; after a cancel they stay "".
        Code = code;
        Valeur = valeur;
        DialogResult = DialogResult.OK;
        Close();
    }
}

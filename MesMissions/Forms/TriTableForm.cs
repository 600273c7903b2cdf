/*
 * Dialog for choosing up to three sort levels on a table, each a column plus a direction. The
 * constructor builds the level rows and the button bar, then Charger fills them from the current
 * sort without raising selection events. Each column change runs VerifierDoublon for its level.
 * Valider turns the non-empty levels into Niveaux, copies the checkbox into Garder and closes with
 * OK. Annuler closes without setting them, so Niveaux stays empty and Garder stays false.
 */
using MesMissions.Ui;
using MesMissions.Ui.Controls;

namespace MesMissions.Forms;

/// <summary>
/// Tri jusqu'à 3 niveaux, une colonne ne pouvant servir qu'à un seul niveau. Retient la sélection par table
/// (<see cref="Garder"/>) pour que la vue reste inchangée au prochain passage.
/// </summary>
public sealed class TriTableForm : Form
{
    private const int NbNiveaux = 3;

    readonly IReadOnlyList<(string Code, string Libelle)> _colonnes;
    /// <summary>
    /// Index i in _colonne and _sens is sort level i + 1.
    /// </summary>
    readonly ChampListe[] _colonne = new ChampListe[NbNiveaux];
    readonly SelecteurSegmente[] _sens = new SelecteurSegmente[NbNiveaux];
    readonly CheckBox _conserver = new() { Text = "Conserver ce tri pour cette table", AutoSize = true };

    /// <summary>
    /// This stays empty unless Valider runs, so callers should read it only after an OK result.
    /// </summary>
    public List<NiveauTri> Niveaux { get; private set; } = [];

    public TriTableForm(
        IReadOnlyList<(string Code, string Libelle)> colonnes,
        IReadOnlyList<NiveauTri> triCourant,
        bool garder)
    {
        _colonnes = colonnes;

        Text = "Tri du tableau";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false;
        MaximizeBox = false;
        ClientSize = new Size(516, 300);

        // The Fill body is added before the bottom bar so that the bar is docked first and the
        // body takes the remaining space.
        Controls.Add(ConstruireCorps());
        Controls.Add(ConstruireBarreActions());

        Theme.Appliquer(this);
        Charger(triCourant, garder);
    }

    public bool Garder { get; private set; }

    Control ConstruireCorps()
    {
        var corps = new Panel { Dock = DockStyle.Fill, Padding = new Padding(10, 10, 10, 0) };

        // "-" is the code for "no column". Charger, VerifierDoublon, Reinitialiser and Valider all
        // test for it.
        var colonnesCombo = new List<ElementCombo> { new("-", "<Aucun>") };
        colonnesCombo.AddRange(_colonnes.Select(colonne => new ElementCombo(colonne.Code, colonne.Libelle)));

        var niveaux = new List<Control>();
        for (var i = 0; i < NbNiveaux; i++)
        {
            var niveau = new Panel { Dock = DockStyle.Top, Height = 60 };

            var choix = new ChampListe { Libelle = $"Tri {i + 1}" };
            choix.SetBounds(0, 0, 300, 50);
            choix.Definir(colonnesCombo);
            // This copy gives each handler its own level index. Capturing the shared loop variable
            // i would make every handler see 3.
            var index = i;
            choix.SelectionModifiee += (_, _) => VerifierDoublon(index);

            var sens = new SelecteurSegmente();
            // Index 0 means ascending and 1 descending, as Charger and Valider expect.
            sens.Definir(["Croissant", "Décroissant"]);
            sens.SetBounds(316, 16, 180, 34);

            _colonne[i] = choix;
            _sens[i] = sens;
            niveau.Controls.AddRange([choix, sens]);
            niveaux.Add(niveau);
        }

        var pied = new Panel { Dock = DockStyle.Top, Height = 34 };
        _conserver.Location = new Point(0, 0);
        pied.Controls.Add(_conserver);
        niveaux.Add(pied);

        // Top-docked panels stack from the last added, so reversing puts level 1 at the top and
        // the checkbox row below level 3.
        niveaux.Reverse();
        corps.Controls.AddRange(niveaux.ToArray());
        return corps;
    }

    Control ConstruireBarreActions()
    {
        var barre = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            Height = 64,
            FlowDirection = FlowDirection.RightToLeft,
            Padding = new Padding(10),
        };
        var valider = new BoutonMaterial { Text = "Valider", Variante = VarianteBouton.Rempli };
        var annuler = new BoutonMaterial { Text = "Annuler", Variante = VarianteBouton.Contour };
        var reinitialiser = new BoutonMaterial { Text = "Réinitialiser", Variante = VarianteBouton.Contour };

        valider.Click += (_, _) => Valider();
        annuler.Click += (_, _) => Close();
        reinitialiser.Click += (_, _) => Reinitialiser();

        barre.Controls.Add(valider);
        barre.Controls.Add(annuler);
        barre.Controls.Add(reinitialiser);

        // Enter triggers Valider and Escape triggers Annuler.
        AcceptButton = valider;
        CancelButton = annuler;
        return barre;
    }

    void Charger(IReadOnlyList<NiveauTri> triCourant, bool garder)
    {
        for (var i = 0; i < NbNiveaux; i++)
        {
            // A current level whose key is not among the columns falls back to "-". Levels beyond
            // the third are ignored.
            if (i < triCourant.Count && _colonnes.Any(colonne => colonne.Code == triCourant[i].Cle))
            {
                // Selecting without events keeps VerifierDoublon from running while the form
                // loads.
                _colonne[i].SelectionnerSansEvenement(triCourant[i].Cle);
                _sens[i].SelectionnerSansEvenement(triCourant[i].Ascendant ? 0 : 1);
            }
            else
            {
                _colonne[i].SelectionnerSansEvenement("-");
                _sens[i].SelectionnerSansEvenement(0);
            }
        }
        _conserver.Checked = garder;
    }

    /// <summary>
    /// Only the level just changed is reset. For example, if level 1 already uses X and X is chosen
    /// at level 3, a message appears and level 3 goes back to "-".
    /// </summary>
    void VerifierDoublon(int index)
    {
        var colonne = _colonne[index].Code;
        if (colonne == "-")
            return;

        for (var i = 0; i < NbNiveaux; i++)
        {
            if (i != index && _colonne[i].Code == colonne)
            {
                MessageBox.Show("Colonne déjà utilisée !", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                // The reset is done without events so the check does not run again.
                _colonne[index].SelectionnerSansEvenement("-");
                break;
            }
        }
    }

    /// <summary>
    /// The "keep this sort" checkbox is left unchanged.
    /// </summary>
    void Reinitialiser()
    {
        for (var i = 0; i < NbNiveaux; i++)
        {
            _colonne[i].SelectionnerSansEvenement("-");
            _sens[i].SelectionnerSansEvenement(0);
        }
    }

    void Valider()
    {
        // Empty levels are skipped, so gaps close up. With levels 1 and 3 set, Niveaux holds two
        // entries.
        var niveaux = new List<NiveauTri>();
        for (var i = 0; i < NbNiveaux; i++)
        {
            var colonne = _colonne[i].Code;
            if (colonne != "-")
                niveaux.Add(new NiveauTri(colonne, _sens[i].IndexSelectionne == 0));
        }

        Niveaux = niveaux;
        Garder = _conserver.Checked;
        DialogResult = DialogResult.OK;
        Close();
    }
}

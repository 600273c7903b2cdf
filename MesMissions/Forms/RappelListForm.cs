/*
 * Shows reminders in a read-only grid that can be limited to those not yet displayed, with actions
 * to create, edit and delete them through a detail dialog and the repository. Recharger fetches
 * reminders, wraps each one in a LigneRappel display row and passes the list to Afficher, which
 * has the sort manager order it, binds the result and updates the status line. The sort manager is
 * built after the grid columns exist and loads its settings on Load before the first Recharger, so
 * the first display already uses it. Refresh, reset, delete and an accepted dialog all go through
 * Recharger, which tries to keep the current selection by reminder id.
 */
using MesMissions.Core;
using MesMissions.Data;
using MesMissions.Ui;
using MesMissions.Ui.Controls;

namespace MesMissions.Forms;

public class RappelListForm : Form
{
    /// <summary>
    /// Passed as the table key to both the column-layout tracker and the sort manager.
    /// </summary>
    private const string TableRappel = "TABLE_RAPPEL";

    private readonly RappelRepository _depot = new();
    private readonly ParametreRepository _parametres = new();

    private readonly CheckBox _nonAffichesSeulement = new()
    {
        Text = "Alerte non affichée seulement", AutoSize = true, Checked = true,
    };
    private readonly DataGridView _grille = new();
    private readonly Label _resume = new();

    /// <summary>
    /// Unsorted rows from the last load. Afficher re-sorts them on every call, and the summary
    /// counts come from this list.
    /// </summary>
    private List<LigneRappel> _lignes = [];
    /// <summary>
    /// Assigned in the constructor once the grid has its columns. The handlers that use it only run
    /// after construction.
    /// </summary>
    private GestionnaireTri<LigneRappel> _tri = null!;

    public RappelListForm()
    {
        Text = "Liste des rappels";
        Width = 1280;
        Height = 760;
        MinimumSize = new Size(920, 520);
        StartPosition = FormStartPosition.CenterParent;

        // The Fill panel is added first so WinForms docks it last, after the top toolbar and
        // bottom status bar have taken their space.
        Controls.Add(ConstruireListe());
        Controls.Add(ConstruireBarreOutils());
        Controls.Add(ConstruireBarreEtat());
        Theme.Appliquer(this);

        MemoireColonnes.Suivre(_grille, TableRappel);

        _tri = new GestionnaireTri<LigneRappel>(_grille, ClesTri, TableRappel,
            new NiveauTri(nameof(LigneRappel.DateHeure), false), _parametres);
        // A sort change only rebinds the rows already loaded. It does not query the repository
        // again.
        _tri.TriModifie += Afficher;

        // Charger runs before Recharger so the first binding uses the loaded sort settings.
        Load += (_, _) => { _tri.Charger(); Recharger(); };
    }

    // -------------------------------------------------------------
    //  Barre d'outils : deux rangées
    // -------------------------------------------------------------

    private Control ConstruireBarreOutils()
    {
        Panel panel = new() { Dock = DockStyle.Top, Height = 130, Padding = new Padding(10, 10, 10, 0) };

        Panel ligne1 = new() { Dock = DockStyle.Top, Height = 60 };
        // No handler reloads when this box changes. The filter only takes effect through
        // Rafraîchir or Réinitialiser.
        _nonAffichesSeulement.Location = new Point(0, 24);

        BoutonMaterial reinitialiser = new()
            { Text = "Réinitialiser", Variante = VarianteBouton.Contour, Location = new Point(280, 18) };
        reinitialiser.Click += (_, _) => Reinitialiser();

        BoutonMaterial rafraichir = new()
            { Text = "Rafraîchir", Variante = VarianteBouton.Contour, Location = new Point(420, 18) };
        rafraichir.Click += (_, _) => Recharger();

        ligne1.Controls.AddRange(new Control[] { _nonAffichesSeulement, reinitialiser, rafraichir });
        BoutonsEcran.AjouterADroite(ligne1, this, 18);

        FlowLayoutPanel ligne2 = new() { Dock = DockStyle.Top, Height = 56 };
        BoutonMaterial nouveau = Bouton("Nouveau", VarianteBouton.Rempli);
        // Id 0 is passed for a new reminder. Existing rows use their own IdRappel.
        nouveau.Click += (_, _) => OuvrirRappel(0);
        BoutonMaterial modifier = Bouton("Modifier", VarianteBouton.Teinte);
        modifier.Click += (_, _) => ModifierSelection();
        BoutonMaterial supprimer = Bouton("Supprimer", VarianteBouton.Contour);
        supprimer.Click += (_, _) => SupprimerSelection();
        BoutonMaterial trier = Bouton("Tri", VarianteBouton.Contour);
        trier.Click += (_, _) => _tri.OuvrirPopup(this);
        ligne2.Controls.AddRange(new Control[] { nouveau, modifier, supprimer, trier });

        // With Top docking the later-added control sits higher, so ligne1 ends up above ligne2.
        panel.Controls.Add(ligne2);
        panel.Controls.Add(ligne1);
        return panel;
    }

    private static BoutonMaterial Bouton(string texte, VarianteBouton variante) => new()
    {
        Text = texte, Variante = variante, Margin = new Padding(0, 0, 10, 0),
    };

    // -------------------------------------------------------------
    //  Liste
    // -------------------------------------------------------------

    private Control ConstruireListe()
    {
        Panel panel = new() { Dock = DockStyle.Fill, Padding = new Padding(10) };
        _grille.Dock = DockStyle.Fill;
        _grille.ReadOnly = true;
        _grille.AllowUserToAddRows = false;
        _grille.AllowUserToDeleteRows = false;
        _grille.MultiSelect = false;
        _grille.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        // Columns are declared by hand so binding does not add columns for helper properties such
        // as EcheanceValeur or Depassee.
        _grille.AutoGenerateColumns = false;
        _grille.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;

        Colonne("Date/Heure", nameof(LigneRappel.DateHeure), 13);
        Colonne("Délai d'alerte", nameof(LigneRappel.Delai), 12);
        Colonne("Alerte le", nameof(LigneRappel.AlerteLe), 13);
        Colonne("Liaison", nameof(LigneRappel.Liaison), 24);
        Colonne("Message", nameof(LigneRappel.Message), 22);
        Colonne("Type", nameof(LigneRappel.TypeLibelle), 16);
        Colonne("Déjà affiché", nameof(LigneRappel.DejaAfficheLibelle), 10);

        // A negative row index means the header was double-clicked, which is ignored.
        _grille.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) ModifierSelection(); };
        _grille.CellFormatting += (_, e) =>
        {
            // Only data cells of the "Alerte le" column are restyled.
            if (e.RowIndex < 0 || _grille.Columns[e.ColumnIndex].DataPropertyName != nameof(LigneRappel.AlerteLe))
                return;

            if (_grille.Rows[e.RowIndex].DataBoundItem is not LigneRappel ligne || !ligne.Depassee)
                return;

            e.CellStyle.BackColor = Theme.Couleurs.ConteneurErreur;
            e.CellStyle.ForeColor = Palette.TexteLisible(Theme.Couleurs.ConteneurErreur);
            // The selection colours match the error colours so an overdue alert stays highlighted
            // while its row is selected.
            e.CellStyle.SelectionBackColor = e.CellStyle.BackColor;
            e.CellStyle.SelectionForeColor = e.CellStyle.ForeColor;
        };

        panel.Controls.Add(_grille);
        return panel;
    }

    private void Colonne(string entete, string propriete, int poids)
    {
        _grille.Columns.Add(new DataGridViewTextBoxColumn
        {
            HeaderText = entete,
            DataPropertyName = propriete,
            FillWeight = poids,
            SortMode = DataGridViewColumnSortMode.Programmatic,
        });
    }

    // -------------------------------------------------------------
    //  Barre d'état
    // -------------------------------------------------------------

    private Control ConstruireBarreEtat()
    {
        _resume.Dock = DockStyle.Bottom;
        _resume.Height = 34;
        _resume.AutoSize = false;
        _resume.Padding = new Padding(10, 10, 0, 0);
        return _resume;
    }

    // -------------------------------------------------------------
    //  Chargement
    // -------------------------------------------------------------

    private void Reinitialiser()
    {
        _nonAffichesSeulement.Checked = true;
        Recharger();
    }

    private void Recharger()
    {
        // The id is read before rebinding replaces the rows. It becomes 0 when nothing is
        // selected, which normally leads Selectionner to its first-row fallback.
        long idSelectionne = RappelSelectionne()?.IdRappel ?? 0;
        _lignes = _depot.Lister(_nonAffichesSeulement.Checked).Select(rappel => new LigneRappel(rappel)).ToList();
        Afficher();
        Selectionner(idSelectionne);
    }

    private void Afficher()
    {
        _grille.DataSource = _tri.Appliquer(_lignes);
        // For example, three rows with one overdue give "3 rappels — 1 alerte à échéance" in the
        // error colour.
        int depassees = _lignes.Count(ligne => ligne.Depassee);

        _resume.Text = _lignes.Count switch { 0 => "Aucun rappel", 1 => "1 rappel", _ => $"{_lignes.Count} rappels" };
        if (depassees > 0)
            _resume.Text += depassees == 1 ? " — 1 alerte à échéance" : $" — {depassees} alertes à échéance";
        _resume.ForeColor = depassees > 0 ? Theme.Couleurs.Erreur : Theme.Couleurs.SurSurfaceAttenue;
    }

    private void Selectionner(long idRappel)
    {
        // An empty grid has no Rows[0] to fall back on.
        if (_grille.Rows.Count == 0)
            return;

        foreach (DataGridViewRow row in _grille.Rows)
        {
            if (row.DataBoundItem is LigneRappel ligne && ligne.IdRappel == idRappel)
            {
                _grille.CurrentCell = row.Cells[0];
                return;
            }
        }
        // No row matches the id, for example after a deletion or filtering, so the first row is
        // selected.
        _grille.CurrentCell = _grille.Rows[0].Cells[0];
    }

    private LigneRappel? RappelSelectionne() => _grille.CurrentRow?.DataBoundItem as LigneRappel;

    private void ModifierSelection()
    {
        if (RappelSelectionne() is not { } ligne)
        {
            MessageBox.Show("Aucun rappel sélectionné.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        OuvrirRappel(ligne.IdRappel);
    }

    private void OuvrirRappel(long idRappel)
    {
        // The dialog is disposed on exit, and the list reloads only when it closes with OK.
        using var fenetre = new RappelDetailForm(idRappel, "", 0);
        if (fenetre.ShowDialog(this) == DialogResult.OK)
            Recharger();
    }

    private void SupprimerSelection()
    {
        if (RappelSelectionne() is not { } ligne)
        {
            MessageBox.Show("Aucun rappel sélectionné.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        if (MessageBox.Show($"Supprimer le rappel du {ligne.DateHeure} ?{Environment.NewLine}{ligne.Liaison}",
                Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return;

        _depot.Supprimer(ligne.IdRappel);
        Recharger();
    }

    private sealed class LigneRappel
    {
        public LigneRappel(Rappel rappel)
        {
            IdRappel = rappel.IdRappel;
            // A reminder without a date gets MinValue, so it sorts before every dated reminder.
            EcheanceValeur = rappel.RappelDh ?? DateTime.MinValue;

            DateHeure = OutilsDate.DateHeureVersChaine(rappel.RappelDh, "d", "HH:mm", "");
            Delai = Libelles.DelaiRappel(rappel.Delai);
            // The alert time is derived from the deadline and the delay. Undated reminders get
            // MinValue here too.
            AlerteValeur = rappel.RappelDh is { } echeance
                ? ReglesMetier.CalculerEcheanceRappel(echeance, rappel.Delai, true) : DateTime.MinValue;
            // Formats AlerteValeur only when a date exists, so MinValue is never displayed.
            AlerteLe = rappel.RappelDh == null ? "" : OutilsDate.DateHeureVersChaine(AlerteValeur, "d", "HH:mm", "");
            // Overdue means dated, not yet displayed and alert time already past. It is computed
            // against the clock when the row is built, so a row whose alert time passes while the
            // form is open only turns red after the next Recharger.
            Depassee = rappel.RappelDh != null && !rappel.DejaAffiche && AlerteValeur < DateTime.Now;
            Liaison = Libelles.Rappel(rappel.LiaisonType, rappel.LiaisonId);
            Message = Outils.HtmlVersTexte(rappel.Message);
            TypeLibelle = RappelTypes.Instance.Libelle(rappel.Type);
            DejaAfficheLibelle = rappel.DejaAffiche ? "Oui" : "";
        }

        public long IdRappel { get; }
        public string DateHeure { get; }
        public string Delai { get; }
        public string AlerteLe { get; }
        public string Liaison { get; }
        public string Message { get; }
        public string TypeLibelle { get; }
        public string DejaAfficheLibelle { get; }

        public DateTime EcheanceValeur { get; }
        public DateTime AlerteValeur { get; }
        public bool Depassee { get; }
    }

    /// <summary>
    /// Sort keys are looked up by the column's DataPropertyName. Both date columns sort on their
    /// DateTime values rather than the formatted text, which would not order chronologically. The
    /// other columns sort on their displayed strings, so an empty "Déjà affiché" sorts before
    /// "Oui".
    /// </summary>
    private static readonly Dictionary<string, Func<LigneRappel, IComparable>> ClesTri = new()
    {
        [nameof(LigneRappel.DateHeure)] = ligne => ligne.EcheanceValeur,
        [nameof(LigneRappel.Delai)] = ligne => ligne.Delai,
        [nameof(LigneRappel.AlerteLe)] = ligne => ligne.AlerteValeur,
        [nameof(LigneRappel.Liaison)] = ligne => ligne.Liaison,
        [nameof(LigneRappel.Message)] = ligne => ligne.Message,
        [nameof(LigneRappel.TypeLibelle)] = ligne => ligne.TypeLibelle,
        [nameof(LigneRappel.DejaAfficheLibelle)] = ligne => ligne.DejaAfficheLibelle,
    };
}

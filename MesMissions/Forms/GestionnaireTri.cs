using System.Runtime.CompilerServices;
using MesMissions.Data;
using MesMissions.Ui;

namespace MesMissions.Forms;

/// <summary>
/// Gère le tri d'une <see cref="DataGridView"/> : tri immédiat par clic dans l'en-tête d'une
/// colonne, popup du bouton « Tri » pour le tri multi-colonnes, mémorisation de la
/// configuration.
/// </summary>
/// <typeparam name="T">Le type des lignes affichées dans la grille.</typeparam>
public sealed class GestionnaireTri<T>
{
    private const string TypeConfig = "TABLE_TRI_CONFIG";
    private const string TypeGarder = "TABLE_TRI_GARDER";

    private readonly DataGridView _grille;
    private readonly IReadOnlyDictionary<string, Func<T, IComparable>> _cles;
    private readonly string _table;
    private readonly ParametreRepository _parametres;
    private List<NiveauTri> _niveaux;
    private bool _garder;

    /// <summary>Déclenché après chaque modification du tri, pour recharger la grille.</summary>
    public event Action? TriModifie;

    /// <summary>
    /// Construit le gestionnaire et branche les clics dans l'en-tête de la grille.
    /// </summary>
    /// <param name="grille">La grille concernée.</param>
    /// <param name="cles">
    /// La clé de comparaison de chaque colonne, indexée par la propriété liée
    /// (<see cref="DataGridViewColumn.DataPropertyName"/>).
    /// </param>
    /// <param name="table">La table, qui sert de clé de contexte.</param>
    /// <param name="triParDefaut">Le tri appliqué s'il n'y a pas de configuration gardée.</param>
    public GestionnaireTri(DataGridView grille,
        IReadOnlyDictionary<string, Func<T, IComparable>> cles,
        string table, NiveauTri triParDefaut, ParametreRepository? parametres = null)
    {
        _grille = grille;
        _cles = cles;
        _table = table;
        _parametres = parametres ?? new ParametreRepository();
        // The sort always starts with one level. Charger replaces it only with a stored
        // configuration that has at least one level.
        _niveaux = [triParDefaut];

        _grille.ColumnHeaderMouseClick += (_, e) => SurClicEntete(e.ColumnIndex);
        // L'en-tête est redessiné à chaque rechargement : les glyphes y sont remis.
        _grille.DataBindingComplete += (_, _) => MettreAJourGlyphes();
    }

    /// <summary>
    /// Recharge la configuration mémorisée, si l'utilisateur a demandé de la garder.
    /// </summary>
    public void Charger()
    {
        _garder = _parametres.LireBooleen(TypeGarder, _table);
        if (!_garder) return;

        var memorise = Tri.Deserialiser(_parametres.Lire(TypeConfig, _table));
        // A stored configuration that yields no level keeps the current levels, so the grid always
        // keeps at least one sort level.
        if (memorise.Count > 0) _niveaux = memorise;
    }

    /// <summary>
    /// Trie les éléments selon la configuration courante.
    /// </summary>
    public List<T> Appliquer(IEnumerable<T> source) => Tri.Appliquer(source, _niveaux, _cles);

    /// <summary>
    /// Remet le triangle indiquant le sens de tri de chaque colonne concernée.
    /// </summary>
    public void MettreAJourGlyphes()
    {
        foreach (DataGridViewColumn colonne in _grille.Columns)
        {
            // Only the first level on a column sets its triangle. With a multi-column sort, every
            // column that takes part shows one, and columns in no level show none.
            var niveau = _niveaux.FirstOrDefault(n => n.Cle == colonne.DataPropertyName);
            colonne.HeaderCell.SortGlyphDirection = niveau == null ? SortOrder.None
                : niveau.Ascendant ? SortOrder.Ascending : SortOrder.Descending;
        }
    }

    /// <summary>
    /// Ouvre le tri multi-colonnes attaché au bouton « Tri ».
    /// </summary>
    public void OuvrirPopup(IWin32Window proprietaire)
    {
        using var dialogue = new TriTableForm(ColonnesTriables(), _niveaux, _garder);
        if (dialogue.ShowDialog(proprietaire) != DialogResult.OK) return;

        // An empty list from the dialog keeps the previous levels, but the "keep" choice is still
        // applied.
        if (dialogue.Niveaux.Count > 0) _niveaux = dialogue.Niveaux;
        _garder = dialogue.Garder;

        // L'utilisateur voulant garder ou non le tri, la mémoire est mise à jour même
        // lorsque la configuration ne change pas.
        _parametres.Ecrire(TypeGarder, _table, _garder ? "1" : "0");
        // Without "keep", the stored configuration is deleted, so a later Charger cannot bring
        // back an older sort.
        if (_garder)
            _parametres.Ecrire(TypeConfig, _table, Tri.Serialiser(_niveaux));
        else
            _parametres.Supprimer(TypeConfig, _table);

        TriModifie?.Invoke();
    }

    /// <summary>
    /// Tri immédiat sur la colonne cliquée. L'en-tête se clique une nouvelle fois pour
    /// inverser le sens.
    /// </summary>
    private void SurClicEntete(int indexColonne)
    {
        var colonne = _grille.Columns[indexColonne].DataPropertyName;
        // Clicks on a column with no comparison key are ignored, and the current sort is left as
        // it is.
        if (!_cles.ContainsKey(colonne)) return;   // pas de clé de tri définie pour cette colonne

        // For example, if the first level is Valeur ascending, clicking Valeur gives descending
        // and clicking it again gives ascending. Clicking another column always starts ascending.
        var ascendant = _niveaux.Count == 0 || _niveaux[0].Cle != colonne || !_niveaux[0].Ascendant;
        // A header click replaces any multi-column sort with a single level. It is not written to
        // the stored configuration; only the popup writes that.
        _niveaux = [new NiveauTri(colonne, ascendant)];
        TriModifie?.Invoke();
    }

    /// <summary>
    /// Colonnes affichées et triables, dans l'ordre de gauche à droite.
    /// </summary>
    private List<(string Cle, string Titre)> ColonnesTriables() => _grille.Columns
        .Cast<DataGridViewColumn>()
        .Where(colonne => colonne.Visible && _cles.ContainsKey(colonne.DataPropertyName))
        .OrderBy(colonne => colonne.DisplayIndex)
        .Select(colonne => (colonne.DataPropertyName, Titre(colonne)))
        .ToList();

    // Le titre de la colonne sert de nom dans le tri multi-colonnes.
    private static string Titre(DataGridViewColumn colonne)
    {
        // A header on several lines becomes one line. A blank header falls back to the bound
        // property name.
        var titre = colonne.HeaderText?.Replace(Environment.NewLine, " ").Trim() ?? "";
        return titre.Length > 0 ? titre : colonne.DataPropertyName;
    }
}

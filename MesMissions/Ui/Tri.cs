using MesMissions.Forms;

namespace MesMissions.Ui;

/// <summary>
/// Le tri multi-niveaux des tableaux : une liste de <see cref="NiveauTri"/> (colonne et sens),
/// sa forme texte mémorisée (PARAM TABLE_TRI_CONFIG, voir <c>GestionnaireTri</c>), et son
/// application à des lignes.
/// </summary>
public static class Tri
{
    private const string Croissant = "ASC";
    private const string Decroissant = "DESC";

    /// <summary>
    /// Lit un tri mémorisé (« Colonne ASC;Autre DESC ») ; un sens absent vaut croissant, une
    /// colonne répétée ne compte qu'une fois, un texte vide ou illisible donne une liste vide.
    /// </summary>
    public static List<NiveauTri> Deserialiser(string texte)
    {
        var niveaux = new List<NiveauTri>();
        // A null text gives an empty list. The empty pieces from ";;" or a trailing ";" are
        // skipped.
        foreach (string morceau in (texte ?? "").Split([';'], StringSplitOptions.RemoveEmptyEntries))
        {
            string[] mots = morceau.Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries);
            if (mots.Length == 0)
            {
                continue;
            }

            string cle = mots[0];
            // Any word other than DESC, in any case, means ascending: "Nom desc" is descending,
            // but "Nom X" is ascending.
            bool ascendant = mots.Length < 2 || !mots[1].Equals(Decroissant, StringComparison.OrdinalIgnoreCase);
            // Column names are compared with case sensitivity, and the first occurrence of a
            // column wins.
            if (niveaux.All(niveau => niveau.Cle != cle))
            {
                niveaux.Add(new NiveauTri(cle, ascendant));
            }
        }
        return niveaux;
    }

    /// <summary>La forme texte d'un tri, relue par <see cref="Deserialiser"/>.</summary>
    public static string Serialiser(IEnumerable<NiveauTri> niveaux)
        => string.Join(";", niveaux
            .Where(niveau => !string.IsNullOrWhiteSpace(niveau.Cle))
            .Select(niveau => niveau.Cle.Trim() + " " + (niveau.Ascendant ? Croissant : Decroissant)));

    /// <summary>
    /// Trie <paramref name="source"/> par niveaux successifs, chaque niveau comparant la clé que
    /// <paramref name="cles"/> associe à sa colonne. Les niveaux sans clé connue sont ignorés ; à
    /// égalité, l'ordre d'origine est gardé. Une clé nulle passe avant les autres en croissant.
    /// </summary>
    public static List<T> Appliquer<T>(IEnumerable<T> source, IReadOnlyList<NiveauTri> niveaux,
        IReadOnlyDictionary<string, Func<T, IComparable>> cles)
    {
        List<T> lignes = source.ToList();
        // This stays null until the first usable level; each later level is chained with ThenBy.
        IOrderedEnumerable<T>? trie = null;
        var vues = new HashSet<string>();
        foreach (NiveauTri niveau in niveaux)
        {
            // A column already used, or one missing from cles, is skipped.
            if (!vues.Add(niveau.Cle) || !cles.TryGetValue(niveau.Cle, out Func<T, IComparable>? cle))
            {
                continue;
            }

            trie = trie is null
                ? (niveau.Ascendant ? lignes.OrderBy(cle, Comparateur.Instance) : lignes.OrderByDescending(cle, Comparateur.Instance))
                : (niveau.Ascendant ? trie.ThenBy(cle, Comparateur.Instance) : trie.ThenByDescending(cle, Comparateur.Instance));
        }
        // With no usable level, the list is returned in source order. OrderBy is stable, so ties
        // keep their source order.
        return trie?.ToList() ?? lignes;
    }

    /// <summary>Compare deux clés, même nulles ou de types différents (alors par leur texte).</summary>
    private sealed class Comparateur : IComparer<IComparable>
    {
        public static readonly Comparateur Instance = new();

        public int Compare(IComparable? x, IComparable? y)
        {
            if (x is null || y is null)
            {
                // A null key sorts before any other key when ascending.
                return x is null ? (y is null ? 0 : -1) : 1;
            }
            if (x.GetType() == y.GetType())
            {
                return x.CompareTo(y);
            }

            // Keys of different types may throw ArgumentException (for example int against long).
            // Such keys are then compared as text, ignoring case, in the current culture.
            try
            {
                return x.CompareTo(y);
            }
            catch (ArgumentException)
            {
                return string.Compare(x.ToString(), y.ToString(), StringComparison.CurrentCultureIgnoreCase);
            }
        }
    }
}

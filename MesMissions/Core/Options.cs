namespace MesMissions.Core;

/// <summary>
/// Analyse et maintient une liste d'options :
///
/// NOHI=O;NORA=O;NOTIT=O;TIMESTAMP_DEBUT=15;TIMESTAMP_FIN=14
///
/// Les valeurs d'options étant elles-mêmes susceptibles de contenir le caractere
/// separateur, celui-ci y est échappé lors de l'enregistrement. La recherche et la
/// modification reconstruisent la chaine en preservant l'ordre et le
/// separateur d'origine.
/// </summary>
public class Options
{
    /// <summary>Caractere substitue aux occurrences du séparateur lors de l'enregistrement d'une valeur.</summary>
    private const char SeparateurEchappe = '\u001F';

    public string Separateur { get; }

    private readonly List<KeyValuePair<string, string>> _options = new();

    private Options(string separateur)
    {
        Separateur = separateur;
    }

    /// <summary>
    /// Analyse une liste d'options.
    /// </summary>
    /// <param name="listeOptions">Chaine au format XXX=A;YYY=B</param>
    /// <param name="separateur">Separateur entre options ; egalement ";" si ""/"=". Les occurrences de ce separateur DOIVENT etre echappees dans les valeurs.</param>
    public static Options Analyser(string listeOptions, string separateur = ";")
    {
        // An "=" separator would collide with the name/value split, so it falls back to ";" just
        // like an empty one.
        if (string.IsNullOrEmpty(separateur) || separateur == "=")
            separateur = ";";

        var options = new Options(separateur);
        if (string.IsNullOrEmpty(listeOptions))
            return options;

        foreach (string paire in listeOptions.Split(separateur))
        {
            // Only the first '=' splits, so "A=x=y" yields A with value "x=y". Pairs with no '='
            // or a blank name are dropped, and ToString will not write them back.
            int egal = paire.IndexOf('=');
            if (egal < 0)
                continue;
            string nom = paire[..egal].Trim();
            if (nom.Length == 0)
                continue;
            // The name is trimmed but the value is kept as is and still escaped; Lire restores it
            // on read.
            options._options.Add(new KeyValuePair<string, string>(nom, paire[(egal + 1)..]));
        }

        return options;
    }

    /// <summary>Vrai si l'option est presente, meme avec une valeur vide.</summary>
    public bool Existe(string nom) => IndexDe(nom) >= 0;

    /// <summary>Valeur d'une option, ou `defaut` si elle est absente.</summary>
    public string Lire(string nom, string defaut = "")
    {
        int index = IndexDe(nom);
        return index >= 0 ? Restaurer(_options[index].Value) : defaut;
    }

    /// <summary>Modifie une option ; elle est ajoutee en fin de liste si elle n'existe pas.</summary>
    /// <returns>true si l'option a ete ajoutee, false si elle a ete modifiee.</returns>
    public bool Ecrire(string nom, string valeur)
    {
        string valeurEchappee = Echapper(valeur);
        int index = IndexDe(nom);
        if (index >= 0)
        {
            // The stored key keeps its original spelling and case, even when the name passed
            // differs in case.
            _options[index] = new KeyValuePair<string, string>(_options[index].Key, valeurEchappee);
            return false;
        }

        _options.Add(new KeyValuePair<string, string>(nom, valeurEchappee));
        return true;
    }

    /// <summary>Supprime une option.</summary>
    /// <returns>true si l'option existait.</returns>
    public bool Supprimer(string nom)
    {
        int index = IndexDe(nom);
        if (index < 0)
            return false;
        _options.RemoveAt(index);
        return true;
    }

    /// <summary>Reconstruit la chaine d'options, dans l'ordre d'origine.</summary>
    public override string ToString()
    {
        var sb = new System.Text.StringBuilder();
        // Values are written still escaped, so the output parses back to the same options.
        foreach (var (nom, valeur) in _options)
        {
            if (sb.Length > 0)
                sb.Append(Separateur);
            sb.Append(nom).Append('=').Append(valeur);
        }
        return sb.ToString();
    }

    /// <summary>Lecture directe d'une option.</summary>
    public static string Rechercher(string listeOptions, string nom, string separateur = ";")
    {
        return Analyser(listeOptions, separateur).Lire(nom);
    }

    /// <summary>
    /// Modification directe d'une option, en conservant l'ordre et le separateur
    /// d'origine.
    /// </summary>
    public static string Modifier(string listeOptions, string nom, string valeur, string separateur = ";")
    {
        // Round-tripping through Analyser drops unparsable pairs from the returned string.
        Options options = Analyser(listeOptions, separateur);
        options.Ecrire(nom, valeur);
        return options.ToString();
    }

    private int IndexDe(string nom)
    {
        nom = nom.Trim();
        // Matching is case-insensitive and returns the first hit only. A later duplicate name is
        // unreachable through Lire or Ecrire, but ToString still writes it.
        return _options.FindIndex(option => string.Equals(option.Key, nom, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Replacing the separator with U+001F stops a later Split from cutting the value in two.
    /// Restaurer reverses the substitution.
    /// </summary>
    private string Echapper(string valeur) => valeur.Replace(Separateur, SeparateurEchappe.ToString());

    private string Restaurer(string valeur) => valeur.Replace(SeparateurEchappe.ToString(), Separateur);
}

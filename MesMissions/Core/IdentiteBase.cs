using System.Text;
using MesMissions.Data;

namespace MesMissions.Core;

/// <summary>
/// Identifiant de la base.
///
/// La licence porte ce numéro. Il est tiré au hasard à la première lecture
/// et vit dans les paramètres de la base : il voyage donc avec elle lors
/// d'un export ou d'une sauvegarde.
/// </summary>
public static class IdentiteBase
{
    public const string TypeParam = "SYSTEM";
    public const string CleParam = "ID_BASE";

    /// <summary>Sans I, L, O ni U : les groupes se lisent au téléphone.</summary>
    private const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

    /// <summary>4 groupes de 4 caractères.</summary>
    private const int Groupes = 4;
    private const int TailleGroupe = 4;

    private static readonly ParametreRepository Parametres = new();

    /// <summary>Le numéro de cette base — lu ou tiré, puis retenu à vie.</summary>
    public static string Numero()
    {
        // A blank stored value counts as absent and is replaced by a new draw.
        var lu = Parametres.Lire(TypeParam, CleParam, "").Trim();
        if (lu.Length > 0)
            return lu;

        var tire = Tirer();
        // Stored before returning, so every later call reads the same number.
        Parametres.Ecrire(TypeParam, CleParam, tire);
        return tire;
    }

    /// <summary>
    /// Deux numéros désignent la même base. La comparaison ne dépend ni des
    /// tirets ni de la casse : ils sont cités à des personnes, par téléphone.
    /// </summary>
    public static bool Memes(string premier, string second) =>
        Normaliser(premier) == Normaliser(second) && Normaliser(premier).Length > 0;

    public static string Normaliser(string numero)
    {
        var nettoye = new StringBuilder();
        // Uppercasing first means lowercase input is accepted. Dashes, spaces and I, L, O, U are
        // dropped: "abcd-efgh" becomes "ABCDEFGH".
        foreach (var caractere in numero.ToUpperInvariant())
            if (Alphabet.Contains(caractere))
                nettoye.Append(caractere);
        return nettoye.ToString();
    }

    private static string Tirer()
    {
        var alea = System.Security.Cryptography.RandomNumberGenerator.GetBytes(Groupes * TailleGroupe);
        var sb = new StringBuilder();
        for (var i = 0; i < alea.Length; i++)
        {
            if (i > 0 && i % TailleGroupe == 0)
                sb.Append('-');
            // 256 is a multiple of 32, so each byte lands on every symbol with equal chance. The
            // result has the form XXXX-XXXX-XXXX-XXXX, 19 characters.
            sb.Append(Alphabet[alea[i] % Alphabet.Length]);
        }
        return sb.ToString();
    }
}

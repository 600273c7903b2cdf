namespace MesMissions.Core;

/// <summary>
/// Coordonnées de cellule style Excel (A1, B12…) en numéros de colonne (1-based)
/// et en labels de colonne.
/// </summary>
public static class OutilsTableur
{
    /// <summary>Nom de colonne correspondant au numéro donné (1 → A, 27 → AA).</summary>
    public static string ColonneVersTexte(int numeroColonne)
    {
        if (numeroColonne <= 0) return "";

        var resultat = new System.Text.StringBuilder();
        while (numeroColonne > 0)
        {
            int reste = numeroColonne % 26;
            // There is no zero digit, so a remainder of 0 stands for Z: 26 gives Z, and 52 gives
            // AZ.
            if (reste == 0) reste = 26;
            resultat.Insert(0, (char)('A' + reste - 1));
            // The digit is subtracted before dividing: for 27, the remainder is 1 and (27 - 1) /
            // 26 = 1, giving "AA".
            numeroColonne = (numeroColonne - reste) / 26;
        }
        return resultat.ToString();
    }

    /// <summary>Numéro de colonne (1-based) correspondant au nom de colonne (A → 1, AA → 27).</summary>
    public static int ColonneVersNumero(string colonne)
    {
        int numero = 0;
        foreach (char caractere in colonne.ToUpperInvariant())
        {
            // Non-letters are skipped, so "A1" gives 1 and an empty string gives 0.
            if (caractere is < 'A' or > 'Z') continue;
            numero = numero * 26 + (caractere - 'A' + 1);
        }
        return numero;
    }

    /// <summary>Numéro de colonne (1-based) de la coordonnée de cellule style Excel (AB3 → 28).</summary>
    public static int ColonneDeLaCellule(string cellule) =>
        ColonneVersNumero(new string(cellule.ToUpperInvariant().Where(char.IsLetter).ToArray()));

    /// <summary>Numéro de ligne (1-based) de la coordonnée de cellule style Excel, 0 s'il est absent.</summary>
    public static int LigneDeLaCellule(string cellule)
    {
        // Digits are gathered from anywhere, so "A1B2" gives 12. A number too large for int makes
        // int.Parse throw.
        string chiffres = new string(cellule.Where(char.IsDigit).ToArray());
        return chiffres.Length == 0 ? 0 : int.Parse(chiffres);
    }
}

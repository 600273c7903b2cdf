using Microsoft.Data.Sqlite;
using MesMissions.Data;

namespace MesMissions.Ui;

/// <summary>
/// La mémoire de l'affichage (colonnes, séparateurs, fenêtres) dans la table PARAM, une ligne par
/// clé : TYPE = la sorte de mémoire, CODE = la clé de l'écran, VALEUR = la mise en page.
/// Une mise en page n'est qu'un confort : une base indisponible ne doit pas gêner l'écran, la
/// lecture rend alors "" et l'écriture est abandonnée.
/// </summary>
internal static class MemoireParametres
{
    /// <summary>Les largeurs des colonnes des grilles.</summary>
    public const string TypeColonnes = "MEMOIRE_COLONNES";

    /// <summary>Les positions des séparateurs (taille du volet fixe).</summary>
    public const string TypeSeparateurs = "MEMOIRE_SEPARATEUR";

    /// <summary>Les places et tailles des fenêtres.</summary>
    public const string TypeFenetres = "MEMOIRE_FENETRE";

    private static readonly ParametreRepository Parametres = new();

    /// <summary>La mise en page mémorisée sous cette clé, "" s'il n'y en a pas.</summary>
    public static string Lire(string type, string cle)
    {
        if (string.IsNullOrWhiteSpace(cle))
        {
            return "";
        }

        try
        {
            return Parametres.Lire(type, cle);
        }
        catch (SqliteException)
        {
            return "";
        }
    }

    /// <summary>Mémorise la mise en page sous cette clé.</summary>
    public static void Ecrire(string type, string cle, string valeur)
    {
        if (string.IsNullOrWhiteSpace(cle))
        {
            return;
        }

        try
        {
            Parametres.Ecrire(type, cle, valeur);
        }
        catch (SqliteException)
        {
            // La mise en page sera simplement celle par défaut au prochain affichage.
        }
    }
}

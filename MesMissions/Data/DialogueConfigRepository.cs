using System;
using System.Collections.Generic;
using Microsoft.Data.Sqlite;

namespace MesMissions.Data;

/// <summary>Une entrée de la table DIALOGUE_CONFIG (paramétrage des boîtes de dialogue).</summary>
public sealed record DialogueConfig(string Code, string Libelle, bool Reponse);

/// <summary>
/// Accès à la table DIALOGUE_CONFIG : une ligne par boîte de dialogue dont la réponse est
/// mémorisée (valeur = "1" → réponse positive).
/// </summary>
public class DialogueConfigRepository
{
    /// <summary>Valeur enregistrée pour ce code, ou null s'il n'est pas encore connu.</summary>
    public bool? Lire(string code)
    {
        using var connexion = Database.OuvreConnexion();
        using var commande = new SqliteCommand("SELECT VALEUR FROM DIALOGUE_CONFIG WHERE CODE = @code", connexion);
        commande.Parameters.AddWithValue("@code", code);
        // Only a text value counts. A missing row, a NULL VALEUR or a non-text VALEUR gives null,
        // and any text other than "1" gives false.
        return commande.ExecuteScalar() is string texte ? texte == "1" : null;
    }

    /// <summary>Saisie existante pour ce code, ou null s'il n'est pas encore connu.</summary>
    public DialogueConfig? Trouver(string code)
    {
        using var connexion = Database.OuvreConnexion();
        using var commande = new SqliteCommand(
            "SELECT CODE, LIBELLE, VALEUR FROM DIALOGUE_CONFIG WHERE CODE = @code", connexion);
        commande.Parameters.AddWithValue("@code", code);
        using var lecteur = commande.ExecuteReader();
        // An unknown code gives null, not an exception.
        if (!lecteur.Read()) return null;
        return new DialogueConfig(
            lecteur.GetString(0),
            lecteur.IsDBNull(1) ? "" : lecteur.GetString(1),
            !lecteur.IsDBNull(2) && lecteur.GetString(2) == "1");
    }

    /// <summary>Crée la saisie si le code est inconnu, met à jour réponse et libellé sinon.</summary>
    public void Enregistrer(string code, string libelle, bool reponse)
    {
        using var connexion = Database.OuvreConnexion();
        // ON CONFLICT (CODE) needs a unique constraint or index on CODE. CREATION_DH is set only
        // on insert, and an update changes MODIF_DH instead.
        using var commande = new SqliteCommand(
            "INSERT INTO DIALOGUE_CONFIG (CODE, LIBELLE, VALEUR, CREATION_DH) "
            + "VALUES (@code, @libelle, @valeur, @dh) "
            + "ON CONFLICT (CODE) DO UPDATE SET "
            + "  LIBELLE = @libelle, VALEUR = @valeur, MODIF_DH = @dh", connexion);
        commande.Parameters.AddWithValue("@code", code);
        commande.Parameters.AddWithValue("@libelle", libelle);
        commande.Parameters.AddWithValue("@valeur", reponse ? "1" : "0");
        // Local time is stored as text in the same shape as the migration's date default, so
        // comparing the text also compares the times.
        commande.Parameters.AddWithValue("@dh", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        commande.ExecuteNonQuery();
    }

    /// <summary>Met à jour le libellé de la saisie existante s'il a changé.</summary>
    public void MettreAJourLibelle(string code, string libelle)
    {
        using var connexion = Database.OuvreConnexion();
        using var commande = new SqliteCommand(
            "UPDATE DIALOGUE_CONFIG SET LIBELLE = @libelle, MODIF_DH = @dh "
            + "WHERE CODE = @code AND COALESCE(LIBELLE, '') <> @libelle", connexion);
        commande.Parameters.AddWithValue("@code", code);
        commande.Parameters.AddWithValue("@libelle", libelle);
        commande.Parameters.AddWithValue("@dh", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        commande.ExecuteNonQuery();
    }

    /// <summary>Oublie la saisie : la boîte proposera à nouveau le choix.</summary>
    public void Oublier(string code)
    {
        using var connexion = Database.OuvreConnexion();
        // An unknown code deletes nothing and raises no error.
        using var commande = new SqliteCommand("DELETE FROM DIALOGUE_CONFIG WHERE CODE = @code", connexion);
        commande.Parameters.AddWithValue("@code", code);
        commande.ExecuteNonQuery();
    }

    /// <summary>Toutes les saisies connues, triées par libellé puis code.</summary>
    public List<DialogueConfig> ListerTout()
    {
        using var connexion = Database.OuvreConnexion();
        using var commande = new SqliteCommand(
            "SELECT CODE, LIBELLE, VALEUR FROM DIALOGUE_CONFIG ORDER BY LIBELLE, CODE", connexion);
        using var lecteur = commande.ExecuteReader();
        var liste = new List<DialogueConfig>();
        while (lecteur.Read())
            liste.Add(new DialogueConfig(
                lecteur.GetString(0),
                lecteur.IsDBNull(1) ? "" : lecteur.GetString(1),
                !lecteur.IsDBNull(2) && lecteur.GetString(2) == "1"));
        return liste;
    }
}

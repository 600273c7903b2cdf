using MesMissions.Data;

namespace MesMissions.Core;

/// <summary>Licence logiciel enregistrée dans la table PARAMETRE.</summary>
public static class SecuriteLicence
{
    /// <summary>Type du paramètre qui conserve la licence.</summary>
    public const string TypeParam = "SYSTEM";

    /// <summary>Paramètre qui conserve la licence.</summary>
    public const string CleParam = "LICENCE";

    /// <summary>Nombre de jours précédant l'alerte.</summary>
    public const int JoursAlerte = 15;

    private static readonly ParametreRepository Parametres = new();

    /// <summary>La licence enregistrée, lorsqu'elle est saine.</summary>
    public static ContenuLicence? LicenceEnregistree()
    {
        var cle = Parametres.Lire(TypeParam, CleParam, "");
        // A blank stored value means no licence; it is not treated as an unreadable key.
        if (cle.Trim().Length == 0)
            return null;
        var licence = CleLicence.Lire(cle).Contenu;
        if (licence is null)
            return null;
        // A key stored for another installation number counts as no licence, so every method below
        // treats it as absent.
        return IdentiteBase.Memes(licence.NumeroInstallation, IdentiteBase.Numero())
            ? licence
            : null;
    }

    /// <summary>La date de validité enregistrée ; nulle sans licence.</summary>
    public static DateTime? DateValiditeEnregistree() => LicenceEnregistree()?.DateValidite;

    /// <summary>Le détenteur de la licence (vide sans licence).</summary>
    public static string Titulaire() => LicenceEnregistree()?.Titulaire ?? "";

    /// <summary>Enregistre une licence ; renvoie l'erreur, vide en cas de succès.</summary>
    public static string Enregistrer(string cleLicence)
    {
        var licence = CleLicence.Lire(cleLicence).Contenu;
        if (licence is null)
            return "Licence invalide : la clé n'a pas été reconnue.";
        if (!IdentiteBase.Memes(licence.NumeroInstallation, IdentiteBase.Numero()))
            return "Cette clé a été délivrée pour une autre installation (n° "
                + licence.NumeroInstallation + ")."
                + Environment.NewLine
                + "Demandez une clé pour le n° " + IdentiteBase.Numero() + ".";
        // Compared by calendar day, so a key whose validity ends today is still accepted.
        if (licence.DateValidite.Date < DateTime.Today)
            return "Licence invalide : la date de validité est inférieure à la date du jour !";
        // The cleaned key is stored only after every check passes; a rejected key leaves the
        // previous licence in place.
        Parametres.Ecrire(TypeParam, CleParam, CleLicence.Nettoyer(cleLicence));
        return "";
    }

    /// <summary>Retire la licence enregistrée.</summary>
    public static void Supprimer() => Parametres.Supprimer(TypeParam, CleParam);

    /// <summary>La licence est encore valide.</summary>
    public static bool EstValide() =>
        DateValiditeEnregistree() is not { } date || date.Date >= DateTime.Today;

    /// <summary>Message d'alerte pour une date de validité ; vide si elle est lointaine.</summary>
    public static string AlerteDate(DateTime? dateValidite)
    {
        if (dateValidite is not { } date)
            return "";
        // A past date always warns, whatever JoursAlerte is.
        if (date.Date < DateTime.Today)
            return $"La licence n'est plus valide depuis le {OutilsDate.VersChaine(date, "d", "")} !";
        // Whole days left: a validity date 10 days ahead gives 10 and warns, while 16 days ahead
        // gives nothing.
        var reste = (date.Date - DateTime.Today).Days;
        if (reste > JoursAlerte)
            return "";
        return reste switch
        {
            0 => "Attention : Dernier jour avant la fin de validité du logiciel !",
            1 => "Attention : Il reste 1 jour avant la fin de validité du logiciel !",
            _ => $"Attention : Il reste {reste} jours avant la fin de validité du logiciel !"
        };
    }

    /// <summary>Message d'alerte pour la licence en vigueur ; vide sans licence.</summary>
    public static string AlerteCourante() => AlerteDate(DateValiditeEnregistree());
}

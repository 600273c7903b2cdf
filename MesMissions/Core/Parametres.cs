using System.Diagnostics;
using System.Globalization;
using MesMissions.Data;

namespace MesMissions.Core;

/// <summary>
/// Paramètres fonctionnels d'application (TYPEPARAM = CONFIG), chargés au démarrage :
/// seuils de remote, plafond d'événements, devise, première fenêtre affichée, sécurité,
/// TJM, revenu de substitution IJ, paramètres de pointage, mail.
/// </summary>
public static class Configuration
{
    public const string TypeParam = "CONFIG";

    private static readonly CultureInfo Fr = CultureInfo.GetCultureInfo("fr-FR");

    /// <summary>Devise pour l'affichage des montants.</summary>
    public static string Devise { get; set; } = "€";

    public static int RemoteNegatif { get; private set; }
    public static int RemotePositif { get; private set; }
    public static bool VerrouillageAutoSession { get; private set; }
    public static int TjmParDefaut { get; private set; }
    public static int TjmMinimum { get; private set; }
    public static decimal RemoteMontantIj { get; private set; }
    /// <summary>
    /// Set from whether a debugger is attached when the type initializes; Charger leaves it
    /// untouched.
    /// </summary>
    public static bool ModeDebug { get; set; } = Debugger.IsAttached;

    /// <summary>Taux utilisé pour calculer le revenu.</summary>
    public static decimal TauxRevenu { get; private set; } = 0.5m;

    /// <summary>Ma propre adresse.</summary>
    public static string MonAdresse { get; private set; } = "";

    /// <summary>Fenêtre affichée au démarrage ; vide par défaut.</summary>
    public static string PremiereFenetre { get; private set; } = "";

    /// <summary>Plafond du nombre de jours saisis pour un événement.</summary>
    public static int EventNbJoursMax { get; private set; } = 15;

    /// <summary>Durée d'affichage des notifications.</summary>
    public static TimeSpan ToastDelai { get; private set; } = DelaisToast.ParDefaut;

    private static readonly HashSet<TuileTdb> Masquees = [];

    /// <summary>Faut-il afficher cette tuile au démarrage ?</summary>
    public static bool TuileAffichee(TuileTdb tuile) => !Masquees.Contains(tuile);

    /// <summary>Durée minimale d'une journée de travail.</summary>
    public static int PointageMinutesMini { get; private set; }
    /// <summary>Durée maximale d'une journée de travail.</summary>
    public static int PointageMinutesMaxi { get; private set; }

    public static void Charger(ParametreRepository? parametres = null)
    {
        parametres ??= new ParametreRepository();

        // Devise can be set from outside, but each load puts it back to "€".
        Devise = "€";
        RemoteNegatif = parametres.LireEntier(TypeParam, "REMOTE_NEGATIF", 0);
        RemotePositif = parametres.LireEntier(TypeParam, "REMOTE_POSITIF", 0);
        VerrouillageAutoSession = parametres.LireBooleen(TypeParam, "SECURITE_VERROU_AUTO", false);
        TjmParDefaut = parametres.LireEntier(TypeParam, "TJM_DEFAUT", 0);
        TjmMinimum = parametres.LireEntier(TypeParam, "TJM_MINIMUM", 0);
        EventNbJoursMax = parametres.LireEntier(TypeParam, "EVENT_NBJ_MAX", 15);
        ToastDelai = DelaisToast.Retenu(parametres.Lire(TypeParam, "TOAST_DELAI", ""));

        // Cleared first so a reload re-derives the set; a tile whose key is absent stays shown.
        Masquees.Clear();
        foreach (var reglable in TuilesTableauBord.Masquables)
        {
            if (!parametres.LireBooleen(TypeParam, reglable.Cle, true))
            {
                Masquees.Add(reglable.Tuile);
            }
        }

        var tauxRevenu = parametres.LireDecimal(TypeParam, "TAUX_REVENU", 0m);
        // A stored 0, or no value, both fall back to 0.5, so a rate of zero cannot be configured.
        TauxRevenu = tauxRevenu == 0m ? 0.5m : tauxRevenu;
        RemoteMontantIj = parametres.LireDecimal(TypeParam, "REMOTE_MONTANT_IJ", 0m);
        MonAdresse = parametres.Lire(TypeParam, "MON_ADRESSE", "");
        var premiere = parametres.Lire(TypeParam, "FENETRE_DEMARRAGE", "").Trim();
        // An unknown or empty code leaves no startup window rather than an invalid one.
        PremiereFenetre = PremieresFenetres.Instance.ParCode(premiere) is null ? "" : premiere;

        // Empty or unreadable times fall back to the default given here. These defaults match the
        // property initializers, so values read before Charger runs are the same.
        PointageDureeJournee = LireHeure(parametres, "POINTAGE_DUREE_J", new TimeSpan(7, 0, 0));
        PointageHeureDebut = LireHeure(parametres, "POINTAGE_HEURE_DEB", new TimeSpan(8, 0, 0));
        PointageHeureFin = LireHeure(parametres, "POINTAGE_HEURE_FIN", new TimeSpan(17, 0, 0));
        PointagePauseRepasMinutes = parametres.LireEntier(TypeParam, "POINTAGE_PAUSE_REPAS", 120);
        PointageMinutesMini = parametres.LireEntier(TypeParam, "POINTAGE_MINI", 0);
        PointageMinutesMaxi = parametres.LireEntier(TypeParam, "POINTAGE_MAXI", 0);

        MailInterne = parametres.LireBooleen(TypeParam, "MAIL_INTERNE", false);
        MailServeur = parametres.Lire(TypeParam, "MAIL_SERVEUR", "");
        MailPort = parametres.LireEntier(TypeParam, "MAIL_PORT", 587);
        MailTls = parametres.LireBooleen(TypeParam, "MAIL_TLS", true);
        MailUtilisateur = parametres.Lire(TypeParam, "MAIL_UTILISATEUR", "");
        MailMotDePasse = parametres.Lire(TypeParam, "MAIL_MOTDEPASSE", "");
        MailExpediteur = parametres.Lire(TypeParam, "MAIL_EXPEDITEUR", "");
        MailSignature = parametres.Lire(TypeParam, "MAIL_SIGNATURE", "");
        MailCopieCachee = parametres.LireBooleen(TypeParam, "MAIL_COPIE_CACHEE", false);
        MailAdresseCopieCachee = parametres.Lire(TypeParam, "MAIL_ADRESSE_COPIE_CACHEE", "");
        MailNomExpediteur = parametres.Lire(TypeParam, "MAIL_NOM", "");
    }

    private static TimeSpan LireHeure(ParametreRepository parametres, string code, TimeSpan defaut)
    {
        return AnalyserHeure(parametres.Lire(TypeParam, code, "")) ?? defaut;
    }

    /// <summary>Heure saisie en « HH:MM » ou « HHMM » (09:00 ou 0900).</summary>
    public static TimeSpan? AnalyserHeure(string texte)
    {
        // 'h' and 'H' become ':' so "9h30" parses like "9:30"; null counts as empty.
        var propre = (texte ?? "").Trim().Replace('h', ':').Replace('H', ':');
        if (propre.Length == 0)
        {
            return null;
        }
        if (TimeSpan.TryParseExact(propre, @"hh\:mm", CultureInfo.InvariantCulture, out var heure)
            || TimeSpan.TryParseExact(propre, @"h\:mm", CultureInfo.InvariantCulture, out heure))
        {
            return heure;
        }
        // Four characters split 2 + 2: "0930" gives 09:30.
        if (propre.Length == 4 && int.TryParse(propre[..2], out var h) && int.TryParse(propre[2..], out var m))
        {
            return new TimeSpan(h, m, 0);
        }
        return null;
    }

    /// <summary>
    /// hh shows only the hours component and drops whole days, so 25 hours prints "01:00".
    /// </summary>
    public static string FormaterHeure(TimeSpan heure) => heure.ToString(@"hh\:mm");

    /// <summary>Montant formaté (format français).</summary>
    public static string FormateMontant(decimal valeur) => $"{valeur.ToString("N2", Fr)} {Devise}".Trim();

    /// <summary>Niveau de signalisation d'un taux de remote :
    /// positif au-dessus du seuil positif, alerte sous le seuil négatif, neutre sinon ou quand
    /// les données sont jugées « non définies ».</summary>
    public static NiveauAlerte NiveauRemote(int tauxRemote, bool nonDefini)
    {
        // Undefined data wins over both thresholds.
        if (nonDefini)
        {
            return NiveauAlerte.Neutre;
        }
        // A threshold of 0 disables its level. The positive test is inclusive and runs first, so
        // it wins when the thresholds overlap. Example: positive 60, negative 40: 70 is Positif,
        // 30 Alerte, 50 Neutre.
        if (RemotePositif > 0 && tauxRemote >= RemotePositif)
        {
            return NiveauAlerte.Positif;
        }
        if (RemoteNegatif > 0 && tauxRemote < RemoteNegatif)
        {
            return NiveauAlerte.Alerte;
        }
        return NiveauAlerte.Neutre;
    }

    /// <summary>Adresse d'expédition utilisée.</summary>
    public static string MailExpediteur { get; private set; } = "";
    public static string MailSignature { get; private set; } = "";
    public static bool MailCopieCachee { get; private set; }
    public static string MailAdresseCopieCachee { get; private set; } = "";
    /// <summary>Nom de l'expéditeur.</summary>
    public static string MailNomExpediteur { get; private set; } = "";
    public static string MailServeur { get; private set; } = "";
    /// <summary>
    /// Same 587 as Charger's default, so the port is the same before and after loading.
    /// </summary>
    public static int MailPort { get; private set; } = 587;
    public static bool MailTls { get; private set; } = true;
    public static string MailUtilisateur { get; private set; } = "";
    public static string MailMotDePasse { get; private set; } = "";
    public static bool MailInterne { get; private set; }
    public static TimeSpan PointageDureeJournee { get; private set; } = new(7, 0, 0);
    public static TimeSpan PointageHeureDebut { get; private set; } = new(8, 0, 0);
    public static TimeSpan PointageHeureFin { get; private set; } = new(17, 0, 0);
    public static int PointagePauseRepasMinutes { get; private set; } = 120;
}

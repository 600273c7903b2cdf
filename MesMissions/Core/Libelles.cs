using System.Data.Common;
using System.Globalization;
using MesMissions.Data;
using Microsoft.Data.Sqlite;

namespace MesMissions.Core;

/// <summary>
/// Formation des libellés affichés : résolution des identifiants internes en
/// libellés lisibles, formats monétaires et de durée, délais de rappel.
/// </summary>
public static class Libelles
{
    /// <summary>Libellé affiché pour un identifiant dont la fiche est introuvable.</summary>
    public const string Inconnu = "<inconnu>";

    /// <summary>
    /// Cache mémoire des libellés déjà composés. La clé associe la table d'origine,
    /// l'identifiant et le format demandé ; la valeur contient le
    /// texte final tel qu'il sera affiché ou exporté.
    /// </summary>
    private static readonly Dictionary<string, string> Cache = new(StringComparer.Ordinal);

    /// <summary>
    /// Cache keys read "TABLE#id#format#", e.g. "TIERS#42#1#". The cached text includes the debug
    /// prefix, so changing ModeDebug only shows after a flush.
    /// </summary>
    private static readonly TiersRepository _tiers = new();
    private static readonly ContactRepository _contacts = new();
    private static readonly ParametreRepository _parametres = new();
    private static readonly RecapMoisRepository _recaps = new();
    private static readonly MissionRepository _missions = new();
    private static readonly EvenementRepository _evenements = new();
    private static readonly TodoRepository _todos = new();
    private static readonly CultureInfo Fr = CultureInfo.GetCultureInfo("fr-FR");

    public enum FormatTiers
    {
        Libelle = 1,
        LibelleEtType,
    }

    public enum FormatContact
    {
        PrenomNom = 1,
        PrenomNomFonction,
        TiersPrenomNom,
    }

    public enum FormatRecap
    {
        MoisTiers = 1,
        TiersMois,
        Mois,
        MoisMission,
    }

    /// <summary>Vide du cache tous les libellés dérivés d'une fiche modifiée.</summary>
    public static void Vider(string table, long id)
    {
        // The trailing '#' keeps id 1 from clearing id 12: "TIERS#1#" does not prefix
        // "TIERS#12#1#". Only this record's keys go. Labels that embed it, such as a contact in
        // TiersPrenomNom format, a recap or an event, keep their text until ViderTout.
        string prefixe = $"{table}#{id}#";
        // The keys are copied first, since a Dictionary cannot be changed while its keys are
        // enumerated.
        foreach (string cle in Cache.Keys.Where(cle => cle.StartsWith(prefixe)).ToList())
            Cache.Remove(cle);
    }

    /// <summary>Invalide tous les libellés déjà mis en cache.</summary>
    public static void ViderTout() => Cache.Clear();

    /// <summary>
    /// Retourne le libellé correspondant au triplet table/id/format, en l'ajoutant
    /// au cache lors du premier appel.
    /// </summary>
    /// <param name="table">Table source servant à séparer les clés entre entités.</param>
    /// <param name="id">Identifiant de la fiche source.</param>
    /// <param name="format">Format métier demandé pour le libellé.</param>
    /// <param name="calcul">Fabrique du texte final lorsqu'il n'est pas en cache.</param>
    /// <returns>Le libellé mémorisé du cache ou nouvellement calculé.</returns>
    private static string Memoriser(string table, long id, int format, Func<string> calcul)
    {
        string cle = $"{table}#{id}#{format}#";
        // Any computed text is kept, including Inconnu. A record later created with that id still
        // shows "<inconnu>" until a flush.
        if (Cache.TryGetValue(cle, out var libelle))
            return libelle;
        libelle = calcul();
        Cache[cle] = libelle;
        return libelle;
    }

    /// <summary>Ajoute le numéro technique des libellés en mode debug uniquement.</summary>
    private static string PrefixeDebug(long id) => Configuration.ModeDebug ? $"[{id}] " : "";

    /// <summary>Libellé d'un tiers à partir de son identifiant.</summary>
    public static string Tiers(long idTiers, FormatTiers format = FormatTiers.Libelle)
    {
        // An id of 0 or below means no link: it returns "" and nothing is cached.
        if (idTiers <= 0)
            return "";
        return Memoriser("TIERS", idTiers, (int)format, () =>
        {
            var tiers = _tiers.TrouveParId(idTiers);
            if (tiers is null)
                return Inconnu;
            // In debug mode: "[42] " followed by the label.
            string libelle = PrefixeDebug(idTiers) + tiers.Libelle;
            return format == FormatTiers.LibelleEtType
                ? libelle + TiersTypesEnum.Instance.LibelleEncadre(tiers.Type)
                : libelle;
        });
    }

    /// <summary>Libellé d'un contact à partir de son identifiant.</summary>
    public static string Contact(long idContact, FormatContact format = FormatContact.PrenomNom)
    {
        if (idContact <= 0)
            return "";
        return Memoriser("CONTACT", idContact, (int)format, () =>
        {
            var contact = _contacts.TrouveParId(idContact);
            if (contact is null)
                return Inconnu;
            // Assembler drops blank parts, so a contact without a first name gets no leading
            // space.
            string nom = Assembler(" ", contact.Prenom, contact.Nom);
            // The function label is read from the parameters under "FONCTION", with the contact
            // type as the key.
            return format switch
            {
                FormatContact.PrenomNomFonction => Assembler(" ", nom, _parametres.Lire("FONCTION", contact.Type)),
                FormatContact.TiersPrenomNom => Assembler(" - ", TiersDuContact(contact), nom),
                _ => nom,
            };
        });
    }

    /// <summary>Retourne l'adresse mail et le nom d'affichage du contact.</summary>
    public static (string Email, string Nom) ContactInfoMail(long idContact)
    {
        if (idContact <= 0)
            return ("", "");
        var contact = _contacts.TrouveParId(idContact);
        // Not cached. An unknown contact gives an empty address and an explanatory text in the
        // name slot.
        if (contact is null)
            return ("", $"<Contact ID '{idContact}' inconnu !>");
        return (contact.AdresseMail, PrefixeDebug(idContact) + Assembler(" ", contact.Prenom, contact.Nom));
    }

    /// <summary>
    /// Libellé du tiers rattaché au contact lorsqu'il est lié par l'extrémité
    /// « TIERS ».
    /// </summary>
    private static string TiersDuContact(Models.Contact contact)
    {
        // Any other link type gives "". Assembler then drops it, leaving just the name.
        if (contact.LiaisonType != "TIERS")
            return "";
        return Tiers(contact.IdLiaison, FormatTiers.Libelle);
    }

    /// <summary>Durée en heures avec deux décimales.</summary>
    public static string Heures(decimal heures) => $"{heures.ToString("N2", Fr)} H";

    /// <param name="date">Date dont le mois et l'année sont formatés.</param>
    /// <returns>Mois de la date suivi de l'année, ex. « janvier 2025 ».</returns>
    public static string MoisAnnee(DateTime date) => Fr.TextInfo.ToTitleCase(date.ToString("MMMM yyyy", Fr));

    /// <summary>Durée en jours, avec suffixe réservé à l'affichage d'un total.</summary>
    public static string Jours(decimal jours) => $"{Journees(jours)} J";

    /// <summary>Valeur en jours affichée sur le maximum de précision retenu.</summary>
    public static string Journees(decimal jours) => jours.ToString("N" + 3, Fr);

    /// <summary>
    /// Valeur en jours arrondie au centième pour l'affichage courant.
    /// </summary>
    public static string JourneesArrondies(decimal jours) => jours.ToString("0.00", Fr);

    /// <summary>Valeur d'un champ de saisie, sans espace de séparation des milliers.</summary>
    public static string JourneesSaisie(decimal jours) =>
        jours == 0
            ? ""
            : jours.ToString("0." + new string('#', 3), Fr);

    /// <summary>Libellé d'un récapitulatif mensuel selon le format demandé.</summary>
    public static string RecapMois(long idRecap, FormatRecap format = FormatRecap.MoisTiers)
    {
        if (idRecap <= 0)
            return "";
        return Memoriser("RECAP_MOIS", idRecap, (int)format, () =>
        {
            var recap = _recaps.TrouveParId(idRecap);
            if (recap is null)
                return Inconnu;
            // Without a start date the period is "". Assembler then leaves only the other part,
            // with no dangling " - ".
            string periode = recap.PeriodeDebut is { } debut
                ? Fr.TextInfo.ToTitleCase(debut.ToString("MMMM yyyy", Fr))
                : "";
            // The prefix is added once here, while the nested tiers label carries its own.
            // TiersMois in debug mode gives "[5] [3] ACME - Mars 2025".
            string prefixe = PrefixeDebug(idRecap);
            return format switch
            {
                FormatRecap.Mois => prefixe + periode,
                FormatRecap.TiersMois => prefixe + Assembler(" - ", Tiers(recap.IdTiers, FormatTiers.Libelle), periode),
                FormatRecap.MoisMission => prefixe + Assembler(" - ", periode, Mission(recap.IdMission)),
                _ => prefixe + Assembler(" - ", periode, Tiers(recap.IdTiers, FormatTiers.Libelle)),
            };
        });
    }

    /// <summary>Libellé d'une mission à partir de son identifiant.</summary>
    public static string Mission(long idMission)
    {
        if (idMission <= 0)
            return "";
        // The format slot reuses FormatTiers.Libelle (1), giving key "MISSION#id#1#". A missing
        // mission shows "<inconnue>", not Inconnu.
        return Memoriser("MISSION", idMission, (int)FormatTiers.Libelle, () =>
            _missions.TrouveParId(idMission)?.Libelle ?? "<inconnue>");
    }

    /// <summary>Libellé de la liaison d'un rappel (évènement, todo ou mission).</summary>
    public static string Rappel(string liaisonType, long liaisonId)
    {
        string type = (liaisonType ?? "").Trim().ToUpperInvariant();
        // The type is trimmed and upper-cased, and null counts as "". An id of 0 or below stands
        // for a record still being created.
        return type switch
        {
            "EVENTX" => liaisonId > 0 ? "Evènement « " + Evenement(liaisonId) + " »" : "Evènement en cours de création",
            "TODO" => liaisonId > 0 ? "Todo « " + Todo(liaisonId) + " »" : "Todo en cours de création",
            "MISSION" => liaisonId > 0 ? "Mission « " + Mission(liaisonId) + " »" : "Mission en cours de création",
            "" => "<aucune liaison>",
            _ => $"<liaison « {type} » non gérée>",
        };
    }

    /// <summary>Libellé d'un évènement à partir de son identifiant.</summary>
    public static string Evenement(long idEvent)
    {
        if (idEvent <= 0)
            return "";
        // The format slot is fixed at 4, so the key is "EVENTX#id#4#". Clearing the mission or the
        // contact does not refresh this label.
        return Memoriser("EVENTX", idEvent, 4, () =>
        {
            var evenement = _evenements.TrouveParId(idEvent);
            if (evenement is null)
                return Inconnu;
            string contact = evenement.IdContact > 0 ? Contact(evenement.IdContact, FormatContact.PrenomNom) : "";
            // An unknown contact is left out rather than shown as « <inconnu> ».
            string contactEntre = contact.Length > 0 && contact != Inconnu ? $"« {contact} »" : "";
            return Assembler(" - ",
                Mission(evenement.IdMission),
                OutilsDate.VersChaine(evenement.EventDate),
                evenement.HeureLibelle,
                Assembler(" ", evenement.ActionLibelle, contactEntre));
        });
    }

    /// <summary>Libellé d'une todo à partir de son identifiant.</summary>
    public static string Todo(long idTodo)
    {
        if (idTodo <= 0)
            return "";
        return Memoriser("TODO", idTodo, (int)FormatTiers.Libelle, () =>
            _todos.TrouveParId(idTodo)?.Titre ?? "<inconnue>");
    }

    /// <summary>Libellé d'une catégorie de documents à partir de son identifiant.</summary>
    public static string DocCategorie(long idCategorie)
    {
        // Unlike the other labels, an id of 0 or below gives "<aucune>" rather than "".
        if (idCategorie <= 0)
            return "<aucune>";
        return Memoriser("DOC_CATEGORIE", idCategorie, (int)FormatTiers.Libelle, () =>
        {
            using var cx = Database.OuvreConnexion();
            using var cmd = new SqliteCommand("SELECT LIBELLE FROM DOC_CATEGORIE WHERE IDDOC_CATEGORIE = @id", cx);
            cmd.Parameters.AddWithValue("@id", idCategorie);
            // No row gives null, and a NULL column gives DBNull, which the "as string" cast also
            // turns into null; both show "<inconnue>".
            return cmd.ExecuteScalar() as string ?? "<inconnue>";
        });
    }

    /// <summary>Durée formatée, singulier ou pluriel selon la période et la quantité.</summary>
    public static string Duree(int nombre, string periode = "JOUR")
    {
        // The plural starts above 1: 0 gives "0 jour" and 2 gives "2 jours". Any period other than
        // JOUR or ANNEE gives "mois", which does not change in the plural.
        if (periode.Equals("JOUR", StringComparison.OrdinalIgnoreCase))
            return $"{nombre} jour" + (nombre > 1 ? "s" : "");
        if (periode.Equals("ANNEE", StringComparison.OrdinalIgnoreCase))
            return $"{nombre} an" + (nombre > 1 ? "s" : "");
        return $"{nombre} mois";
    }

    /// <summary>Taux de remote, ou « ND » si le ratio est encore à définir.</summary>
    public static string Remote(int tauxRemote, bool nonDefini) => nonDefini ? "ND" : $"{tauxRemote} %";

    /// <summary>
    /// Traduit un délai de rappel stocké sous la forme « UNITE:valeur » en
    /// libellé lisible, ex. « JOUR:3 » → « 3 jours avant ».
    /// </summary>
    public static string DelaiRappel(string delai)
    {
        // The unit comes before the colon and the value after, as in "JOUR:3". The unit ignores
        // case.
        string unite = Outils.ExtraitChaine(delai, 1, ":").Trim().ToUpperInvariant();
        // A value that is not an integer gives "". So does an unknown unit, further down.
        if (!int.TryParse(Outils.ExtraitChaine(delai, 2, ":"), out int valeur))
            return "";
        // "JOUR:1" gives "1 jour avant" and "JOUR:0" gives "0 jour avant".
        string pluriel = valeur > 1 ? "s" : "";
        return unite switch
        {
            "SEC" => $"{valeur} seconde{pluriel} avant",
            "MIN" => $"{valeur} minute{pluriel} avant",
            "HEURE" => $"{valeur} heure{pluriel} avant",
            "JOUR" => $"{valeur} jour{pluriel} avant",
            "SEM" => $"{valeur} semaine{pluriel} avant",
            "MOIS" => $"{valeur} mois avant",
            "TRIM" => $"{valeur} trimestre{pluriel} avant",
            "AN" => $"{valeur} an{pluriel} avant",
            _ => "",
        };
    }

    /// <summary>
    /// Assemble les fragments non vides.
    /// </summary>
    public static string Assembler(string separateur, params string[] fragments)
        => string.Join(separateur, fragments.Where(fragment => !string.IsNullOrWhiteSpace(fragment)));
}

namespace MesMissions.Core;

/// <summary>
/// Le type d'un tiers — client, ESN, éditeur, cabinet de recrutement, autre.
/// </summary>
public sealed class TiersTypesEnum : Enumeration
{
    /// <summary>
    /// Enumeration methods are instance members, so callers go through this shared instance.
    /// </summary>
    public static readonly TiersTypesEnum Instance = new();

    public const string Client = "T_Client";
    public const string Esn = "T_ESN";
    public const string Editeur = "T_Editeur";
    public const string CabinetRecrutement = "T_Recrut";
    public const string Autre = "T_Autre";

    /// <summary>`" [Libellé du type]"`, à ajouter à un titre en une ligne ;
    /// chaîne vide pour un code inconnu ou nul.</summary>
    public string LibelleEncadre(string? code)
    {
        // Libelle returns an empty string for a null, empty or unknown code, so no brackets are
        // added.
        string libelle = Libelle(code);

        // "T_ESN" gives " [ESN]", with the leading space for appending to a title.
        return libelle.Length == 0 ? "" : " [" + libelle + "]";
    }

    /// <summary>
    /// The list order is the display order; each code must equal its constant above.
    /// </summary>
    public override IReadOnlyList<ValeurEnumeree> Valeurs { get; } =
    [
        new("T_Client", "Client"),
        new("T_ESN", "ESN"),
        new("T_Editeur", "Editeur de logiciel"),
        new("T_Recrut", "Cabinet de recrutement"),
        new("T_Autre", "Autre"),
    ];
}

/// <summary>Les actions de la timeline d'une mission.</summary>
public sealed class ActionsEvent : Enumeration
{
    public static readonly ActionsEvent Instance = new();

    /// <summary>
    /// These codes carry accents and mixed case and are compared ordinally, so stored values must
    /// match them exactly.
    /// </summary>
    public const string Postule = "A_Postulé";
    public const string AppelDe = "A_Appel_De";
    public const string AppelVers = "A_Appel_Vers";
    public const string MailDe = "A_Mail_De";
    public const string MailVers = "A_Mail_Vers";
    public const string LinkedInVers = "A_LinkedIn_Vers";
    public const string LinkedInDe = "A_LinkedIn_De";
    public const string LinkedInCommentaire = "A_LinkedIn_Cmt";
    public const string SmsDe = "A_SMS_De";
    public const string SmsVers = "A_SMS_Vers";
    public const string Visio = "A_Visio";
    public const string RdvPris = "A_Rdv_Pris";
    public const string Relancer = "A_Relancer";
    public const string RelanceOk = "A_RelanceOk";
    public const string Divers = "A_Divers";
    public const string Rappel = "A_Rappel";

    /// <summary>Le libellé humain d'une action pour l'affichage ; vide si l'action est absente ou vaut "-1".</summary>
    public string LibelleAction(string? code) =>
        code is not (null or "" or " " or "-1") ? Libelle(code) : "";

    /// <summary>
    /// "-1" is not a code here; LibelleAction returns an empty string for it before any lookup.
    /// </summary>
    public override IReadOnlyList<ValeurEnumeree> Valeurs { get; } =
    [
        new("A_Postulé", "Postulé"),
        new("A_Appel_De", "Appel de"),
        new("A_Appel_Vers", "Appel vers"),
        new("A_Mail_De", "Mail de"),
        new("A_Mail_Vers", "Mail vers"),
        new("A_LinkedIn_Vers", "Msg LinkedIn vers"),
        new("A_LinkedIn_De", "Msg LinkedIn de"),
        new("A_LinkedIn_Cmt", "Commentaire LinkedIn"),
        new("A_SMS_De", "SMS de"),
        new("A_SMS_Vers", "SMS vers"),
        new("A_Visio", "Visio avec"),
        new("A_Rdv_Pris", "Rendez-vous pris"),
        new("A_Relancer", "Relancer"),
        new("A_RelanceOk", "Relance effectuée"),
        new("A_Divers", "Divers"),
        new("A_Rappel", "Rappel"),
    ];
}

/// <summary>Les types de fenêtre d'un rappel : bloquante ou non.</summary>
public sealed class RappelTypes : Enumeration
{
    public static readonly RappelTypes Instance = new();

    /// <summary>
    /// Only these two codes are known; any other stored value gives an empty label.
    /// </summary>
    public const string Bloquant = "R_Bloq";
    public const string NonBloquant = "R_NonBloq";

    public override IReadOnlyList<ValeurEnumeree> Valeurs { get; } =
    [
        new("R_Bloq", "Fenêtre bloquante"),
        new("R_NonBloq", "Fenêtre non bloquante"),
    ];
}

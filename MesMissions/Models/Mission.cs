using MesMissions.Core;

namespace MesMissions.Models;

/// <summary>
/// Une mission : une opportunité suivie de la saisie jusqu'à la fin du contrat.
/// </summary>
public class Mission
{
    /// <summary>
    /// With IdTiers and IdContact at 0, no client or contact is linked.
    /// </summary>
    public long IdMission { get; set; }

    /// <summary>Date de saisie ; à défaut, le jour de la création.</summary>
    public DateTime? DateSaisie { get; set; }

    /// <summary>Code du statut (<see cref="MissionStatuts"/>).</summary>
    public string Statut { get; set; } = "";
    public string Libelle { get; set; } = "";
    public string Reference { get; set; } = "";

    /// <summary>Code du paramètre ORIGINE.</summary>
    public string OrigineCode { get; set; } = "";

    /// <summary>
    /// When DemarrageAsap is true, DemarrageLibelle shows "ASAP" and ignores DateDemarrage.
    /// </summary>
    public DateTime? DateDemarrage { get; set; }
    public bool DemarrageAsap { get; set; }
    /// <summary>
    /// A DureeNombre of 0 or less gives an empty DureeLibelle, whatever DureePeriode holds.
    /// </summary>
    public int DureeNombre { get; set; }

    /// <summary>Unité de la durée : JOUR, MOIS ou ANNEE.</summary>
    public string DureePeriode { get; set; } = "MOIS";

    /// <summary>Taux de télétravail, en %.</summary>
    public int RemoteTaux { get; set; }

    /// <summary>Le taux de télétravail reste à définir.</summary>
    public bool RemoteNonDefini { get; set; }

    /// <summary>Jours travaillés par mois.</summary>
    public int NbJoursTravailles { get; set; }

    /// <summary>Contact principal ; 0 = aucun.</summary>
    public long IdContact { get; set; }

    /// <summary>Client ou ESN ; 0 = aucun.</summary>
    public long IdTiers { get; set; }

    /// <summary>
    /// LieuPrincipal and ListeOutils are free text, not checked by Valider.
    /// </summary>
    public string LieuPrincipal { get; set; } = "";
    public string ListeOutils { get; set; } = "";

    /// <summary>Description de la mission, en HTML.</summary>
    public string DetailMission { get; set; } = "";

    /// <summary>Commentaire, en HTML.</summary>
    public string Commentaire { get; set; } = "";

    /// <summary>Code du paramètre CONTRAT.</summary>
    public string TypeContrat { get; set; } = "";

    /// <summary>TJM proposé.</summary>
    public int TjmDonne { get; set; }

    /// <summary>TJM validé par le client.</summary>
    public int TjmValide { get; set; }

    /// <summary>Intérêt de la mission, de 0 à 5 étoiles.</summary>
    public int Interessant { get; set; }

    /// <summary>Code du paramètre ACTIVITE.</summary>
    public string DomaineActivite { get; set; } = "";

    public DateTime CreationDh { get; set; }
    public DateTime? ModifDh { get; set; }

    /// <summary>Le délai de règlement propre à la mission. Vide par défaut.</summary>
    public DelaiReglement DelaiReglement { get; set; } = DelaiReglement.Vide;

    /// <summary>La mission a ses propres réglages de pointage.</summary>
    public bool PointageSpecifique { get; set; }

    /// <summary>Les réglages de pointage propres à la mission (retenus si <see cref="PointageSpecifique"/>).</summary>
    public ReglagesPointage PointageReglages { get; set; } = ReglagesPointage.Defaut;

    /// <summary>Libellé du tiers, lu par jointure (affichage seulement).</summary>
    public string TiersLibelle { get; set; } = "";

    /// <summary>Type du tiers, lu par jointure (affichage seulement).</summary>
    public string TiersType { get; set; } = "";

    /// <summary>
    /// TjmRetenu uses TjmValide only when above 0. For example, 0 and 550 give 550, while 600 and
    /// 550 give 600. PointageReglages is used only when PointageSpecifique is true.
    /// </summary>
    public string StatutLibelle => MissionStatuts.Instance.Libelle(Statut);

    /// <summary>« ASAP », sinon la date de démarrage.</summary>
    public string DemarrageLibelle => DemarrageAsap ? "ASAP" : OutilsDate.VersChaine(DateDemarrage, "d", "");

    /// <summary>La durée et son unité ; vide sans durée.</summary>
    public string DureeLibelle => DureeNombre > 0 ? Libelles.Duree(DureeNombre, DureePeriode) : "";

    /// <summary>Le taux de télétravail, ou « ND ».</summary>
    public string RemoteLibelle => Libelles.Remote(RemoteTaux, RemoteNonDefini);

    /// <summary>Le TJM validé, sinon le TJM proposé.</summary>
    public int TjmRetenu => TjmValide > 0 ? TjmValide : TjmDonne;

    /// <summary>Les réglages de pointage de la mission s'ils lui sont propres, sinon les réglages généraux.</summary>
    public ReglagesPointage PointageRetenu => PointageSpecifique ? PointageReglages : ReglagesPointage.Generaux;

    /// <summary>
    /// Le libellé est obligatoire.
    /// </summary>
    public string Valider()
    {
        // Only the libellé is required. Interessant, the rates and the TJMs are not range-checked
        // here.
        if (string.IsNullOrWhiteSpace(Libelle))
            return "Le libellé est obligatoire.";
        return "";
    }
}

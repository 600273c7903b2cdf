using MesMissions.Core;
using MesMissions.Models;

namespace MesMissions.Ui.Controls;

/// <summary>
/// Une ligne de la grille : un récapitulatif mensuel, avec ses libellés déjà rendus et ses valeurs de
/// tri remises à leur véritable type – un montant se trie en nombre, une date en date, jamais en texte.
/// </summary>
public sealed class LigneRecap
{
    public LigneRecap(RecapMois recap, string tiers, string mission)
    {
        IdRecap = recap.IdRecapMois;
        MoisLibelle = Libelles.RecapMois(recap.IdRecapMois, Libelles.FormatRecap.Mois);
        // A recap with no start date sorts as DateTime.MinValue, before every dated month in
        // ascending order.
        PeriodeValeur = recap.PeriodeDebut ?? DateTime.MinValue;

        Tiers = tiers;
        Mission = mission;

        HeuresValeur = recap.NbHeures;
        Heures = Libelles.Heures(recap.NbHeures);
        JoursValeur = recap.JoursRetenus;
        Jours = Libelles.Jours(recap.JoursRetenus);
        CaValeur = recap.CaHt;
        CaHt = Configuration.FormateMontant(recap.CaHt);

        // Unvalidated or unbilled rows show an empty cell rather than a "no".
        ValideLibelle = recap.Valide ? "Oui" : "";
        FactureLibelle = recap.Facture ? "Oui" : "";
        // La facturation détaillée se lit sur la ligne même, sans devoir l'ouvrir.
        DetailFacture = recap.DetailFacture;

        FactureLeValeur = recap.FactureLe;
        FactureLeLibelle = OutilsDate.VersChaine(recap.FactureLe);
        // The payment date shows only once the invoice is marked settled, even if a date is
        // stored.
        RegleLibelle = recap.FactureReglee ? OutilsDate.VersChaine(recap.FactureRegleeLe) : "";
        EcheanceValeur = recap.Echeance;
        EcheanceLibelle = OutilsDate.VersChaine(recap.Echeance);
        // The alert is computed once, against today's date at construction. A row kept past
        // midnight keeps the previous day's alert until it is rebuilt.
        Alerte = recap.AlerteEcheance(DateTime.Today);

        // Le CA net n'apparaît que lorsqu'il existe réellement : sans frais ni TVA saisis,
        // il serait un second HT sans aucune information, et l'encombrerait pour rien.
        CaNetValeur = recap.TotalCaNet;
        // A zero or negative net total leaves the cell empty, while CaNetValeur still holds the
        // number for sorting.
        CaNet = recap.TotalCaNet > 0 ? Configuration.FormateMontant(recap.TotalCaNet) : "";

        // Traçabilité de l'état réglé : facture émise, règlement encaissé, montant reçu.
        Facturee = recap.Facture;
        Reglee = recap.FactureReglee;
        MontantRegleValeur = recap.FactureRegleeMontant;
    }

    public long IdRecap { get; }

    public string MoisLibelle { get; }

    public string Tiers { get; }

    public string Mission { get; }

    public string Heures { get; }

    public string Jours { get; }

    public string CaHt { get; }

    public string ValideLibelle { get; }

    public string FactureLibelle { get; }

    public string DetailFacture { get; }

    public string RegleLibelle { get; }

    public string CaNet { get; }

    public string FactureLeLibelle { get; }

    public string EcheanceLibelle { get; }

    public AlerteEcheance Alerte { get; }

    public DateTime PeriodeValeur { get; }

    public decimal HeuresValeur { get; }
    public decimal JoursValeur { get; }
    public decimal CaValeur { get; }

    public decimal CaNetValeur { get; }
    public DateTime? FactureLeValeur { get; }
    public DateTime? EcheanceValeur { get; }

    public bool Facturee { get; }
    public bool Reglee { get; }
    public decimal MontantRegleValeur { get; }
}

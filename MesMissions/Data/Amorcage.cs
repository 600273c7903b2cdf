using MesMissions.Models;
using MesMissions.Core;

namespace MesMissions.Data;

/// <summary>
/// Valeurs semées au premier démarrage afin que les combos ne soient pas vides.
/// </summary>
public static class Amorcage
{
    public static void SemerListesParDefaut()
    {
        var parametres = new ParametreRepository();
        foreach (var valeur in TypesContrat.ParDefaut)
            parametres.SemerSiAbsent("CONTRAT", valeur.Code, valeur.Libelle);

        foreach (var valeur in TypesCharge.ParDefaut)
            parametres.SemerSiAbsent("CHARGE_TYPE", valeur.Code, valeur.Libelle);

        SemerChargesParDefaut();
        SemerEtapesTodo();
    }

    /// <summary>
    /// Etapes de suivi des todos. Semées au premier démarrage, puis
    /// complétées avec toute étape déjà posée sur un todo, afin qu'aucun libellé ne se perde.
    /// </summary>
    public static void SemerEtapesTodo()
    {
        var repository = new TodoEtapeRepository();
        var existantes = repository.ListerTout();

        // The default list is written only when there are no steps at all. Once any step exists,
        // the defaults are never added back.
        if (existantes.Count == 0)
        {
            foreach (var (nom, libelle) in ListesTodo.ParDefaut)
                repository.Enregistrer(new EtapeTodo { Nom = nom, Libelle = libelle });

            // The list is reloaded so the names just saved go into the set below; otherwise a used
            // step with the same name would be saved a second time.
            existantes = repository.ListerTout();
        }

        // Names are compared ordinally, so "Etude" and "etude" count as two different steps.
        var connues = existantes.Select(etape => etape.Nom).ToHashSet(StringComparer.Ordinal);
        foreach (var nom in new TodoRepository().EtapesUtilisees())
        {
            // HashSet.Add returns false for a known name. Because it also adds the name, a name
            // repeated in EtapesUtilisees is saved only once.
            if (!connues.Add(nom))
                continue;

            repository.Enregistrer(new EtapeTodo { Nom = nom, Libelle = ListesTodo.Libelle(nom) });
        }
    }

    /// <summary>Crée les charges par défaut dont le code n'existe pas encore.</summary>
    public static void SemerChargesParDefaut()
    {
        var repository = new ConfigChargeRepository();
        foreach (var charge in ChargesParDefaut)
        {
            // An existing code is skipped, so a configuration already on record is left as it is.
            if (repository.TrouveParCode(charge.Code) != null)
                continue;

            repository.Enregistrer(new ConfigCharge
            {
                Code = charge.Code,
                ChargeType = charge.Type,
                ChargeLibelle = charge.Libelle,
                TypeCalcul = charge.Calcul,
                BaseCalcul = charge.Base,
                MontantCalcul = charge.Valeur,
                Commentaire = "Création automatique le " + DateTime.Today.ToString("dd/MM/yyyy"),
            });
        }
    }

    /// <summary>
    /// A new list is built on each read.
    /// </summary>
    public static IReadOnlyList<string> CodesChargesParDefaut => [.. ChargesParDefaut.Select(charge => charge.Code)];

    /// <summary>
    /// Each entry holds the code, type, label, calculation kind, base and value. SOCIAL is the only
    /// entry with a non-empty base: a CT_Taux calculation on REMUNERATION with value 45.
    /// </summary>
    static readonly IReadOnlyList<ChargeParDefaut> ChargesParDefaut =
    [
        new("REMUN", "REMUNERATION", "Rémunération", "CT_Mnt", "", 0M),
        new("SOCIAL", "CHARGE", "Cotisations sociales", "CT_Taux", "REMUNERATION", 45M),
        new("BANQUE", "CHARGE", "Banque", "CT_Mnt", "", 0M),
        new("COMPTA", "CHARGE", "Comptable", "CT_Mnt", "", 0M),
        new("REPAS", "CHARGE", "Frais de repas", "CT_Jour", "", 10M),
        new("DEPLACEM", "CHARGE", "Déplacements", "CT_Mnt", "", 0M),
        new("FORMATION", "CHARGE", "Formation", "CT_Mnt", "", 0M),
        new("ASSURANCE", "CHARGE", "Assurance", "CT_Mnt", "", 0M),
        new("MUTUELLE", "CHARGE", "Mutuelle / Prévoyance", "CT_Mnt", "", 0M),
        new("DIVERS", "CHARGE", "Charges diverses", "CT_Mnt", "", 0M),
        new("AMORTISS", "CHARGE", "Amortissements", "CT_Mnt", "", 0M),
        new("CFE", "CHARGE", "Cotisation foncière des entreprises", "CT_Mnt", "", 0M),
    ];

    sealed record ChargeParDefaut(
        string Code, string Type, string Libelle, string Calcul, string Base, decimal Valeur);
}

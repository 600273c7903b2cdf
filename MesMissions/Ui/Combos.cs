using MesMissions.Core;
using MesMissions.Data;
using MesMissions.Models;
using MesMissions.Ui.Controls;

namespace MesMissions.Ui;

/// <summary>
/// Le remplissage des listes de choix (<see cref="ChampListe"/>) : énumérations métier, paramètres
/// de la table PARAM, filtres de statut des missions ; et la lecture du code choisi.
/// </summary>
public static class Combos
{
    /// <summary>Code de l'élément « aucun » d'une liste de paramètres (celui que la base ignore).</summary>
    public const string CodeAucun = "-";

    /// <summary>
    /// Remplit la liste avec les valeurs de l'énumération, précédées, si
    /// <paramref name="libelleVide"/> n'est pas vide, d'un élément de code "" (« Toutes les
    /// actions »…). La sélection en cours est gardée si elle existe encore.
    /// </summary>
    public static void ChargerEnumeration(ChampListe liste, Enumeration valeurs, string libelleVide = "")
    {
        var elements = new List<ElementCombo>();
        if (!string.IsNullOrEmpty(libelleVide))
        {
            // Enumerations use "" for the empty item, while parameter lists use CodeAucun. Code
            // that reads a selection must expect the right one.
            elements.Add(new ElementCombo("", libelleVide));
        }
        elements.AddRange(valeurs.Valeurs.Select(valeur => new ElementCombo(valeur.Code, valeur.Libelle)));
        Definir(liste, elements);
    }

    /// <summary>
    /// Remplit la liste avec les paramètres de type <paramref name="typeParam"/> (table PARAM,
    /// triés par libellé), précédés, si <paramref name="libelleVide"/> n'est pas vide, de
    /// l'élément « aucun » (<see cref="CodeAucun"/>). Quand la table n'a aucun paramètre de ce
    /// type, <paramref name="secours"/> en tient lieu. La sélection en cours est gardée si elle
    /// existe encore.
    /// </summary>
    public static void ChargerParam(ChampListe liste, string typeParam, string libelleVide,
        IEnumerable<ElementCombo>? secours = null)
    {
        var elements = new List<ElementCombo>();
        if (!string.IsNullOrEmpty(libelleVide))
        {
            elements.Add(new ElementCombo(CodeAucun, libelleVide));
        }

        // Every call queries the PARAM table again.
        List<Parametre> parametres = new ParametreRepository().Lister(typeParam);
        if (parametres.Count > 0)
        {
            // A parameter with an empty Valeur shows its Code instead.
            elements.AddRange(parametres.Select(parametre =>
                new ElementCombo(parametre.Code, parametre.Valeur.Length > 0 ? parametre.Valeur : parametre.Code)));
        }
        else if (secours is not null)
        {
            // The fallback applies only when the table has no parameter of this type. With
            // neither, the list holds only the "none" item, or nothing.
            elements.AddRange(secours);
        }
        Definir(liste, elements);
    }

    /// <summary>
    /// Le code choisi, tel qu'il s'enregistre : "" quand rien n'est choisi ou que l'élément
    /// choisi est « aucun » (« - » ou « -1 »).
    /// </summary>
    public static string CodeSelectionne(ChampListe liste)
    {
        string code = liste.Code;
        // "-1" is also read as "none" and saved as "".
        return code is CodeAucun or "-1" ? "" : code;
    }

    /// <summary>
    /// Les choix du filtre de statut des listes de missions : tous (« - »), les actifs (« # »),
    /// ceux en cours d'entretien (« #EC »), puis chaque statut (voir
    /// <see cref="ReglesMetier.FiltreStatutExclut"/>).
    /// </summary>
    public static IEnumerable<ElementCombo> StatutsMission()
    {
        // The three filters come first, in this order, before the individual statuses.
        var elements = new List<ElementCombo>
        {
            new(CodeAucun, "Tous les statuts"),
            new(ReglesMetier.FiltreStatutActifs, "Statuts actifs"),
            new(ReglesMetier.FiltreStatutEnCours, "En cours d'entretien"),
        };
        elements.AddRange(MissionStatuts.Instance.Valeurs.Select(valeur => new ElementCombo(valeur.Code, valeur.Libelle)));
        return elements;
    }

    /// <summary>Pose les éléments en gardant, sans événement, la sélection en cours.</summary>
    private static void Definir(ChampListe liste, List<ElementCombo> elements)
    {
        // The selection is read before Definir replaces the items.
        string selection = liste.Code;
        liste.Definir(elements);
        // An empty or vanished selection is not restored, so the list keeps the state Definir
        // left.
        if (selection.Length > 0 && elements.Any(element => element.Code == selection))
        {
            liste.SelectionnerSansEvenement(selection);
        }
    }
}

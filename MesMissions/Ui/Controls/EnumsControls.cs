/*
 * Declares a list-item selection contract and four display-mode enums.
 */
namespace MesMissions.Ui.Controls;

public interface IElementListe {
    /// <summary>
    /// Write-only, so implementers receive selection changes but expose no selection state.
    /// </summary>
    bool Selectionne { set; }
}

public enum ModeCalendrier {
    Semaine,
    DeuxSemaines,
    Mois,
}

public enum ModePlanning {
    Jour,
    Semaine,
    Mois,
}

public enum StyleValeur {
    Grande,
    Normale,
    Attenuee,
}

public enum VarianteBouton {
    Rempli,
    Teinte,
    Contour,
    Texte,
    Danger,
}

/*
 * Edits a payment delay through three ChampListe lists: a day count, a counting option and a day
 * of the month. The lists are filled once in the constructor. Each selection change re-evaluates
 * which lists are enabled and raises Modifie, unless Definir is loading a value. Valeur rebuilds a
 * DelaiReglement from the three current codes, and ValeurStockee composes it into a string.
 */
using System.ComponentModel;
using System.Globalization;
using MesMissions.Core;

namespace MesMissions.Ui.Controls;

/// <summary>
/// Délai de règlement saisi en trois listes déroulantes :
/// durée, comptage (jours suivant / terme) et jour du mois.
/// </summary>
public class ChampDelaiReglement : Control, IControleTheme
{
    /// <summary>Largeur confortable pour afficher les trois listes côte à côte.</summary>
    public const int LargeurConseillee = 530;

    private const int LargeurJours = 180;
    private const int LargeurOption = 190;
    private const int LargeurJourDuMois = 140;

    private bool _chargementEnCours;

    private readonly ChampListe _jours = new() { Libelle = "Délai de règlement" };
    private readonly ChampListe _option = new() { Libelle = "Option" };
    private readonly ChampListe _jourDuMois = new() { Libelle = "Jour du mois" };

    public ChampDelaiReglement() {
        // The "0" entry stands for no delay. Entier turns it into 0, which disables the other two
        // lists.
        _jours.Definir([new ElementCombo("0", "<aucun>"),
            .. DelaiReglement.JoursProposes.Select(jours => new ElementCombo(
                jours.ToString(CultureInfo.InvariantCulture), $"{jours} jours"))]);
        _option.Definir(DelaiReglement.Options.Select(
            option => new ElementCombo(option.Code, option.Libelle)));
        _jourDuMois.Definir(Enumerable.Range(1, 31).Select(jour => new ElementCombo(
            jour.ToString(CultureInfo.InvariantCulture), jour.ToString(CultureInfo.InvariantCulture))));

        _jours.SelectionModifiee += (_, _) => SurSaisie();
        _option.SelectionModifiee += (_, _) => SurSaisie();
        _jourDuMois.SelectionModifiee += (_, _) => SurSaisie();

        Controls.AddRange([_jours, _option, _jourDuMois]);
        Definir(DelaiReglement.Vide);
    }

    [Browsable(false)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public DelaiReglement Valeur => DelaiReglement.Creer(
        Entier(_jours.Code), _option.Code, Entier(_jourDuMois.Code));

    /// <summary>Chaîne normalisée de la valeur, dans le format stocké en base.</summary>
    [Browsable(false)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public string ValeurStockee => Valeur.Composer();

    public event EventHandler? Modifie;

    public void Definir(DelaiReglement delai) {
        // The flag suppresses Modifie while a value is loaded. The finally block clears it even if
        // a selection throws.
        _chargementEnCours = true;
        try {
            _jours.SelectionnerSansEvenement(delai.Jours.ToString(CultureInfo.InvariantCulture));
            _option.SelectionnerSansEvenement(delai.Option);
            // A day of the month of 0 or less is shown as 1, so the list always selects one of its
            // 1 to 31 entries.
            _jourDuMois.SelectionnerSansEvenement(
                (delai.JourDuMois > 0 ? delai.JourDuMois : 1).ToString(CultureInfo.InvariantCulture));
            AppliquerDisponibilite();
        } finally {
            _chargementEnCours = false;
        }
    }

    private void SurSaisie() {
        AppliquerDisponibilite();
        if (!_chargementEnCours) { Modifie?.Invoke(this, EventArgs.Empty); }
    }

    private void AppliquerDisponibilite() {
        bool actif = Entier(_jours.Code) > 0;
        _option.Enabled = actif;
        // Options are only meaningful with a delay, and the day of the month applies only to the
        // "LE" option.
        _jourDuMois.Enabled = actif && _option.Code == "LE";
        _option.Invalidate();
        _jourDuMois.Invalidate();
    }

    protected override void OnSizeChanged(EventArgs e) {
        base.OnSizeChanged(e);

        _jours.SetBounds(0, 0, LargeurJours, Height);
        // This leaves a 10-pixel gap after the 180-wide first list. The third list starts at 180 +
        // 10 + 190 + 10 = 390 and ends at 530, matching LargeurConseillee.
        _option.SetBounds(LargeurOption, 0, LargeurOption, Height);
        _jourDuMois.SetBounds(180 + 10 + LargeurOption + 10, 0, LargeurJourDuMois, Height);
    }
    public bool ThemerLesEnfants => true;

    public void RafraichirTheme() => Invalidate();

    /// <summary>
    /// An empty or non-numeric code gives 0, which is read as no delay.
    /// </summary>
    private static int Entier(string texte) =>
        int.TryParse(texte, NumberStyles.Integer, CultureInfo.InvariantCulture, out int valeur)
            ? valeur : 0;
}

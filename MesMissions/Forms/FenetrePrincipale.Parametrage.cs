using MesMissions.Core;
using MesMissions.Core.Ia;
using MesMissions.Data;
using MesMissions.Models;
using MesMissions.Ui;

namespace MesMissions.Forms;

/// <summary>
/// Paramétrage : configuration générale, listes de codes, styles HTML, réponses mémorisées,
/// outils externes et base de données ; menu Outils : les outils externes actifs.
/// </summary>
public sealed partial class FenetrePrincipale
{
    /// <summary>Les listes de codes gérées par <see cref="ParamConfigForm"/> : type et titre.</summary>
    private static readonly (string Type, string Titre)[] ListesDeCodes =
    [
        ("ORIGINE", "Origines"),
        ("ACTIVITE", "Domaines d'activité"),
        ("CONTRAT", "Types de contrat"),
        ("FONCTION", "Fonctions des contacts"),
        ("REG_LANGUE", "Registres de langue"),
        ("PREV_TYPE", "Types de prévision"),
        ("PREV_STT", "Statuts de prévision"),
        (RubriquesMissionIa.TypeParam, "Rubriques d'analyse IA des missions"),
    ];

    /// <summary>Les entrées du menu Outils qui lancent un outil externe, refaites à chaque ouverture.</summary>
    private readonly List<ToolStripItem> _entreesOutils = [];

    partial void BrancherParametrage()
    {
        Entree(_menuParametrage, "Configuration générale…", () => Ouvrir<ConfigGeneraleForm>());
        var listes = new ToolStripMenuItem("Listes de codes");
        // Each entry captures its own type and title. A list already open for that type is
        // activated rather than opened a second time.
        foreach (var (type, titre) in ListesDeCodes)
            Entree(listes, titre + "…", () => FenetresMdi.OuvrirOuActiver(
                () => new ParamConfigForm(type, titre), fenetre => fenetre.TypeParam == type));
        _menuParametrage.DropDownItems.Add(listes);
        Entree(_menuParametrage, "Styles du champ HTML…", () => Ouvrir<StyleHtmlConfigForm>());
        Entree(_menuParametrage, "Réponses mémorisées…", () => Ouvrir<DialogueConfigListForm>());
        Entree(_menuParametrage, "Outils externes…", () =>
        {
            // Le menu Outils peut apparaître ou disparaître selon les outils actifs.
            if (Ouvrir<OutilExterneConfigForm>() is { } fenetre)
                fenetre.FormClosed += (_, _) => ChargerOutils();
        });
        Entree(_menuParametrage, "Base de données…", () => Ouvrir<BaseDonneesForm>());

        if (Configuration.ModeDebug)
            Entree(_menuOutils, "Licences (debug)…", () => Ouvrir<OutilLicenceForm>());
        ChargerOutils();
        // The list is rebuilt on every opening, so outils changed elsewhere show up without a
        // restart.
        _menuOutils.DropDownOpening += (_, _) => ChargerOutils();
    }

    /// <summary>Remet en tête du menu Outils un lanceur par outil externe actif.</summary>
    private void ChargerOutils()
    {
        // Only the entries this method added are removed and disposed. The fixed Outils entries
        // stay.
        foreach (var entree in _entreesOutils)
        {
            _menuOutils.DropDownItems.Remove(entree);
            entree.Dispose();
        }
        _entreesOutils.Clear();

        foreach (var outil in new OutilExterneRepository().ListerActifs())
        {
            var entree = new ToolStripMenuItem(outil.Libelle);
            entree.Click += (_, _) => LancerOutil(outil);
            _entreesOutils.Add(entree);
        }
        // The count is taken after the removals, so the separator appears only when fixed entries
        // follow. At the first call, made before the IA and Notes parts add theirs, it may be
        // missing until the menu is next opened.
        if (_entreesOutils.Count > 0 && _menuOutils.DropDownItems.Count > 0)
            _entreesOutils.Add(new ToolStripSeparator());
        // Insertion at 0..n-1 puts the outils at the head in order, with the separator between
        // them and the fixed entries.
        for (var i = 0; i < _entreesOutils.Count; i++)
            _menuOutils.DropDownItems.Insert(i, _entreesOutils[i]);
        // With no outil and no fixed entry, the whole Outils menu is hidden.
        _menuOutils.Visible = _menuOutils.DropDownItems.Count > 0;
    }

    private void LancerOutil(OutilExterne outil)
    {
        // A declined confirmation stops the launch. Outils without Confirmer start directly.
        if (outil.Confirmer && !DialogueConfirmationForm.Demander(this, outil.CodeDialogue,
                "Lancement de l'outil « " + outil.Libelle + " »", "Outils",
                "Lancer « " + outil.Libelle + " » ?" + Environment.NewLine + Environment.NewLine
                + LanceurOutil.Apercu(outil)))
            return;

        // An empty string means the launch went through. Any other text is shown as a warning.
        var erreur = LanceurOutil.Lancer(outil);
        if (erreur.Length > 0)
            MessageBox.Show(this, erreur, "Outils", MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }
}

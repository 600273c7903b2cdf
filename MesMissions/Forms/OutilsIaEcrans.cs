/*
 * Registers in a RegistreOutilsIa three assistant tools that open a mission, contact or tiers
 * detail window from one identifier argument. Each tool parses its argument with Identifiant and
 * passes an opening lambda to Ouvrir, which rejects identifiers of zero or less and runs the
 * lambda on the host control's thread through Invoke when called from another thread. The mission
 * tool succeeds only when OuvrirOuActiver returns a window; the contact and tiers tools show a
 * modal dialog and report success once it closes.
 */
using MesMissions.Core.Ia;
using MesMissions.Data;
using MesMissions.Ui;
using System.Windows.Forms;

namespace MesMissions.Forms;

/// <summary>
/// Les outils d'ouverture d'une fiche par l'assistant.
///
/// L'ouverture se fait sur le fil de l'interface hôte.
/// </summary>
public static class OutilsIaEcrans
{
    public static void Inscrire(RegistreOutilsIa registre, Control interfaceHote)
    {
        registre.Ajouter(new OutilIa(
            "MISSION_OuvrirDétail",
            "Ouvrir le détail d'une mission selon son ID",
            "Ouvrir le détail d'une mission selon son ID.",
            new[] { new ParametreOutil("pID", "Identifiant unique de la mission") },
            arguments => Ouvrir(interfaceHote, Identifiant(arguments, "pID"), id =>
                FenetresMdi.OuvrirOuActiver(() => new MissionDetailForm(id),
                    fenetre => fenetre.IdMissionOuverte == id) is not null)));

        registre.Ajouter(new OutilIa(
            "CONTACT_OuvrirDétail",
            "Ouvrir le détail d'un contact selon son ID",
            "Ouvrir le détail d'un contact selon son ID.",
            new[] { new ParametreOutil("pIDContact", "Identifiant unique du contact") },
            arguments => Ouvrir(interfaceHote, Identifiant(arguments, "pIDContact"), id =>
            {
                // IdLiaison is read from the stored contact; an unknown contact gives 0.
                using var dialogue = new ContactDetailForm(id, new ContactRepository().TrouveParId(id)?.IdLiaison ?? 0);
                // ShowDialog blocks until the user closes the dialog, so the tool result and any
                // thread waiting in Invoke wait as well.
                dialogue.ShowDialog(FenetresMdi.Conteneur);
                return true;
            })));

        registre.Ajouter(new OutilIa(
            "TIERS_OuvrirDétail",
            "Ouvrir le détail d'un tiers selon son ID",
            "Ouvrir le détail d'un tiers selon son ID.",
            new[] { new ParametreOutil("pIDTiers", "Identifiant unique du tiers") },
            arguments => Ouvrir(interfaceHote, Identifiant(arguments, "pIDTiers"), id =>
            {
                using var dialogue = new TiersDetailForm(id, "");
                dialogue.ShowDialog(FenetresMdi.Conteneur);
                return true;
            })));
    }

    private static ResultatOutil Ouvrir(Control interfaceHote, long id, Func<long, bool> ouverture)
    {
        // Identifiant returns 0 for a missing or unparsable argument, so this check also rejects
        // those.
        if (id <= 0)
            return ResultatOutil.Echoue();
        // Invoke runs the lambda synchronously on the UI thread and returns its bool boxed as an
        // object.
        var ouverte = interfaceHote.InvokeRequired
            ? (bool)interfaceHote.Invoke(ouverture, id)
            : ouverture(id);
        return ouverte ? ResultatOutil.Reussi() : ResultatOutil.Echoue();
    }

    /// <summary>
    /// " 42 " gives 42 after trimming; "abc" or a missing key gives 0.
    /// </summary>
    private static long Identifiant(IReadOnlyDictionary<string, string> arguments, string nom) =>
        arguments.TryGetValue(nom, out var valeur) && long.TryParse(valeur.Trim(), out var id) ? id : 0;
}

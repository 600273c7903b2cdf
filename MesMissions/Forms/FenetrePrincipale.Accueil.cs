using MesMissions.Core;
using MesMissions.Ui.Controls;
using Microsoft.Win32;

namespace MesMissions.Forms;

/// <summary>L'accueil : le tableau de bord en tête de la fenêtre, la saisie de la licence, le verrouillage.</summary>
public sealed partial class FenetrePrincipale
{
    /// <summary>Le tableau de bord, ancré en haut du conteneur, au-dessus des écrans ; les autres parties y branchent leurs tuiles.</summary>
    private readonly TableauBord _tableauBord = new() { Dock = DockStyle.Top, Height = 170, Padding = new Padding(10) };

    partial void BrancherAccueil()
    {
        Controls.Add(_tableauBord);
        // Le dernier contrôle de la liste est ancré le premier : la barre de menus reste au bord, le tableau dessous.
        Controls.SetChildIndex(_tableauBord, Controls.GetChildIndex(_barre));
        _tableauBord.LicenceDemandee += (_, _) => SaisirLicence(this, _tableauBord);
        // Un écran activé ou fermé a pu changer ce que montrent les tuiles (Mono ne signale pas la fermeture
        // du dernier écran par MdiChildActivate : sa fermeture est suivie à part).
        MdiChildActivate += (_, _) =>
        {
            if (ActiveMdiChild is { } ecran)
            {
                // Removing first keeps a single handler when the same screen is activated again;
                // without it, each activation would add one more reload when it closes.
                ecran.FormClosed -= SurEcranFerme;
                ecran.FormClosed += SurEcranFerme;
            }
            _tableauBord.Recharger();
        };
        _tableauBord.Recharger();

        SystemEvents.SessionSwitch += SurSessionBasculee;
        // SystemEvents holds its handlers beyond this window, so the handler is removed on close;
        // otherwise a closed window would still receive session switches.
        FormClosed += (_, _) => SystemEvents.SessionSwitch -= SurSessionBasculee;
    }

    private void SurEcranFerme(object? expediteur, FormClosedEventArgs evenement) => _tableauBord.Recharger();

    /// <summary>Saisie d'une clé de licence : <see cref="SecuriteLicence.Enregistrer"/> la vérifie, dit pourquoi
    /// elle est refusée ou l'enregistre ; le tableau de bord reprend alors la nouvelle date.</summary>
    internal static void SaisirLicence(IWin32Window proprietaire, TableauBord tableauBord)
    {
        using var saisie = new SaisieValeurForm("Clé de licence",
            "Clé de licence (installation n° " + IdentiteBase.Numero() + ")", validation: SecuriteLicence.Enregistrer);
        // A cancelled entry leaves the dashboard as it is. Only an accepted key changes the
        // licence date it shows.
        if (saisie.ShowDialog(proprietaire) == DialogResult.OK)
            tableauBord.Recharger();
    }

    /// <summary>Le verrouillage de la session arrive d'un autre fil : il est traité sur celui de la fenêtre.</summary>
    private void SurSessionBasculee(object? expediteur, SessionSwitchEventArgs evenement)
    {
        var raison = evenement.Reason;
        // The reason is captured before queuing. BeginInvoke returns at once, so the system event
        // thread is not held while the unlock dialog is open.
        BeginInvoke(new Action(() => Verrouiller(this, raison)));
    }

    /// <summary>
    /// Session verrouillée et <see cref="Configuration.VerrouillageAutoSession"/> : l'application se verrouille
    /// à son tour, jusqu'à la saisie du code d'accès (« Quitter » ferme l'application).
    /// </summary>
    internal static void Verrouiller(Form proprietaire, SessionSwitchReason raison)
    {
        // Only a lock acts here. Unlock, logon and other reasons are ignored, and so is a lock
        // when the setting is off.
        if (raison != SessionSwitchReason.SessionLock || !Configuration.VerrouillageAutoSession)
            return;
        using var deverrouillage = new FormConnexion(ModeConnexion.Deverrouillage);
        deverrouillage.ShowDialog(proprietaire);
    }
}

/*
 * On Load, an oversized form that is in the normal state and not an MDI child is shrunk to the
 * working area of its owner's screen, or of its own. It is then centred on the owner if
 * CenterParent is set, and on that area otherwise.
 */
namespace MesMissions.Ui;

/// <summary>
/// Ramène dans la zone de travail de l'écran un formulaire plus grand qu'elle, et le
/// recentre sur son propriétaire ou sur l'écran.
/// </summary>
public static class TailleEcran
{
    public static void Contenir(Form fenetre)
    {
        fenetre.Load += (_, _) => Ajuster(fenetre);
    }

    private static void Ajuster(Form fenetre)
    {
        if (fenetre.WindowState != FormWindowState.Normal || fenetre.MdiParent is not null) return;

        var proprietaire = fenetre.Owner;
        var ecran = Screen.FromControl(proprietaire ?? (Control)fenetre).WorkingArea;
        if (fenetre.Width <= ecran.Width && fenetre.Height <= ecran.Height) return;

        // Only the overflowing dimension shrinks: an 800 by 2000 form on a 1920 by 1040 area
        // becomes 800 by 1040.
        var taille = new Size(Math.Min(fenetre.Width, ecran.Width), Math.Min(fenetre.Height, ecran.Height));
        var centre = proprietaire is not null && fenetre.StartPosition == FormStartPosition.CenterParent
            ? proprietaire.Bounds
            : ecran;
        int x = centre.Left + (centre.Width - taille.Width) / 2;
        int y = centre.Top + (centre.Height - taille.Height) / 2;
        // Manual placement stops automatic start positioning from replacing the bounds set below.
        fenetre.StartPosition = FormStartPosition.Manual;
        fenetre.Bounds = new Rectangle(
            Math.Clamp(x, ecran.Left, Math.Max(ecran.Left, ecran.Right - taille.Width)),
            Math.Clamp(y, ecran.Top, Math.Max(ecran.Top, ecran.Bottom - taille.Height)),
            taille.Width, taille.Height);
    }
}

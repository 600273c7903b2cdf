using MesMissions.Core;

namespace MesMissions.Ui;

/// <summary>
/// Le « toast » : un court message posé en bas de la fenêtre, qui disparaît seul au bout de la
/// durée réglée (<see cref="Configuration.ToastDelai"/>, paramètre TOAST_DELAI) ou d'un clic.
/// Il ne prend pas le focus et n'interrompt pas la saisie.
/// </summary>
public static class Toast
{
    /// <summary>Affiche <paramref name="message"/> sur <paramref name="fenetre"/>, à la place du toast précédent.</summary>
    public static void Afficher(Form fenetre, string message) => Poser(fenetre, message, echec: false);

    /// <summary>
    /// Le compte rendu d'un enregistrement : « Enregistrement effectué », ou, dans la couleur
    /// d'erreur, « Enregistrement non effectué » quand <paramref name="reussi"/> est faux (la fiche
    /// a déjà dit pourquoi).
    /// </summary>
    public static void Enregistrement(Form fenetre, bool reussi)
        => Poser(fenetre, reussi ? "Enregistrement effectué" : "Enregistrement non effectué", echec: !reussi);

    private static void Poser(Form fenetre, string message, bool echec)
    {
        // Nothing is shown on a window that is closing or disposed, or for a blank message.
        if (fenetre is null || fenetre.IsDisposed || fenetre.Disposing || string.IsNullOrWhiteSpace(message))
        {
            return;
        }
        // Controls may only be touched on the UI thread. The call is re-posted there and returns
        // at once; the posted call runs every check again.
        if (fenetre.InvokeRequired)
        {
            fenetre.BeginInvoke(new Action(() => Poser(fenetre, message, echec)));
            return;
        }

        // The list is copied before disposing, because disposing a bubble removes it from Controls
        // while it is being enumerated. Each window keeps at most one toast.
        foreach (BulleToast precedente in fenetre.Controls.OfType<BulleToast>().ToList())
        {
            precedente.Dispose();
        }

        var bulle = new BulleToast(fenetre, message.Trim(), echec, Configuration.ToastDelai);
        fenetre.Controls.Add(bulle);
        bulle.Placer();
        // This draws the bubble above the controls that were added before it.
        bulle.BringToFront();
    }

    /// <summary>La bulle elle-même : dessinée à la main, retirée par sa minuterie.</summary>
    private sealed class BulleToast : Control
    {
        private const int LargeurMax = 560;
        private const int Marge = 16;
        private const int EcartBas = 72;   // au-dessus de la barre d'actions des fiches
        private static readonly Padding Interieur = new(20, 12, 20, 12);

        private readonly Form _fenetre;
        private readonly bool _echec;
        private readonly System.Windows.Forms.Timer _minuterie = new();

        public BulleToast(Form fenetre, string message, bool echec, TimeSpan delai)
        {
            _fenetre = fenetre;
            _echec = echec;
            Text = message;
            Font = Typographie.Corps;
            TabStop = false;
            Cursor = Cursors.Hand;
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint
                   | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
            SetStyle(ControlStyles.Selectable, false);

            // Timer.Interval is an int and must be positive, so the delay is clamped to between
            // 500 ms and int.MaxValue. For example, 3 s gives 3000 and 0 s gives 500.
            _minuterie.Interval = (int)Math.Max(500, Math.Min(int.MaxValue, delai.TotalMilliseconds));
            // Both the tick and a click dispose the bubble, which stops the timer and unhooks the
            // window in Dispose.
            _minuterie.Tick += (_, _) => Dispose();
            _minuterie.Start();

            Click += (_, _) => Dispose();
            // The window now holds a reference to this bubble until Dispose removes the handler.
            _fenetre.Resize += SurRedimensionnement;
        }

        private Color Fond => _echec ? Theme.Couleurs.Erreur : Theme.Couleurs.SurSurface;

        private Color Encre => _echec ? Color.White : Theme.Couleurs.Surface;

        /// <summary>Centre la bulle en bas de la zone cliente, à sa taille de texte.</summary>
        public void Placer()
        {
            Size zone = _fenetre.ClientSize;
            // The text width is 560 minus 40 of padding, which is 520. On small windows it is
            // narrower but never below 80. For a client width of 400: min(560, 368) − 40 = 328.
            int largeurTexteMax = Math.Max(80, Math.Min(LargeurMax, zone.Width - 2 * Marge) - Interieur.Horizontal);
            Size texte = TextRenderer.MeasureText(Text, Font, new Size(largeurTexteMax, int.MaxValue),
                TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix);
            var taille = new Size(
                Math.Min(largeurTexteMax, texte.Width) + Interieur.Horizontal,
                texte.Height + Interieur.Vertical);

            // The bubble normally sits 72 px above the bottom. If that would bring it within 16 px
            // of the top, it drops to 16 px from the bottom, and to 0 if even that does not fit.
            int bas = zone.Height - taille.Height - EcartBas;
            if (bas < Marge)
            {
                bas = Math.Max(0, zone.Height - taille.Height - Marge);
            }
            Bounds = new Rectangle(Math.Max(0, (zone.Width - taille.Width) / 2), bas, taille.Width, taille.Height);

            // The region clips the corners. The region it replaces is disposed here.
            using var contour = Dessin.RectangleArrondi(new RectangleF(0, 0, Width, Height), 8);
            Region? ancienne = Region;
            Region = new Region(contour);
            ancienne?.Dispose();
        }

        private void SurRedimensionnement(object? expediteur, EventArgs e)
        {
            if (!IsDisposed)
            {
                Placer();
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Dessin.PreparerRendu(e.Graphics);
            e.Graphics.Clear(Fond);
            Rectangle texte = new(Interieur.Left, Interieur.Top, Width - Interieur.Horizontal, Height - Interieur.Vertical);
            TextRenderer.DrawText(e.Graphics, Text, Font, texte, Encre,
                TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix | TextFormatFlags.HorizontalCenter
                | TextFormatFlags.VerticalCenter);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _minuterie.Stop();
                _minuterie.Dispose();
                // Unhooking stops the window from calling Placer on a disposed bubble.
                _fenetre.Resize -= SurRedimensionnement;
            }
            base.Dispose(disposing);
        }
    }
}

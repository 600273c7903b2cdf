using System.Globalization;

namespace MesMissions.Ui;

/// <summary>
/// Retient la place, la taille et l'agrandissement d'une fenêtre d'une ouverture à l'autre, dans
/// PARAM (TYPE MEMOIRE_FENETRE, VALEUR « x;y;largeur;hauteur;agrandie »).
///
/// Une fenêtre fille MDI est placée dans la fenêtre principale, une fenêtre libre sur l'écran :
/// les deux places ne se valent pas, elles sont retenues sous deux clés (« cle » et
/// « cle_MDI »). La place est reprise au chargement, ramenée dans la zone visible, et retenue à la
/// fermeture.
/// </summary>
public static class MemoireFenetre
{
    private const string SuffixeMdi = "_MDI";

    /// <summary>
    /// Suit la fenêtre sous <paramref name="cle"/>. Avec <paramref name="mdi"/> faux, la fenêtre
    /// est déclarée libre : ouverte malgré tout en fille MDI, elle n'est pas suivie.
    /// </summary>
    public static void Suivre(Form fenetre, string cle, bool mdi = true)
    {
        string? code = null;
        fenetre.Load += (_, _) =>
        {
            code = fenetre.IsMdiChild ? (mdi ? cle + SuffixeMdi : null) : cle;
            if (code is not null)
            {
                Restaurer(fenetre, Analyser(MemoireParametres.Lire(MemoireParametres.TypeFenetres, code)));
            }
        };
        fenetre.FormClosed += (_, _) =>
        {
            if (code is not null)
            {
                Retenir(fenetre, code);
            }
        };
    }

    /// <summary>
    /// Suit la fenêtre seulement quand elle s'ouvre hors de la fenêtre principale (dialogue ou
    /// fenêtre libre) ; en fille MDI, sa place est celle que lui donne la fenêtre principale.
    /// </summary>
    public static void SuivreHorsMdi(Form fenetre, string cle) => Suivre(fenetre, cle, mdi: false);

    /// <summary>Une place retenue.</summary>
    private sealed record Place(Rectangle Zone, bool Agrandie);

    private static Place? Analyser(string texte)
    {
        string[] morceaux = texte.Split(';');
        if (morceaux.Length < 4)
        {
            return null;
        }

        var nombres = new int[4];
        for (int i = 0; i < 4; i++)
        {
            if (!int.TryParse(morceaux[i].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out nombres[i]))
            {
                return null;
            }
        }
        if (nombres[2] <= 0 || nombres[3] <= 0)
        {
            return null;
        }

        bool agrandie = morceaux.Length > 4 && morceaux[4].Trim() == "1";
        return new Place(new Rectangle(nombres[0], nombres[1], nombres[2], nombres[3]), agrandie);
    }

    private static void Restaurer(Form fenetre, Place? place)
    {
        if (place is null)
        {
            return;
        }

        // La zone où la fenêtre doit rester visible : la fenêtre principale pour une fille,
        // l'écran le plus proche sinon.
        Rectangle visible = fenetre.IsMdiChild
            ? ZoneMdi(fenetre)
            : Screen.FromRectangle(place.Zone).WorkingArea;
        if (visible.Width <= 0 || visible.Height <= 0)
        {
            return;
        }

        bool redimensionnable = fenetre.FormBorderStyle is FormBorderStyle.Sizable or FormBorderStyle.SizableToolWindow;
        Size taille = redimensionnable
            ? new Size(Math.Min(place.Zone.Width, visible.Width), Math.Min(place.Zone.Height, visible.Height))
            : fenetre.Size;
        int x = Math.Max(visible.Left, Math.Min(place.Zone.X, visible.Right - taille.Width));
        int y = Math.Max(visible.Top, Math.Min(place.Zone.Y, visible.Bottom - taille.Height));

        fenetre.StartPosition = FormStartPosition.Manual;
        fenetre.Bounds = new Rectangle(new Point(x, y), taille);
        if (place.Agrandie && fenetre.MaximizeBox && redimensionnable)
        {
            fenetre.WindowState = FormWindowState.Maximized;
        }
    }

    /// <summary>La zone cliente de la fenêtre principale où s'affichent les filles.</summary>
    private static Rectangle ZoneMdi(Form fille)
    {
        Form? principale = fille.MdiParent;
        MdiClient? client = principale?.Controls.OfType<MdiClient>().FirstOrDefault();
        return client?.ClientRectangle ?? principale?.ClientRectangle ?? Rectangle.Empty;
    }

    private static void Retenir(Form fenetre, string code)
    {
        // Réduite ou agrandie, la fenêtre est retenue à sa place « normale ».
        Rectangle zone = fenetre.WindowState == FormWindowState.Normal ? fenetre.Bounds : fenetre.RestoreBounds;
        if (zone.Width <= 0 || zone.Height <= 0)
        {
            return;
        }

        bool agrandie = fenetre.WindowState == FormWindowState.Maximized;
        string texte = string.Join(";",
            new[] { zone.X, zone.Y, zone.Width, zone.Height, agrandie ? 1 : 0 }
                .Select(nombre => nombre.ToString(CultureInfo.InvariantCulture)));
        MemoireParametres.Ecrire(MemoireParametres.TypeFenetres, code, texte);
    }
}

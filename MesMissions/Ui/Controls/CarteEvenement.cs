/*
 * Draws one event as a selectable card. The constructor keeps the event, a contacts string and a
 * file count, and turns the HTML report into a few lines of plain text once, so painting never
 * parses HTML. The card's height is fixed from the fonts of its rows and does not grow with the
 * content. The two static helpers build the contact lookup and the string the constructor takes as
 * contacts. OnPaint lays out the title row, the attachment row and the report from top to bottom,
 * and switches to container colours while the card is selected.
 */
using System.Globalization;
using MesMissions.Core;
using MesMissions.Data;
using MesMissions.Models;

namespace MesMissions.Ui.Controls;

/// <summary>
/// Carte d'un évènement dans une <see cref="ListeCartes{T}"/> : date, heure et action en titre,
/// la mission, les contacts, le nombre de fichiers joints, puis le début du compte rendu.
/// </summary>
public class CarteEvenement : Control, IElementListe, IControleTheme
{
    private const int Rayon = 10;
    private const int Marge = 12;
    private const int LignesCompteRendu = 3;

    private readonly Evenement _evenement;
    private readonly string _contacts;
    private readonly int _nbFichiers;
    private readonly string _compteRendu;
    private bool _selectionne;

    public CarteEvenement(Evenement evenement, string contacts, int nbFichiers)
    {
        _evenement = evenement;
        _contacts = contacts;
        _nbFichiers = nbFichiers;
        _compteRendu = Outils.HtmlVersTexteLignes(evenement.EventDetail, LignesCompteRendu);
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw
            | ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint, true);
        // The height adds both margins, the title row, a 4-pixel gap, the small row, another gap,
        // three body lines and 10 more pixels. Painting leaves the bottom 6 pixels empty as
        // spacing below the card.
        Height = Marge * 2 + Typographie.TitrePetit.Height + 4
            + Typographie.CorpsPetit.Height + 4
            + Typographie.Corps.Height * LignesCompteRendu + 10;
        Cursor = Cursors.Hand;
    }

    /// <summary>
    /// This property has no getter. Setting it redraws the card with a different fill, border width
    /// and text colours.
    /// </summary>
    public bool Selectionne
    {
        set
        {
            _selectionne = value;
            Invalidate();
        }
    }

    public bool ThemerLesEnfants => false;

    public void RafraichirTheme() => Invalidate();

    /// <summary>
    /// Le contact principal puis les contacts secondaires, séparés par des virgules. Un contact d'un autre
    /// tiers que <paramref name="idTiers"/> est suivi de son tiers entre parenthèses.
    /// </summary>
    public static string ComposerContacts(Evenement evenement, long idTiers, IReadOnlyDictionary<long, Contact> contacts)
    {
        // The main contact goes first. Contains skips repeats: IdContact 5 with AutresContacts "5;
        // 7;x" gives 5 and 7, and "x", empty pieces and ids of zero or less are dropped.
        var ids = new List<long>();
        if (evenement.IdContact > 0)
            ids.Add(evenement.IdContact);
        foreach (string morceau in evenement.AutresContacts.Split(';'))
        {
            if (long.TryParse(morceau.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out long id)
                && id > 0 && !ids.Contains(id))
                ids.Add(id);
        }

        // Ids missing from the dictionary are dropped. The tiers name is added only for a contact
        // linked to another tiers whose name is not empty.
        return string.Join(", ", ids
            .Select(id => contacts.TryGetValue(id, out Contact? contact) ? contact : null)
            .OfType<Contact>()
            .Select(contact => contact.IdLiaison != idTiers && contact.TiersLibelle.Length > 0
                ? $"{contact.NomComplet} ({contact.TiersLibelle})"
                : contact.NomComplet));
    }

    /// <summary>Tous les contacts, par identifiant, avec le libellé de leur tiers.</summary>
    public static Dictionary<long, Contact> ContactsParId()
        => new ContactRepository().ListerTout().ToDictionary(contact => contact.IdContact);

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        Dessin.PreparerRendu(g);
        g.Clear(Dessin.FondDuParent(this));
        var couleurs = Theme.Couleurs;

        // The half-pixel offset keeps the 1-pixel outline sharp. The rectangle ends 6 pixels above
        // the bottom edge.
        RectangleF zone = new(0.5f, 0.5f, Width - 1.5f, Height - 6.5f);
        Dessin.RemplirArrondi(g, zone, Rayon, _selectionne ? couleurs.ConteneurPrincipal : couleurs.SurfaceBasse);
        Dessin.TracerArrondi(g, zone, Rayon, _selectionne ? couleurs.Principale : couleurs.ContourLeger,
            _selectionne ? 2f : 1f);

        Color texte = _selectionne ? couleurs.SurConteneurPrincipal : couleurs.SurSurface;
        // On a selected card, the attenuated rows use the same colour as the title.
        Color attenue = _selectionne ? couleurs.SurConteneurPrincipal : couleurs.SurSurfaceAttenue;
        int largeur = Width - 2 * Marge;
        int y = Marge;

        string titre = Libelles.Assembler(" — ",
            Libelles.Assembler(" ", OutilsDate.VersChaine(_evenement.EventDate, "d", ""), _evenement.HeureLibelle),
            _evenement.ActionLibelle);
        // Zero files shows nothing; otherwise the count reads "1 fichier" or, for example, "3
        // fichiers".
        string fichiers = _nbFichiers switch
        {
            0 => "",
            1 => "1 fichier",
            _ => $"{_nbFichiers} fichiers",
        };
        int largeurFichiers = fichiers.Length == 0 ? 0
            : TextRenderer.MeasureText(fichiers, Typographie.CorpsPetit).Width;
        // The title is narrowed by the file label's width plus 8 pixels, so its ellipsis stops
        // before the right-aligned count drawn on the same row.
        TextRenderer.DrawText(g, titre, Typographie.TitrePetit,
            new Rectangle(Marge, y, largeur - largeurFichiers - 8, Typographie.TitrePetit.Height), texte,
            TextFormatFlags.Left | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        if (fichiers.Length > 0)
        {
            TextRenderer.DrawText(g, fichiers, Typographie.CorpsPetit,
                new Rectangle(Marge, y, largeur, Typographie.TitrePetit.Height), attenue,
                TextFormatFlags.Right | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
        }
        y += Typographie.TitrePetit.Height + 4;

        string rattachement = Libelles.Assembler(" · ", _evenement.MissionLibelle, _contacts);
        TextRenderer.DrawText(g, rattachement, Typographie.CorpsPetit,
            new Rectangle(Marge, y, largeur, Typographie.CorpsPetit.Height), attenue,
            TextFormatFlags.Left | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        y += Typographie.CorpsPetit.Height + 4;

        // The rectangle is exactly three body lines high, so WordBreak with EndEllipsis cuts
        // longer text after its third line.
        TextRenderer.DrawText(g, _compteRendu, Typographie.Corps,
            new Rectangle(Marge, y, largeur, Typographie.Corps.Height * LignesCompteRendu), texte,
            TextFormatFlags.Left | TextFormatFlags.WordBreak | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
    }
}

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using MesMissions.Core;
using MesMissions.Data;
using MesMissions.Models;

namespace MesMissions.Forms;

/// <summary>
/// Conversion d'une note mobile en objet de l'application : évènement, carte
/// todo ou document.
/// </summary>
/// <remarks>
/// La note reste intacte ; seule sa conversion est inscrite, avec la table et
/// l'id de sa cible.
/// </remarks>
public static class ConversionNotes
{
    #region Réception sur les grilles

    /// <summary>
    /// Données d'un dépôt : le marqueur de format — qui ne sort pas de
    /// l'application — d'abord, le texte en repli ensuite.
    /// </summary>
    public static DataObject Donnees(NoteMobile note)
    {
        var objet = new DataObject();
        // The id is written with the invariant culture so that Note can parse it back with
        // long.TryParse.
        objet.SetData(FormatNote, note.IdNoteMobile.ToString(System.Globalization.CultureInfo.InvariantCulture));

        // Texte normalisé en CRLF : les applications diffèrent sur le retour à
        // la ligne (le bloc-notes exige CRLF).
        if (note.Texte.Length > 0)
        {
            // CRLF is first collapsed to LF so that it is not doubled. Without this, "a\r\nb"
            // would become "a\r\r\nb".
            objet.SetText(note.Texte.Replace("\r\n", "\n").Replace("\n", "\r\n"), TextDataFormat.UnicodeText);
            objet.SetData(DataFormats.Html, PressePapiersHtml.Composer(Outils.TexteVersHtml(note.Texte)));
        }
        return objet;
    }

    /// <summary>
    /// La note contenue dans un glisser venu d'ici, si c'en est bien une :
    /// toujours la même, relue à la source — pas une copie embarquée, qui
    /// pourrait être périmée.
    /// </summary>
    public static NoteMobile Note(IDataObject donnees)
    {
        // A null data object or one of another format gives null. The drop is then ignored.
        if (donnees?.GetDataPresent(FormatNote) != true)
        {
            return null;
        }
        // Only a note still pending is returned. A note already converted, or one that no longer
        // exists, cancels the drop.
        return long.TryParse(donnees.GetData(FormatNote) as string, out var id)
            && Depot.TrouveParId(id) is { Etat: EtatNoteMobile.EnAttente } trouvee ? trouvee : null;
    }

    /// <summary>Le curseur de dépôt n'est annoncé que pour les données au format des notes.</summary>
    internal static void Accepter(object expediteur, DragEventArgs e)
    {
        if (e.Data?.GetDataPresent(FormatNote) == true)
        {
            // For any other data the effect stays None, and the cursor shows that nothing can be
            // dropped.
            e.Effect = DragDropEffects.Copy;
        }
    }

    /// <summary>
    /// Rendre une grille accueillante aux notes : le curseur "déposer" n'est
    /// annoncé que pour elles, et chaque dépôt est remis à <paramref name="surDepot"/>
    /// avec son point d'arrivée.
    /// </summary>
    /// <remarks>
    /// <paramref name="surDepot"/> n'est appelé qu'une fois le glisser terminé :
    /// la boîte de création qu'il ouvre ne bloque pas l'application d'origine.
    /// </remarks>
    public static void AccepterLesNotes(Control zone, Action<NoteMobile, Point> surDepot)
    {
        zone.AllowDrop = true;
        zone.DragEnter += Accepter;
        zone.DragOver += Accepter;
        zone.DragDrop += (_, e) =>
        {
            var note = Note(e.Data);
            if (note == null)
            {
                return;
            }
            // DragEventArgs gives screen coordinates, and the callback receives client coordinates
            // of the zone.
            var point = zone.PointToClient(new Point(e.X, e.Y));
            // Posting the call lets the DragDrop handler return before the creation dialog opens.
            zone.BeginInvoke(() => surDepot(note, point));
        };
    }

    #endregion

    #region Découpage en titre et développement

    public const string FormatNote = "MesMissions.NoteMobile";

    /// <summary>Tables portant le retour de conversion.</summary>
    public const string TableEvenement = "EVENTX";
    public const string TableTodo = "TODO_LIST";
    public const string TableDocument = "DOCUMENT";

    /// <summary>Levé quand une note vient d'être marquée convertie.</summary>
    public static event EventHandler<NoteMobile> Convertie;


    private static readonly NoteMobileRepository Depot = new();

    /// <summary>
    /// La première ligne non vide devient le titre — tronqué au gabarit des
    /// titres, auquel cas elle reprend en entier en tête du développement —
    /// le reste le développement.
    /// </summary>
    public static (string Titre, string Developpement) Decouper(string texte)
    {
        // Splitting on LF after collapsing CRLF handles both line-ending styles.
        var lignes = texte.Replace("\r\n", "\n").Split('\n').ToList();
        var premiere = lignes.FindIndex(ligne => ligne.Trim().Length > 0);
        if (premiere < 0)
        {
            // Empty or whitespace-only text gives an empty title and an empty body.
            return ("", "");
        }

        var titre = lignes[premiere].Trim();
        // Only newline characters are stripped at the ends, so indentation inside the body is
        // kept. For example, "\n Courses \nlait\npain" gives the title "Courses" and the body
        // "lait\npain".
        var developpement = string.Join("\n", lignes.Skip(premiere + 1)).Trim('\n');
        if (titre.Length <= LongueurTitre)
        {
            return (titre, developpement);
        }
        // A 130-character line keeps its first 120 characters, trimmed at the end and followed by
        // " …".
        return (titre[..LongueurTitre].TrimEnd() + " …", Libelles.Assembler("\n", titre, developpement));
    }

    /// <summary>Longueur maximale du titre sur un formulaire.</summary>
    public const int LongueurTitre = 120;

    /// <summary>Conclut la conversion : la note est marquée convertie, puis <see cref="Convertie"/> est levé.</summary>
    private static long Conclure(NoteMobile note, string table, long idCible)
    {
        if (idCible <= 0)
        {
            return 0;     // l'abandon ne consomme pas la note
        }

        // The event is raised only when the mark succeeds, yet the id is returned either way.
        if (Depot.MarquerConvertie(note.IdNoteMobile, table, idCible))
        {
            // The event is static, so the sender is null.
            Convertie?.Invoke(null, note);
        }
        return idCible;
    }

    /// <summary>
    /// Ce que devient une note, au singulier, pour les libellés des autres
    /// points d'entrée.
    /// </summary>
    public static string LibelleCible(string table) => table switch
    {
        TableEvenement => "en évènement",
        TableTodo => "en carte todo",
        TableDocument => "en document",
        _ => "",
    };
    #endregion

    #region Revêtements de circonstance

    /// <summary>
    /// Conclut la note en évènement de la mission : le texte entier devient le
    /// compte rendu. Retourne l'id de l'évènement, ou 0 si l'on y renonce.
    /// </summary>
    public static long VersEvenement(IWin32Window proprietaire, NoteMobile note, long idMission)
    {
        using var formulaire = new EvenementDetailForm(0, idMission)
        {
            CompteRenduPrerempli = Outils.TexteVersHtml(note.Texte),
        };
        formulaire.ShowDialog(proprietaire);
        return Conclure(note, TableEvenement, formulaire.IdEvenementEnregistre);
    }

    /// <summary>
    /// Conclut la note en carte todo : la première ligne devient le titre, le
    /// reste le contenu, converti en HTML. Retourne l'id de la carte, ou 0 si
    /// l'on y renonce : la note reste <see cref="EtatNoteMobile.EnAttente"/>, à
    /// convertir plus tard.
    /// </summary>
    public static long VersCarte(IWin32Window proprietaire, NoteMobile note, string etape)
    {
        var (titre, developpement) = Decouper(note.Texte);

        using var formulaire = new KanbanCarteForm(0, etape)
        {
            TitrePrerempli = titre,
            TextePrerempli = Outils.TexteVersHtml(developpement),
        };
        formulaire.ShowDialog(proprietaire);
        return Conclure(note, TableTodo, formulaire.IdCarteEnregistree);
    }

    /// <summary>
    /// Même découpage que la carte : la note devient un nouveau document, avec
    /// titre et contenu.
    /// </summary>
    public static long VersNouveauDocument(IWin32Window proprietaire, NoteMobile note, long idCategorie)
    {
        var (titre, developpement) = Decouper(note.Texte);
        using var formulaire = new NouveauDocumentForm(titre, Outils.TexteVersHtml(developpement), idCategorie);
        formulaire.ShowDialog(proprietaire);
        return Conclure(note, TableDocument, formulaire.IdDocumentEnregistre);
    }
    #endregion

    #region Conclusion dans un document ouvert

    /// <summary>
    /// Conclut dans <paramref name="idDocument"/> les notes déposées dont le titre
    /// figure dans <paramref name="html"/>. Retourne les notes restées à la main :
    /// celles dont le titre n'a pas été retrouvé.
    /// </summary>
    /// <remarks>
    /// On cherche le titre de la note — la première ligne, tronquée par
    /// <see cref="Decouper"/> — dans le texte, après compactage des blancs ; le point
    /// de suspension ajouté à la troncature en est retiré.
    /// </remarks>
    public static List<NoteMobile> ConclureDansDocument(List<NoteMobile> deposees, long idDocument, string html)
    {
        // Both sides are compacted, so line breaks and runs of spaces left by the HTML conversion
        // do not prevent a match.
        var contenu = Compacter(Outils.HtmlVersTexte(html));
        var restees = new List<NoteMobile>();

        foreach (var note in deposees)
        {
            // Removing "…" and then the trailing space undoes the truncation of Decouper, so the
            // search uses the 120-character prefix itself.
            var repere = Compacter(Decouper(note.Texte).Titre.TrimEnd('…').TrimEnd());
            // A note with a blank text has an empty marker, and it always stays in hand. The match
            // is ordinal and case-sensitive.
            if (repere.Length > 0 && contenu.Contains(repere, StringComparison.Ordinal))
            {
                Conclure(note, TableDocument, idDocument);
            }
            else
            {
                restees.Add(note);
            }
        }
        return restees;
    }

    /// <summary>
    /// A null separator array splits on any whitespace character.
    /// </summary>
    private static string Compacter(string texte) => string.Join(" ", texte.Split((char[])null, StringSplitOptions.RemoveEmptyEntries));
    #endregion
}

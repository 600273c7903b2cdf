using System.Drawing;
using System.Windows.Forms;
using MesMissions.Data;

namespace MesMissions.Ui.Controls;

/// <summary>
/// Schéma relationnel de la base : chaque table est un bloc, chacune de
/// ses colonnes une ligne, avec primaire / étrangère / non nul / type. Les
/// blocs sont placés en redent (chaque bloc dans la colonne en cours la plus
/// basse) et le contrôle défile verticalement et horizontalement.
/// </summary>
public class SchemaBdd : ScrollableControl, IControleTheme
{
    private const int LargeurBloc = 330;
    private const int Ecart = 16;
    private const int HauteurEnteteBloc = 34;
    private const int HauteurLigne = 22;
    private const int MargeBloc = 8;
    private const int LargeurMarque = 34;

    private List<TableBdd> _tables = [];
    private readonly List<(TableBdd Table, Rectangle Boite)> _blocs = [];

    public SchemaBdd()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
            | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        AutoScroll = true;
        Padding = new Padding(Ecart);
    }

    /// <summary>Tables affichées dans l'ordre de lecture.</summary>
    [System.ComponentModel.Browsable(false)]
    [System.ComponentModel.DesignerSerializationVisibility(
        System.ComponentModel.DesignerSerializationVisibility.Hidden)]
    public IReadOnlyList<TableBdd> Tables => _tables;

    /// <summary>Boîte de chaque table, dans les coordonnées du contrôle,
    /// défilement non appliqué.</summary>
    [System.ComponentModel.Browsable(false)]
    [System.ComponentModel.DesignerSerializationVisibility(
        System.ComponentModel.DesignerSerializationVisibility.Hidden)]
    public IReadOnlyList<(TableBdd Table, Rectangle Boite)> Blocs => _blocs;

    /// <summary>Remplace le contenu et replace tous les blocs.</summary>
    public void Definir(IEnumerable<TableBdd> tables)
    {
        // Layout is rebuilt before repainting, because OnPaint only walks the boxes in _blocs.
        _tables = tables.ToList();
        Disposer();
        Invalidate();
    }

    /// <summary>Contrôle peint à la main : aucun enfant à reteindre.</summary>
    public bool ThemerLesEnfants => false;

    public void RafraichirTheme() => Invalidate();

    protected override void OnSizeChanged(EventArgs e)
    {
        base.OnSizeChanged(e);
        // The column count depends on Width, so every resize redoes the layout. ResizeRedraw takes
        // care of the repaint.
        Disposer();
    }

    protected override void OnScroll(ScrollEventArgs se)
    {
        base.OnScroll(se);
        Invalidate();
    }

    /// <summary>Les blocs sont dessinés à coordonnées virtuelles : on
    /// redessine à chaque cran de molette pour suivre le défilement.</summary>
    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        Invalidate();
    }

    protected override void OnPaddingChanged(EventArgs e)
    {
        base.OnPaddingChanged(e);
        Invalidate();
    }

    /// <summary>Défilement par les barres (WM_HSCROLL / WM_VSCROLL) :
    /// on redessine après chaque message.</summary>
    protected override void WndProc(ref Message m)
    {
        base.WndProc(ref m);
        if (m.Msg is 0x115 or 0x114)
        {
            Invalidate();
        }
    }

    /// <summary>Répartit les blocs en redent : chacun s'ajoute dans la colonne
    /// actuellement la moins remplie, en partant du haut — les blocs d'une
    /// même colonne se suivent d'un seul écart, sans espace parasite.
    /// Des colonnes fixes (largeur bloc + écart) permettent ensuite
    /// d'aligner des blocs de hauteurs différentes.</summary>
    private void Disposer()
    {
        _blocs.Clear();
        if (_tables.Count == 0)
        {
            // With no tables there is nothing to scroll, so the scroll range is reset.
            AutoScrollMinSize = Size.Empty;
            return;
        }

        // Autant de colonnes « bloc + écart » que la largeur le permet
        int largeurDispo = Math.Max(LargeurBloc + Ecart,
            Width - SystemInformation.VerticalScrollBarWidth);
        // Example with 1000 px available: (1000 - 16) / 346 = 2 columns. At the 346 px floor the
        // division gives 0, which is why there is a Max(1, …) guard.
        int nbColonnes = Math.Max(1, (largeurDispo - Ecart) / (LargeurBloc + Ecart));

        int[] bas = new int[nbColonnes];
        // Every column starts one gap below the top edge, which gives the top margin.
        Array.Fill(bas, Ecart);

        foreach (var table in _tables)
        {
            // On ties IndexOf returns the leftmost column, so the first blocks fill the columns
            // left to right.
            int colonne = Array.IndexOf(bas, bas.Min());
            int hauteur = HauteurBloc(table);
            _blocs.Add((table, new Rectangle(Ecart + colonne * (LargeurBloc + Ecart),
                bas[colonne], LargeurBloc, hauteur)));
            // The next block in this column starts one gap below this one.
            bas[colonne] += hauteur + Ecart;
        }

        // Width is the left margin plus each column with its right gap. Height is the lowest
        // column bottom, which already includes a trailing gap as the bottom margin.
        AutoScrollMinSize = new Size(Ecart + nbColonnes * (LargeurBloc + Ecart), bas.Max());
    }

    /// <summary>
    /// Example with 5 columns: 34 + 8 + 5 × 22 + 8 = 160 px. A table with no columns still gets 50
    /// px.
    /// </summary>
    private static int HauteurBloc(TableBdd table)
        => HauteurEnteteBloc + MargeBloc +
           (table.Colonnes.Count * HauteurLigne) + MargeBloc;

    protected override void OnPaint(PaintEventArgs e)
    {
        Dessin.PreparerRendu(e.Graphics);
        Palette c = Theme.Couleurs;
        e.Graphics.Clear(c.Fond);

        // Coordonnées virtuelles → écran
        Point def = new Point(AutoScrollPosition.X, AutoScrollPosition.Y);
        var zoneVisible = new Rectangle(Point.Empty, Size);

        foreach (var (table, boite) in _blocs)
        {
            var visible = boite;
            visible.Offset(def);
            // Blocks fully outside the client area are skipped.
            if (!visible.IntersectsWith(zoneVisible))
            {
                continue;
            }
            DessinerBloc(e.Graphics, table, visible);
        }
    }

    private static void DessinerBloc(Graphics graphiques, TableBdd table, Rectangle zone)
    {
        Palette c = Theme.Couleurs;

        // Carte arrondie + contour 1px + en-tête conteneur principal :
        // l’en-tête est dessiné en arrondi complet puis découpé à sa hauteur,
        // ce qui laisse ses seuls coins du haut arrondis.
        Dessin.RemplirArrondi(graphiques, zone, 12f, c.Surface);
        Dessin.TracerArrondi(graphiques, zone, 12f, c.ContourLeger, 1f);

        var entete = new Rectangle(zone.X, zone.Y, zone.Width, HauteurEnteteBloc);
        // The existing clip is kept so that it can be restored before the rows are drawn.
        // Otherwise they would stay clipped to the header.
        Region? zonePrecedente = graphiques.Clip;
        graphiques.SetClip(entete);
        Dessin.RemplirArrondi(graphiques, zone, 12f, c.ConteneurPrincipal);
        graphiques.Clip = zonePrecedente;

        TextRenderer.DrawText(graphiques, table.Nom, Typographie.TitrePetit,
            new Rectangle(entete.X + 12, entete.Y, entete.Width - 24, entete.Height),
            c.SurConteneurPrincipal, TextFormatFlags.VerticalCenter);
        // Compteur de colonnes à droite
        TextRenderer.DrawText(graphiques, table.Colonnes.Count.ToString(), Typographie.CorpsPetit,
            new Rectangle(entete.X, entete.Y, entete.Width - 12, entete.Height),
            c.SurConteneurPrincipal, TextFormatFlags.Right | TextFormatFlags.VerticalCenter);

        int y = entete.Bottom + MargeBloc;
        foreach (var colonne in table.Colonnes)
        {
            var ligne = new Rectangle(zone.X + 6, y, zone.Width - 12, HauteurLigne);
            DessinerMarques(graphiques, colonne, new Rectangle(ligne.X, ligne.Y, LargeurMarque, ligne.Height));

            Color couleurNom = colonne.ClePrimaire ? c.Principale : c.SurSurface;
            Font policeNom = colonne.ClePrimaire ? Typographie.Libelle : Typographie.CorpsPetit;
            Rectangle zoneNom = new Rectangle(ligne.X + LargeurMarque, ligne.Y, ligne.Width - LargeurMarque, ligne.Height);

            // A foreign key shows its referenced table in place of its type. The " *" non-null
            // marker only appears on non-foreign-key rows.
            string libelle = colonne.CleEtrangere
                ? "→ " + colonne.TableReferencee
                : colonne.TypeSql + (colonne.NonNull ? " *" : "");
            Color couleurType = colonne.CleEtrangere ? c.Secondaire : c.SurSurfaceAttenue;

            // The label width is reserved on the right so the name is ellipsized before it, with a
            // 4 px gap. An empty label reserves nothing.
            int largeurLibelle = libelle.Length == 0 ? 0
                : TextRenderer.MeasureText(libelle, Typographie.CorpsPetit).Width;

            TextRenderer.DrawText(graphiques, colonne.Nom, policeNom,
                new Rectangle(zoneNom.X, zoneNom.Y, zoneNom.Width - largeurLibelle - 4, zoneNom.Height),
                couleurNom, TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
            if (libelle.Length > 0)
            {
                TextRenderer.DrawText(graphiques, libelle, Typographie.CorpsPetit, zoneNom,
                    couleurType, TextFormatFlags.Right | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
            }

            y += HauteurLigne;
        }
    }

    /// <summary>Marques par ligne : primaire = clé en couleur principale,
    /// étrangère = lien en couleur secondaire, puis l'indicateur de type.</summary>
    private static void DessinerMarques(Graphics graphiques, ColonneBdd colonne, Rectangle zone)
    {
        Palette c = Theme.Couleurs;
        float cy = zone.Y + zone.Height / 2f;
        // A primary key takes precedence, so a column that is both key kinds shows only the key
        // glyph.
        if (colonne.ClePrimaire)
        {
            DessinerCle(graphiques, new RectangleF(zone.X, cy - 6, 13, 12), c.Principale);
        }
        else if (colonne.CleEtrangere)
        {
            DessinerLien(graphiques, new RectangleF(zone.X, cy - 5, 13, 10), c.Secondaire);
        }
        // The type glyph is always drawn, 17 px in, after the 13 px key or link slot.
        DessinerType(graphiques, colonne.Type, new RectangleF(zone.X + 17, cy - 6, 12, 12), c.SurSurfaceAttenue);
    }

    public static void DessinerCle(Graphics graphiques, RectangleF zone, Color couleur)
    {
        using var trait = new Pen(couleur, 1.6f);
        // This is an 8 px ring centred vertically. A stem runs to the right edge, with a 3 px
        // tooth 2 px before its end.
        var anneau = new RectangleF(zone.X, zone.Y + zone.Height / 2 - 4, 8, 8);
        graphiques.DrawEllipse(trait, anneau);
        float cy = anneau.Y + anneau.Height / 2;
        graphiques.DrawLine(trait, anneau.Right, cy, zone.Right, cy);
        graphiques.DrawLine(trait, zone.Right - 2, cy, zone.Right - 2, cy + 3);
    }

    public static void DessinerLien(Graphics graphiques, RectangleF zone, Color couleur)
    {
        using var trait = new Pen(couleur, 1.6f);
        float rayon = zone.Height;
        // There are two rings whose diameter is the height, each open by 80°. Starting at 40° and
        // 220° makes their openings face each other, joined by a centre bar.
        graphiques.DrawArc(trait, new RectangleF(zone.X, zone.Y, rayon, rayon), 40, 280);
        graphiques.DrawArc(trait, new RectangleF(zone.Right - rayon, zone.Y, rayon, rayon), 220, 280);
        graphiques.DrawLine(trait, zone.X + rayon * 0.7f, zone.Y + rayon / 2,
            zone.Right - rayon * 0.7f, zone.Y + rayon / 2);
    }

    public static void DessinerType(Graphics graphiques, TypeDonnee type, RectangleF zone, Color couleur)
    {
        string initiale = type switch
        {
            TypeDonnee.Texte => "A",
            TypeDonnee.Entier => "1",
            TypeDonnee.Numerique => "#",
            _ => ""
        };
        // Unhandled types give an empty initial and fall through to a plain box outline.
        if (initiale.Length > 0)
        {
            TextRenderer.DrawText(graphiques, initiale, Typographie.CorpsPetit,
                Rectangle.Round(zone), couleur, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            return;
        }
        using var trait = new Pen(couleur, 1.3f);
        graphiques.DrawRectangle(trait, zone.X + 1, zone.Y + 2, zone.Width - 3, zone.Height - 4);
    }
}

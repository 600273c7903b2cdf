/*
 * Paints a kanban board by hand and turns mouse, wheel, keyboard and drag-and-drop input into
 * events. It never changes its own cards: the owner reloads them through DefinirColonnes and
 * DefinirCartes. Every geometry helper derives its rectangles from the constants, the padding and
 * the scroll offsets, and both painting and hit testing call these helpers, so a change to one
 * changes both. A card drag runs through OnMouseDown, which arms it, OnMouseMove, which starts it
 * past the system threshold and tracks the target, and OnMouseUp, which resets the state and then
 * reports the move. External drops pass through the drag events, each checked by ColonneDeDepot.
 */
namespace MesMissions.Ui.Controls;

/// <summary>
/// Le tableau kanban, dessiné à la main : une colonne par étape, de gauche à droite, et dans
/// chaque colonne ses cartes, de haut en bas. Une carte se glisse vers une autre colonne ou une
/// autre place (<see cref="CarteDeplacee"/>) ; le double clic l'ouvre, Suppr la supprime, le « + »
/// d'une colonne y ajoute une carte. Un dépôt venu d'ailleurs (une note du téléphone) est remis à
/// <see cref="DepotExterne"/> si <see cref="AccepteDepotExterne"/> l'accepte.
/// La molette fait défiler la colonne survolée ; Maj + molette fait défiler les colonnes.
/// </summary>
public class Kanban : Control, IControleTheme
{
    /// <summary>
    /// Sizes in pixels: one column step is 270 + 12 = 282, one card step is 92 + 8 = 100.
    /// </summary>
    private const int LargeurColonne = 270;
    private const int EcartColonnes = 12;
    private const int HauteurEntete = 44;
    private const int HauteurCarte = 92;
    private const int EcartCartes = 8;
    private const int MargeCarte = 8;
    private const int CoteAjout = 26;
    private const int Rayon = 10;

    /// <summary>
    /// Column order sets the x position; Nom is the key into _cartes and _defilement.
    /// </summary>
    private readonly List<(string Nom, string Libelle)> _colonnes = [];
    private readonly Dictionary<string, List<CarteKanban>> _cartes = new(StringComparer.Ordinal);
    /// <summary>
    /// Vertical scroll offset per column name, in pixels, kept in range by BornerDefilements; the
    /// horizontal offset is one value for all columns.
    /// </summary>
    private readonly Dictionary<string, int> _defilement = new(StringComparer.Ordinal);
    private int _defilementHorizontal;

    private CarteKanban? _selection;

    // Glisser d'une carte : la carte saisie, le point de saisie, puis la place visée.
    private CarteKanban? _saisie;
    private Point _pointSaisie;
    /// <summary>
    /// True only once the pointer has moved past the system drag threshold; until then a press is a
    /// plain click.
    /// </summary>
    private bool _glissement;
    private Point _curseur;
    /// <summary>
    /// Column name and insertion rank among the other cards of that column.
    /// </summary>
    private (string Liste, int Rang)? _cible;

    // Dépôt venu d'ailleurs : la colonne survolée.
    private string? _colonneDepotExterne;

    public Kanban()
    {
        // Selectable with TabStop lets the board take focus for Enter and Delete; AllowDrop is
        // needed for the external drag events.
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw
            | ControlStyles.UserPaint | ControlStyles.Selectable, true);
        AllowDrop = true;
        TabStop = true;
    }

    /// <summary>La carte sélectionnée, ou null.</summary>
    public CarteKanban? Selection => _selection;

    /// <summary>Dit si des données glissées depuis l'extérieur peuvent se déposer sur une colonne.</summary>
    public Func<IDataObject?, bool>? AccepteDepotExterne { get; set; }

    /// <summary>Double clic ou Entrée sur une carte.</summary>
    public event EventHandler<CarteKanban>? CarteActivee;

    /// <summary>Le « + » d'une colonne : le nom de l'étape où créer la carte.</summary>
    public event EventHandler<string>? AjoutDemande;

    /// <summary>Une carte lâchée à une autre place.</summary>
    public event EventHandler<DepotKanban>? CarteDeplacee;

    /// <summary>Suppr sur une carte.</summary>
    public event EventHandler<CarteKanban>? SuppressionDemandee;

    /// <summary>Des données extérieures acceptées, lâchées sur une colonne.</summary>
    public event EventHandler<DepotExterneKanban>? DepotExterne;

    public bool ThemerLesEnfants => false;

    public void RafraichirTheme() => Invalidate();

    #region Contenu

    /// <summary>Les colonnes, dans l'ordre : nom de l'étape (clé des cartes) et libellé affiché.</summary>
    public void DefinirColonnes(IEnumerable<(string Nom, string Libelle)> colonnes)
    {
        _colonnes.Clear();
        _colonnes.AddRange(colonnes);
        BornerDefilements();
        Invalidate();
    }

    /// <summary>Les cartes, déjà rangées dans l'ordre de leur colonne ; chacune va dans la colonne de sa liste.</summary>
    public void DefinirCartes(IEnumerable<CarteKanban> cartes)
    {
        _cartes.Clear();
        foreach (var carte in cartes)
        {
            if (!_cartes.TryGetValue(carte.Liste, out var liste))
                _cartes[carte.Liste] = liste = [];
            liste.Add(carte);
        }
        // The selection is looked up again by id among the new cards, so it follows a rebuilt card
        // object and is cleared if the card is gone.
        _selection = _selection is null ? null : Trouver(_selection.Id);
        BornerDefilements();
        Invalidate();
    }

    /// <summary>Sélectionne la carte d'identifiant donné et la fait voir.</summary>
    public void Selectionner(long id)
    {
        _selection = Trouver(id);
        if (_selection is not null) FaireVoir(_selection);
        Invalidate();
    }

    /// <summary>
    /// First card with that id across all lists.
    /// </summary>
    private CarteKanban? Trouver(long id) =>
        _cartes.Values.SelectMany(liste => liste).FirstOrDefault(carte => carte.Id == id);

    /// <summary>
    /// A missing list yields a fresh empty list that is not stored.
    /// </summary>
    private List<CarteKanban> CartesDe(string liste) =>
        _cartes.TryGetValue(liste, out var cartes) ? cartes : [];

    #endregion

    #region Géométrie

    /// <summary>
    /// Columns shift left by the horizontal offset and fill the client height less the padding,
    /// never shorter than the header.
    /// </summary>
    private Rectangle ZoneColonne(int rang) => new(
        Padding.Left + rang * (LargeurColonne + EcartColonnes) - _defilementHorizontal,
        Padding.Top,
        LargeurColonne,
        Math.Max(HauteurEntete, ClientSize.Height - Padding.Vertical));

    private static Rectangle ZoneCartes(Rectangle colonne) =>
        Rectangle.FromLTRB(colonne.Left, colonne.Top + HauteurEntete, colonne.Right, colonne.Bottom - MargeCarte);

    private static Rectangle BoutonAjout(Rectangle colonne) =>
        new(colonne.Right - MargeCarte - CoteAjout, colonne.Top + (HauteurEntete - CoteAjout) / 2, CoteAjout, CoteAjout);

    private Rectangle ZoneCarte(Rectangle colonne, string liste, int rang)
    {
        var cartes = ZoneCartes(colonne);
        // Rank 2 with a column offset of 50 lands 2 × 100 − 50 = 150 pixels below the top of the
        // card area.
        return new Rectangle(cartes.Left + MargeCarte,
            cartes.Top + rang * (HauteurCarte + EcartCartes) - _defilement.GetValueOrDefault(liste),
            cartes.Width - 2 * MargeCarte, HauteurCarte);
    }

    private int ColonneEn(Point point)
    {
        for (int rang = 0; rang < _colonnes.Count; rang++)
            if (ZoneColonne(rang).Contains(point)) return rang;
        return -1;
    }

    private CarteKanban? CarteEn(Point point)
    {
        int colonne = ColonneEn(point);
        if (colonne < 0) return null;
        var zone = ZoneColonne(colonne);
        // A point in the header is not on a card, even if a scrolled card lies under it.
        if (!ZoneCartes(zone).Contains(point)) return null;
        var nom = _colonnes[colonne].Nom;
        var cartes = CartesDe(nom);
        for (int rang = 0; rang < cartes.Count; rang++)
            if (ZoneCarte(zone, nom, rang).Contains(point)) return cartes[rang];
        return null;
    }

    /// <summary>La colonne la plus proche horizontalement du point, pendant un glisser.</summary>
    private int ColonneProche(Point point)
    {
        if (_colonnes.Count == 0) return -1;
        // Unlike ColonneEn, gaps and points beyond either end still map to a column, clamped to
        // the first or last: with no padding or offset, X = 600 gives 600 / 282 = 2.
        int rang = (point.X - Padding.Left + _defilementHorizontal) / (LargeurColonne + EcartColonnes);
        return Math.Max(0, Math.Min(_colonnes.Count - 1, rang));
    }

    /// <summary>
    /// Le rang d'insertion parmi les autres cartes de la colonne (la carte glissée ôtée) : le
    /// nombre de ces cartes, telles qu'affichées, dont le milieu est au-dessus du point.
    /// </summary>
    private int RangEn(int colonne, Point point, CarteKanban glissee)
    {
        var nom = _colonnes[colonne].Nom;
        var zone = ZoneColonne(colonne);
        var cartes = CartesDe(nom);
        int rang = 0;
        // Positions are the displayed ones, the dragged card's slot included: with A, B, C and A
        // dragged, a pointer below B's middle but above C's gives 1, so A would go after B.
        for (int position = 0; position < cartes.Count; position++)
            if (cartes[position].Id != glissee.Id && ZoneCarte(zone, nom, position).Top + HauteurCarte / 2 < point.Y)
                rang++;
        return rang;
    }

    /// <summary>La hauteur du trait qui marque la place visée : au-dessus de la carte qui suivra la carte lâchée.</summary>
    private int HauteurMarque(int colonne, string nom, int rang, CarteKanban glissee)
    {
        var zone = ZoneColonne(colonne);
        var cartes = CartesDe(nom);
        int autres = 0;
        for (int position = 0; position < cartes.Count; position++)
        {
            if (cartes[position].Id == glissee.Id) continue;
            // The rank counts only the other cards; the mark goes half a gap above the card
            // holding that rank.
            if (autres++ == rang) return ZoneCarte(zone, nom, position).Top - EcartCartes / 2;
        }
        // A rank equal to the number of other cards marks the place after the last card.
        return ZoneCarte(zone, nom, cartes.Count).Top - EcartCartes / 2;
    }

    private int HauteurContenu(string liste) =>
        Math.Max(0, CartesDe(liste).Count * (HauteurCarte + EcartCartes) + MargeCarte);

    private void BornerDefilements()
    {
        int largeur = Padding.Horizontal + _colonnes.Count * (LargeurColonne + EcartColonnes);
        // The horizontal offset is clamped between 0 and the total width less the client width;
        // Min comes before Max so a board narrower than the control stays at 0.
        _defilementHorizontal = Math.Max(0, Math.Min(_defilementHorizontal, largeur - ClientSize.Width));
        foreach (var (nom, _) in _colonnes)
        {
            // All columns have the same height, so column 0 gives the visible card height for each
            // of them.
            int hauteurVisible = ZoneCartes(ZoneColonne(0)).Height;
            int maxi = Math.Max(0, HauteurContenu(nom) - hauteurVisible);
            _defilement[nom] = Math.Max(0, Math.Min(_defilement.GetValueOrDefault(nom), maxi));
        }
    }

    private void FaireVoir(CarteKanban carte)
    {
        // Scrolls horizontally until the card's column lies inside the padding, then scrolls that
        // column vertically until the card is wholly visible; BornerDefilements clamps both at the
        // end.
        int colonne = _colonnes.FindIndex(c => c.Nom == carte.Liste);
        if (colonne < 0) return;
        var zone = ZoneColonne(colonne);
        if (zone.Left < Padding.Left) _defilementHorizontal -= Padding.Left - zone.Left;
        else if (zone.Right > ClientSize.Width - Padding.Right) _defilementHorizontal += zone.Right - (ClientSize.Width - Padding.Right);
        // Recomputed because the horizontal offset may just have changed.
        zone = ZoneColonne(colonne);
        var cartes = ZoneCartes(zone);
        // IndexOf compares by reference, so the card must be the instance held in the list, as
        // Trouver returns.
        var place = ZoneCarte(zone, carte.Liste, CartesDe(carte.Liste).IndexOf(carte));
        if (place.Top < cartes.Top) _defilement[carte.Liste] = _defilement.GetValueOrDefault(carte.Liste) - (cartes.Top - place.Top);
        else if (place.Bottom > cartes.Bottom) _defilement[carte.Liste] = _defilement.GetValueOrDefault(carte.Liste) + place.Bottom - cartes.Bottom;
        BornerDefilements();
    }

    protected override void OnResize(EventArgs e)
    {
        BornerDefilements();
        base.OnResize(e);
    }

    #endregion

    #region Souris et clavier

    protected override void OnMouseDown(MouseEventArgs e)
    {
        // Focus is taken so Enter and Delete reach the board after a click.
        Focus();
        if (e.Button == MouseButtons.Left)
        {
            int colonne = ColonneEn(e.Location);
            // A left press on a column's "+" only asks for a new card and leaves the selection as
            // it was.
            if (colonne >= 0 && BoutonAjout(ZoneColonne(colonne)).Contains(e.Location))
            {
                AjoutDemande?.Invoke(this, _colonnes[colonne].Nom);
                return;
            }
        }
        var carte = CarteEn(e.Location);
        // Any button selects the card under the pointer, or clears the selection on empty space.
        _selection = carte;
        if (e.Button == MouseButtons.Left && carte is not null)
        {
            // A left press on a card only arms a drag; nothing moves until OnMouseMove passes the
            // threshold.
            _saisie = carte;
            _pointSaisie = e.Location;
        }
        Invalidate();
        base.OnMouseDown(e);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        if (_saisie is not null && e.Button == MouseButtons.Left)
        {
            var seuil = SystemInformation.DragSize;
            // The drag starts when the movement exceeds the system drag size on either axis.
            if (!_glissement && (Math.Abs(e.X - _pointSaisie.X) > seuil.Width || Math.Abs(e.Y - _pointSaisie.Y) > seuil.Height))
            {
                _glissement = true;
                // Capturing the mouse keeps move and release events coming while the pointer is
                // outside the control.
                Capture = true;
            }
            if (_glissement)
            {
                _curseur = e.Location;
                int colonne = ColonneProche(e.Location);
                // The target is recomputed on every move.
                _cible = colonne < 0 ? null : (_colonnes[colonne].Nom, RangEn(colonne, e.Location, _saisie));
                Invalidate();
            }
        }
        Cursor = _glissement ? Cursors.SizeAll : Cursors.Default;
        base.OnMouseMove(e);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        // The drag state is copied and then reset before the event, so the handler runs with no
        // drag under way and the repaint shows no ghost or mark.
        var glissee = _saisie;
        var cible = _cible;
        bool glissement = _glissement;
        _saisie = null;
        _cible = null;
        _glissement = false;
        Capture = false;
        Cursor = Cursors.Default;
        Invalidate();
        if (glissement && glissee is not null && cible is { } place)
        {
            var autres = CartesDe(place.Liste).Where(carte => carte.Id != glissee.Id).ToList();
            // If the rank among the others equals the card's current index in its own list, the
            // card would land where it already is, and nothing is raised.
            bool inchangee = place.Liste == glissee.Liste && CartesDe(glissee.Liste).IndexOf(glissee) == place.Rang;
            if (!inchangee)
            {
                // Reports a 1-based position and the id of the card that will follow, 0 after the
                // last one: dropping at rank 1 among X, Y, Z gives position 2 and Y's id.
                long idDevant = place.Rang < autres.Count ? autres[place.Rang].Id : 0;
                CarteDeplacee?.Invoke(this, new DepotKanban(glissee, place.Liste, place.Rang + 1, idDevant));
            }
        }
        base.OnMouseUp(e);
    }

    protected override void OnMouseDoubleClick(MouseEventArgs e)
    {
        if (e.Button == MouseButtons.Left && CarteEn(e.Location) is { } carte)
            CarteActivee?.Invoke(this, carte);
        base.OnMouseDoubleClick(e);
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        // One wheel notch (Delta 120) scrolls 100 / 2 = 50 pixels, half a card step; turning the
        // wheel toward the user scrolls forward.
        int pas = -e.Delta * (HauteurCarte + EcartCartes) / 2 / 120;
        int colonne = ColonneEn(e.Location);
        // Shift, or a pointer outside every column, scrolls horizontally instead.
        if ((ModifierKeys & Keys.Shift) != 0 || colonne < 0)
            _defilementHorizontal += pas;
        else
            _defilement[_colonnes[colonne].Nom] = _defilement.GetValueOrDefault(_colonnes[colonne].Nom) + pas;
        BornerDefilements();
        Invalidate();
        base.OnMouseWheel(e);
    }

    /// <summary>
    /// Treating Enter and Delete as input keys makes them reach OnKeyDown rather than being taken
    /// as dialog keys.
    /// </summary>
    protected override bool IsInputKey(Keys touche) => touche is Keys.Enter or Keys.Delete || base.IsInputKey(touche);

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (_selection is { } carte)
        {
            if (e.KeyCode == Keys.Enter)
            {
                CarteActivee?.Invoke(this, carte);
                e.Handled = true;
            }
            else if (e.KeyCode == Keys.Delete)
            {
                SuppressionDemandee?.Invoke(this, carte);
                e.Handled = true;
            }
        }
        base.OnKeyDown(e);
    }

    #endregion

    #region Dépôt venu d'ailleurs

    private string? ColonneDeDepot(DragEventArgs e)
    {
        // With no callback, or one that does not return true, nothing is accepted.
        if (AccepteDepotExterne?.Invoke(e.Data) != true) return null;
        // Drag coordinates come in screen space.
        int colonne = ColonneEn(PointToClient(new Point(e.X, e.Y)));
        return colonne < 0 ? null : _colonnes[colonne].Nom;
    }

    private void Survoler(DragEventArgs e)
    {
        var colonne = ColonneDeDepot(e);
        // Accepted data is shown as a copy; a repaint happens only when the highlighted column
        // changes.
        e.Effect = colonne is null ? DragDropEffects.None : DragDropEffects.Copy;
        if (colonne == _colonneDepotExterne) return;
        _colonneDepotExterne = colonne;
        Invalidate();
    }

    protected override void OnDragEnter(DragEventArgs e)
    {
        Survoler(e);
        base.OnDragEnter(e);
    }

    protected override void OnDragOver(DragEventArgs e)
    {
        Survoler(e);
        base.OnDragOver(e);
    }

    protected override void OnDragLeave(EventArgs e)
    {
        _colonneDepotExterne = null;
        Invalidate();
        base.OnDragLeave(e);
    }

    protected override void OnDragDrop(DragEventArgs e)
    {
        // The check is run again at drop time, and the highlight is cleared whether or not the
        // drop is accepted.
        var colonne = ColonneDeDepot(e);
        _colonneDepotExterne = null;
        Invalidate();
        if (colonne is not null && e.Data is not null)
            DepotExterne?.Invoke(this, new DepotExterneKanban(e.Data, colonne));
        base.OnDragDrop(e);
    }

    #endregion

    #region Dessin

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        Dessin.PreparerRendu(g);
        g.Clear(Theme.Couleurs.Fond);
        var couleurs = Theme.Couleurs;

        for (int rang = 0; rang < _colonnes.Count; rang++)
        {
            var (nom, libelle) = _colonnes[rang];
            var zone = ZoneColonne(rang);
            // Columns wholly outside the client area are skipped.
            if (zone.Right < 0 || zone.Left > ClientSize.Width) continue;

            bool cibleExterne = nom == _colonneDepotExterne;
            Dessin.RemplirArrondi(g, zone, Rayon, cibleExterne ? couleurs.ConteneurPrincipal : couleurs.SurfaceBasse);
            if (cibleExterne) Dessin.TracerArrondi(g, zone, Rayon, couleurs.Principale, 2f);

            var cartes = CartesDe(nom);
            var titre = new Rectangle(zone.Left + 12, zone.Top, zone.Width - 24 - CoteAjout, HauteurEntete);
            // NoPrefix keeps an "&" in a label from turning into an underlined mnemonic.
            TextRenderer.DrawText(g, $"{libelle}  ({cartes.Count})", Typographie.TitrePetit, titre, couleurs.SurSurface,
                TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
            var ajout = BoutonAjout(zone);
            Dessin.RemplirArrondi(g, ajout, CoteAjout / 2f, couleurs.SurfaceHaute);
            TextRenderer.DrawText(g, "+", Typographie.Titre, ajout, couleurs.Principale,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);

            var zoneCartes = ZoneCartes(zone);
            // Clipping to the card area stops scrolled cards from drawing over the header; Save
            // and Restore drop the clip before the next column.
            var etat = g.Save();
            g.SetClip(zoneCartes);
            for (int position = 0; position < cartes.Count; position++)
            {
                var place = ZoneCarte(zone, nom, position);
                // Cards outside the visible card area are skipped.
                if (place.Bottom < zoneCartes.Top || place.Top > zoneCartes.Bottom) continue;
                // The dragged card stays in its slot, dimmed, while a ghost follows the pointer.
                bool glissee = _glissement && _saisie?.Id == cartes[position].Id;
                DessinerCarte(g, place, cartes[position], glissee);
            }
            if (_glissement && _saisie is not null && _cible is { } cible && cible.Liste == nom)
            {
                int y = HauteurMarque(rang, nom, cible.Rang, _saisie);
                using var trait = new Pen(couleurs.Principale, 3f);
                g.DrawLine(trait, zoneCartes.Left + MargeCarte, y, zoneCartes.Right - MargeCarte, y);
            }
            g.Restore(etat);
        }

        // The ghost is drawn after all columns and outside any clip so it passes over them,
        // centred on the pointer.
        if (_glissement && _saisie is not null)
        {
            var fantome = new Rectangle(_curseur.X - (LargeurColonne - 2 * MargeCarte) / 2, _curseur.Y - HauteurCarte / 2,
                LargeurColonne - 2 * MargeCarte, HauteurCarte);
            DessinerCarte(g, fantome, _saisie, false, fantome: true);
        }

        if (_colonnes.Count == 0)
            TextRenderer.DrawText(g, "Aucune étape.", Typographie.Corps, ClientRectangle, couleurs.SurSurfaceAttenue,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
    }

    private void DessinerCarte(Graphics g, Rectangle place, CarteKanban carte, bool glissee, bool fantome = false)
    {
        var couleurs = Theme.Couleurs;
        bool selectionnee = _selection?.Id == carte.Id;
        var fond = glissee ? couleurs.SurfaceHaute : couleurs.Surface;
        // The ghost's fill is slightly transparent (alpha 220).
        if (fantome) fond = Color.FromArgb(220, fond);
        Dessin.RemplirArrondi(g, place, 8, fond);
        Dessin.TracerArrondi(g, place, 8, selectionnee ? couleurs.Principale : couleurs.ContourLeger, selectionnee ? 2f : 1f);

        // An empty Couleur means no strip; the same tint fills the category pill.
        Color? teinte = carte.Couleur.Length > 0 ? CouleursTodo.De(carte.Couleur) : null;
        if (teinte is { } bande)
        {
            using var chemin = Dessin.RectangleArrondi(new RectangleF(place.Left + 1, place.Top + 1, 6, place.Height - 2), 3);
            using var pinceau = new SolidBrush(bande);
            g.FillPath(pinceau, chemin);
        }

        var texte = glissee ? couleurs.SurSurfaceAttenue : couleurs.SurSurface;
        int gauche = place.Left + 14;
        int largeur = place.Width - 22;
        const TextFormatFlags uneLigne = TextFormatFlags.Left | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix
            | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding;
        TextRenderer.DrawText(g, carte.Titre, Typographie.Libelle, new Rectangle(gauche, place.Top + 8, largeur, 20), texte, uneLigne);
        TextRenderer.DrawText(g, carte.Apercu, Typographie.CorpsPetit, new Rectangle(gauche, place.Top + 30, largeur, 32),
            couleurs.SurSurfaceAttenue, TextFormatFlags.Left | TextFormatFlags.WordBreak | TextFormatFlags.EndEllipsis
            | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);

        // The footer joins the date and Intervenant with a middle dot, leaving out empty parts.
        var pied = string.Join("  ·  ", new[] { carte.Date?.ToString("dd/MM/yyyy") ?? "", carte.Intervenant }
            .Where(partie => partie.Length > 0));
        int largeurPastille = 0;
        if (carte.Categorie.Length > 0)
        {
            var taille = TextRenderer.MeasureText(carte.Categorie, Typographie.CorpsPetit);
            // The pill is the text width plus 12, capped at half the card's text width, and the
            // footer text loses that width.
            largeurPastille = Math.Min(taille.Width + 12, largeur / 2);
            var pastille = new Rectangle(place.Right - 8 - largeurPastille, place.Bottom - 24, largeurPastille, 18);
            var couleurPastille = teinte ?? couleurs.SurfaceHaute;
            Dessin.RemplirArrondi(g, pastille, 9, couleurPastille);
            TextRenderer.DrawText(g, carte.Categorie, Typographie.CorpsPetit, pastille, Palette.TexteLisible(couleurPastille),
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis
                | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine);
        }
        TextRenderer.DrawText(g, pied, Typographie.CorpsPetit,
            new Rectangle(gauche, place.Bottom - 24, largeur - largeurPastille - 6, 18), couleurs.SurSurfaceAttenue,
            uneLigne | TextFormatFlags.VerticalCenter);
    }

    #endregion
}

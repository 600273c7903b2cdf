/*
 * Shows one control per data item in a scrolling panel, laid out in one column, or in two once the
 * panel is wider than LargeurDeuxColonnes. Definir replaces every item and card at once; each
 * card, with its child controls, is wired so a click selects it and a double-click also raises
 * ElementActive. The selection is held as a card and mapped back to its item through
 * _donneesParCarte, and arrow keys move it by the column count. While there are no items, OnPaint
 * draws TexteListeVide instead.
 */
using System.ComponentModel;
using static MesMissions.Ui.Theme;

namespace MesMissions.Ui.Controls;

public class ListeCartes<T> : Panel, IControleTheme
{
    /// <summary>
    /// Called once per item by AjouterCarte; the list owns each returned control and disposes it on
    /// the next Definir.
    /// </summary>
    private readonly Func<T, Control> _fabrique;
    private readonly List<T> _elements = new();
    private readonly Dictionary<Control, T> _donneesParCarte = new();
    /// <summary>
    /// Cards in item order; DisposerCartes walks this list rather than Controls, so placement
    /// follows the order of _elements.
    /// </summary>
    private readonly List<Control> _cartes = new();
    private Control? _carteSelectionnee;
    private int _largeurDeuxColonnes;
    /// <summary>
    /// Set while DisposerCartes runs, so an OnLayout raised during that pass returns at once
    /// instead of arranging the cards again.
    /// </summary>
    private bool _dispositionEnCours;

    [Category("Apparence"), DefaultValue("Aucun élément.")]
    public string TexteListeVide { get; set; } = "Aucun élément.";

    public ListeCartes(Func<T, Control> fabrique)
    {
        _fabrique = fabrique;
        AutoScroll = true;
        TabStop = true;
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint, true);
        BackColor = Couleurs.Fond;
    }

    public event EventHandler? SelectionModifiee;
    public event EventHandler? ElementActive;

    /// <summary>
    /// Au-delà de cette largeur, les cartes se rangent sur deux colonnes.
    /// </summary>
    [Category("Apparence"), DefaultValue(0)]
    public int LargeurDeuxColonnes
    {
        get => _largeurDeuxColonnes;
        set
        {
            // Negative values become 0, which Colonnes reads as always one column.
            _largeurDeuxColonnes = Math.Max(0, value);
            PerformLayout();
        }
    }

    /// <summary>
    /// Example: with LargeurDeuxColonnes 600, a width of 601 gives 2 columns and a width of 600
    /// gives 1.
    /// </summary>
    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public int Colonnes
        => _largeurDeuxColonnes > 0 && Width > _largeurDeuxColonnes ? 2 : 1;

    /// <summary>
    /// Gives default when nothing is selected, which is the state right after Definir.
    /// </summary>
    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public T? Selection => _carteSelectionnee is not null
        && _donneesParCarte.TryGetValue(_carteSelectionnee, out var élément)
        ? élément
        : default;

    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public IReadOnlyList<T> Elements => _elements;

    public bool ThemerLesEnfants => true;

    public void RafraichirTheme()
    {
        BackColor = Couleurs.Fond;
        Invalidate();
    }

    public void Definir(IEnumerable<T> elements)
    {
        SuspendLayout();
        // Iterates over a copy because disposing a child removes it from Controls.
        foreach (Control controle in Controls.Cast<Control>().ToList())
            controle.Dispose();
        Controls.Clear();
        _donneesParCarte.Clear();
        _cartes.Clear();
        _carteSelectionnee = null;
        _elements.Clear();
        _elements.AddRange(elements);
        foreach (var élément in _elements)
            AjouterCarte(élément);
        AutoScrollPosition = Point.Empty;
        ResumeLayout(true);
        Invalidate();
        // Raised even though the selection has only been emptied, so listeners can clear what
        // depends on it.
        SelectionModifiee?.Invoke(this, EventArgs.Empty);
    }

    private void AjouterCarte(T élément)
    {
        var carte = _fabrique(élément);
        // Without docking, the SetBounds calls in DisposerCartes decide where each card goes.
        carte.Dock = DockStyle.None;
        _donneesParCarte[carte] = élément;
        _cartes.Add(carte);
        // Handlers are attached only when the card is created, so child controls added to a card
        // later do not select it.
        Brancher(carte, carte);
        Controls.Add(carte);
    }

    private void Brancher(Control controle, Control carte)
    {
        // Les enfants reçoivent les clics : ils sélectionnent leur carte, pour qu’une sélection
        // soit sensible partout sur la surface de la carte.
        controle.Click += (_, _) => Selectionner(carte);
        controle.DoubleClick += (_, _) =>
        {
            // Selecting first lets ElementActive handlers read the double-clicked item through
            // Selection.
            Selectionner(carte);
            ElementActive?.Invoke(this, EventArgs.Empty);
        };
        foreach (Control enfant in controle.Controls)
            Brancher(enfant, carte);
    }

    protected override void OnLayout(LayoutEventArgs levent)
    {
        DisposerCartes();
        base.OnLayout(levent);
    }

    private void DisposerCartes()
    {
        if (_dispositionEnCours)
            return;
        _dispositionEnCours = true;
        try
        {
            int colonnes = Colonnes;
            // The 10 px gap exists only between two columns.
            int espacement = colonnes > 1 ? 10 : 0;
            int utile = ClientSize.Width - Padding.Horizontal;
            // Example: a client width of 620 with no padding and two columns gives (620 - 10) / 2
            // = 305 px per card, so the second column starts at x 315.
            int largeur = Math.Max(0, (utile - espacement * (colonnes - 1)) / colonnes);
            // AutoScrollPosition is negative once scrolled, e.g. Y -200, so each card is shifted
            // into the scrolled client coordinates.
            var offsetDefilement = AutoScrollPosition;
            int y = Padding.Top;
            // Cards fill each row left to right; only their width is forced, and each row is as
            // tall as its tallest card.
            for (int i = 0; i < _cartes.Count; i += colonnes)
            {
                int hauteurLigne = 0;
                for (int c = 0; c < colonnes && i + c < _cartes.Count; c++)
                {
                    var carte = _cartes[i + c];
                    carte.SetBounds(offsetDefilement.X + Padding.Left + c * (largeur + espacement),
                        offsetDefilement.Y + y, largeur, carte.Height);
                    hauteurLigne = Math.Max(hauteurLigne, carte.Height);
                }

                y += hauteurLigne;
            }
        }
        finally
        {
            _dispositionEnCours = false;
        }
    }

    /// <summary>
    /// Selects the first matching item in dictionary order; with no match, neither the selection
    /// nor any event changes.
    /// </summary>
    public void Selectionner(Func<T, bool> critère)
    {
        foreach (var (carte, élément) in _donneesParCarte)
        {
            if (!critère(élément))
                continue;
            Selectionner(carte);
            return;
        }
    }

    private void Selectionner(Control carte)
    {
        // La liste prend le clavier à chaque sélection, y compris par un clic sur une carte.
        Focus();
        // Clicking the already selected card only takes focus and raises no event.
        if (ReferenceEquals(carte, _carteSelectionnee))
            return;
        // Only cards implementing IElementListe show their state; other cards are still tracked as
        // the selection.
        if (_carteSelectionnee is IElementListe anciennement)
            anciennement.Selectionne = false;
        _carteSelectionnee = carte;
        if (carte is IElementListe maintenant)
            maintenant.Selectionne = true;
        ScrollControlIntoView(carte);
        SelectionModifiee?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Example: 5 items in two columns with index 3 selected, Down asks for 5, which is clamped to
    /// 4; with nothing selected, Down goes to the first item and Up to the last.
    /// </summary>
    private void DeplacerSelection(int pas)
    {
        if (_elements.Count == 0)
            return;
        int index = _carteSelectionnee is not null && _donneesParCarte.TryGetValue(_carteSelectionnee, out var élément)
            ? _elements.IndexOf(élément)
            : -1;
        int cible = Math.Clamp(index + pas, 0, _elements.Count - 1);
        if (index < 0)
            cible = pas > 0 ? 0 : _elements.Count - 1;
        // The card is found by item equality, so with duplicate items the first matching entry
        // wins.
        var carteCible = _donneesParCarte.FirstOrDefault(paire => Equals(paire.Value, _elements[cible])).Key;
        if (carteCible is not null)
            Selectionner(carteCible);
    }

    /// <summary>
    /// Declaring the arrows and Enter as input keys sends them to OnKeyDown instead of letting them
    /// move focus between controls.
    /// </summary>
    protected override bool IsInputKey(Keys touche)
        => touche is Keys.Up or Keys.Down or Keys.Left or Keys.Right or Keys.Enter
           || base.IsInputKey(touche);

    protected override void OnKeyDown(KeyEventArgs e)
    {
        switch (e.KeyCode)
        {
            case Keys.Up:
                DeplacerSelection(-Colonnes);
                e.Handled = true;
                break;
            case Keys.Down:
                DeplacerSelection(Colonnes);
                e.Handled = true;
                break;
            case Keys.Left:
                // With one column, Left and Right are passed on unhandled.
                if (Colonnes > 1)
                {
                    DeplacerSelection(-1);
                    e.Handled = true;
                }

                break;
            case Keys.Right:
                if (Colonnes > 1)
                {
                    DeplacerSelection(1);
                    e.Handled = true;
                }

                break;
            case Keys.Enter:
                if (_carteSelectionnee is not null)
                {
                    ElementActive?.Invoke(this, EventArgs.Empty);
                    e.Handled = true;
                }

                break;
        }

        base.OnKeyDown(e);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        // Taking focus on a click in empty space lets the arrow keys work right away.
        Focus();
        base.OnMouseDown(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        // The placeholder is drawn centred in a top band at most 120 px high.
        if (_elements.Count > 0)
            return;
        TextRenderer.DrawText(e.Graphics, TexteListeVide, Typographie.Corps,
            new Rectangle(0, 0, Width, Math.Min(Height, 120)),
            Couleurs.SurSurfaceAttenue, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
    }
}

/*
 * Keeps an ordered list of text values, shown as pill-shaped tokens, plus an embedded text box
 * where new values are typed. The typed text is cut into tokens when a semicolon or comma appears,
 * on Enter, and when focus leaves. Disposer lays the tokens out into _zones, places the text box
 * after them and grows the control's height. Painting and mouse hit-tests read those zones index
 * by index against the list, so Disposer must run after every change to the list.
 */
using System.ComponentModel;

namespace MesMissions.Ui.Controls;

/// <summary>
/// Valeurs saisies sous forme de petites pastilles, retirables d'un clic sur leur <c>✕</c>.
/// On tape une valeur, puis un point-virgule, une virgule ou Entrée, et la valeur rejoint la liste.
/// </summary>
public class ChampJetons : Control, IControleTheme
{
    private const int HauteurJeton = 24;
    private const int EcartJetons = 4;
    private const int MargeInterne = 6;
    private const int LargeurCroix = 18;

    /// <summary>
    /// Shares the control's background so typed text sits visually inside the drawn frame;
    /// RafraichirTheme keeps its colours matched to the frame fill.
    /// </summary>
    private readonly TextBox _saisie = new();
    private readonly List<string> _jetons = [];
    /// <summary>
    /// One rectangle per entry of _jetons, at the same index, rebuilt only by Disposer.
    /// </summary>
    private readonly List<Rectangle> _zones = [];
    private string _libelle = "";
    private bool _focus;
    private bool _saisieLibre = true;

    /// <summary>Se produit quand la hauteur requise change, les pastilles occupant une ligne de plus ou de moins.</summary>
    public event EventHandler? HauteurModifiee;

    public ChampJetons()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint
                 | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw
                 | ControlStyles.SupportsTransparentBackColor, true);
        BackColor = Color.Transparent;
        Height = 50;

        _saisie.BorderStyle = BorderStyle.None;
        _saisie.Multiline = false;
        _saisie.Font = Typographie.Corps;
        _saisie.GotFocus += (_, _) => { _focus = true; Invalidate(); };
        _saisie.KeyDown += SurToucheBaissee;
        _saisie.TextChanged += SurTexteModifie;
        _saisie.LostFocus += (_, _) => { _focus = false; Valider(); Invalidate(); };
        Controls.Add(_saisie);
    }

    [Category("Apparence")]
    [DefaultValue("")]
    public string Libelle
    {
        get => _libelle;
        set
        {
            _libelle = value ?? "";
            // The label adds 16 pixels above the frame (see HauteurLibelle), so every token and
            // the text box move down and the height changes.
            Disposer();
            Invalidate();
        }
    }

    /// <summary>Valeurs saisies, dans l'ordre ; une valeur identique (à la casse près) n'entre qu'une fois.</summary>
    public IReadOnlyList<string> Jetons => _jetons;

    /// <summary>
    /// Autorise la saisie au clavier. Désactivé, le champ se limite aux pastilles ajoutées par
    /// <c>Ajouter</c>.
    /// </summary>
    [Category("Comportement")]
    [DefaultValue(true)]
    public bool SaisieLibre
    {
        get => _saisieLibre;
        set
        {
            _saisieLibre = value;
            _saisie.Visible = value;
            // Relayout is needed because Disposer only positions the text box, and reserves a line
            // for it, while free typing is on.
            Disposer();
            Invalidate();
        }
    }

    /// <summary>Se produit à chaque ajout ou retrait de jeton — pas à chaque touche du texte en cours.</summary>
    public event EventHandler? JetonsModifies;

    /// <summary>Ajoute une valeur, sans les espaces autour — vide ou déjà présente, rien ne se passe.</summary>
    public void Ajouter(string valeur)
    {
        valeur = valeur.Trim();
        // The duplicate check ignores case, so with "Paris" already present, adding "PARIS"
        // changes nothing and raises no event.
        if (valeur.Length == 0 || _jetons.Contains(valeur, StringComparer.OrdinalIgnoreCase)) return;
        _jetons.Add(valeur);
        Disposer();
        Invalidate();
        JetonsModifies?.Invoke(this, EventArgs.Empty);
    }

    public void Ajouter(IEnumerable<string> valeurs)
    {
        foreach (string valeur in valeurs) Ajouter(valeur);
    }

    public void Retirer(string valeur)
    {
        // Matching ignores case; when nothing matched, the method stops before relayout and raises
        // no event.
        if (_jetons.RemoveAll(jeton => string.Equals(jeton, valeur, StringComparison.OrdinalIgnoreCase)) == 0) return;
        Disposer();
        Invalidate();
        JetonsModifies?.Invoke(this, EventArgs.Empty);
    }

    public void Vider()
    {
        if (_jetons.Count == 0) return;
        _jetons.Clear();
        Disposer();
        Invalidate();
        JetonsModifies?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Ajoute d'office ce qui a été tapé sans être suivi d'un point-virgule ou d'une virgule, et vide la saisie.
    /// </summary>
    public void Valider()
    {
        string saisi = _saisie.Text.Trim();
        if (!_saisieLibre || saisi.Length == 0) return;
        // The box is cleared even when Ajouter then rejects the value as a duplicate, so a
        // repeated value is silently dropped.
        _saisie.Text = "";
        Ajouter(saisi);
    }

    public new void Focus()
    {
        if (_saisieLibre) _saisie.Focus();
    }

    /// <summary>Entrée valide ; retour arrière sur un champ vide rend le dernier jeton à la saisie.</summary>
    private void SurToucheBaissee(object? expediteur, KeyEventArgs evenement)
    {
        switch (evenement.KeyCode)
        {
            // Backspace in an empty box takes the last token back into the box with the caret at
            // its end, so it can be edited. SuppressKeyPress stops the same keystroke from also
            // deleting its last character.
            case Keys.Back when _saisie.Text.Length == 0 && _jetons.Count > 0:
            {
                string dernier = _jetons[^1];
                _jetons.RemoveAt(_jetons.Count - 1);
                _saisie.Text = dernier;
                _saisie.SelectionStart = dernier.Length;
                Disposer();
                Invalidate();
                JetonsModifies?.Invoke(this, EventArgs.Empty);
                evenement.Handled = evenement.SuppressKeyPress = true;
                break;
            }
            case Keys.Enter:
                Valider();
                // The key is swallowed so the single-line box does not process Enter itself.
                evenement.Handled = evenement.SuppressKeyPress = true;
                break;
        }
    }

    private void SurTexteModifie(object? expediteur, EventArgs evenement)
    {
        string texte = _saisie.Text;
        // Only the first separator is handled here. For "abc;de", "abc" becomes a token and "de"
        // stays in the box. A leading separator yields an empty value, which Ajouter ignores.
        int borne = texte.IndexOfAny([';', ',']);
        if (borne < 0) return;
        string jeton = texte[..borne];
        string reste = texte[(borne + 1)..];
        _saisie.Text = reste;
        _saisie.SelectionStart = reste.Length;
        Ajouter(jeton);
    }

    protected override void OnSizeChanged(EventArgs evenement)
    {
        base.OnSizeChanged(evenement);
        Disposer();
    }

    private int HauteurLibelle => _libelle.Length == 0 ? 0 : 16;

    /// <summary>Dispose les pastilles de haut en bas, et met la saisie à la suite — sur la ligne où il reste de la place.</summary>
    private void Disposer()
    {
        _zones.Clear();
        // The usable width never drops below 60, even for a very narrow control. With Width 300,
        // tokens may extend up to x = 294.
        int largeurMax = Math.Max(60, Width - MargeInterne * 2);
        int x = MargeInterne;
        int y = HauteurLibelle + MargeInterne;
        foreach (string jeton in _jetons)
        {
            int largeur = LargeurJeton(jeton);
            // A token moves to a new line only if it is not already first on its line, so a token
            // wider than the whole field still gets its own line instead of wrapping forever.
            if (x > MargeInterne && x + largeur > largeurMax + MargeInterne)
            {
                x = MargeInterne;
                y += HauteurJeton + EcartJetons;
            }
            _zones.Add(new Rectangle(x, y, largeur, HauteurJeton));
            x += largeur + EcartJetons;
        }

        if (_saisieLibre)
        {
            int restant = largeurMax + MargeInterne - x;
            // Under 90 pixels left after the last token, the text box starts a new line at full
            // width. With no tokens it always stays on the first line.
            if (restant < 90 && _jetons.Count > 0)
            {
                x = MargeInterne;
                y += HauteurJeton + EcartJetons;
                restant = largeurMax;
            }
            _saisie.SetBounds(x + EcartJetons / 2, y + (HauteurJeton - _saisie.PreferredHeight) / 2,
                Math.Max(60, restant - EcartJetons), _saisie.PreferredHeight);
        }

        // The height never goes below 50. Assigning Height re-enters this method through
        // OnSizeChanged; the width is unchanged, so the second pass gets the same height and
        // returns early. HauteurModifiee fires only on a real change.
        int hauteurRequise = Math.Max(50, y + HauteurJeton + MargeInterne);
        if (Height == hauteurRequise) return;
        Height = hauteurRequise;
        HauteurModifiee?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Text width plus the 18-pixel cross area plus 14 pixels of padding: 8 before the text and the
    /// rest around the cross, matching PeindreJeton.
    /// </summary>
    private int LargeurJeton(string texte) =>
        TextRenderer.MeasureText(texte, Typographie.Corps).Width + LargeurCroix + 14;

    /// <summary>
    /// The click target is the right end of a token, inset 4 pixels from its edge, at full token
    /// height.
    /// </summary>
    private static Rectangle Croix(Rectangle jeton) => new(jeton.Right - LargeurCroix - 4, jeton.Y,
        LargeurCroix, jeton.Height);

    protected override void OnMouseMove(MouseEventArgs evenement)
    {
        base.OnMouseMove(evenement);
        int dessous = _zones.FindIndex(zone => Croix(zone).Contains(evenement.Location));
        // Holds the index of the token whose cross is under the pointer, or -1. The control
        // repaints only when that index changes.
        if (dessous == _survole) return;
        _survole = dessous;
        Cursor = dessous >= 0 ? Cursors.Hand : Cursors.Default;
        Invalidate();
    }

    protected override void OnMouseLeave(EventArgs evenement)
    {
        base.OnMouseLeave(evenement);
        if (_survole < 0) return;
        _survole = -1;
        Cursor = Cursors.Default;
        Invalidate();
    }

    protected override void OnMouseDown(MouseEventArgs evenement)
    {
        base.OnMouseDown(evenement);
        int dessous = _zones.FindIndex(zone => Croix(zone).Contains(evenement.Location));
        // A click on a cross removes the token by its value, which also drops any case-variant
        // duplicates. A click anywhere else gives the keyboard to the text box.
        if (dessous >= 0) Retirer(_jetons[dessous]);
        else if (_saisieLibre) _saisie.Focus();
    }

    /// <summary>
    /// Index into _zones of the hovered cross, -1 when none; PeindreJeton draws that cross in the
    /// error colour.
    /// </summary>
    private int _survole = -1;

    /// <summary>Le champ ne colore pas son cadre depuis les feuilles : il dessine déjà son propre conteneur.</summary>
    public bool ThemerLesEnfants => false;

    public void RafraichirTheme()
    {
        _saisie.BackColor = Theme.Couleurs.SurfaceHaute;
        _saisie.ForeColor = Theme.Couleurs.SurSurface;
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs evenement)
    {
        Graphics dessin = evenement.Graphics;
        Dessin.PreparerRendu(dessin);
        dessin.Clear(Dessin.FondDuParent(this));

        Color contour = _focus ? Theme.Couleurs.Principale : Theme.Couleurs.Contour;
        RectangleF cadre = new(0, HauteurLibelle, Width - 1, Height - HauteurLibelle - 1);
        Dessin.RemplirArrondi(dessin, cadre, 8f, Theme.Couleurs.SurfaceHaute);
        Dessin.TracerArrondi(dessin, cadre, 8f, contour, _focus ? 2f : 1f);

        if (_libelle.Length > 0)
        {
            TextRenderer.DrawText(dessin, _libelle, Typographie.CorpsPetit, new Rectangle(4, 0, Width - 8, HauteurLibelle),
                _focus ? Theme.Couleurs.Principale : Theme.Couleurs.SurSurfaceAttenue,
                TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
        }

        // The loop runs over _zones and reads _jetons at the same index, so both lists must have
        // just been synchronised by Disposer.
        for (int indice = 0; indice < _zones.Count; indice++)
        {
            PeindreJeton(dessin, _jetons[indice], _zones[indice], indice == _survole);
        }

        base.OnPaint(evenement);
    }

    private void PeindreJeton(Graphics dessin, string texte, Rectangle zone, bool survole)
    {
        Dessin.RemplirArrondi(dessin, zone, zone.Height / 2f, Theme.Couleurs.ConteneurSecondaire);
        // Text starts 8 pixels in and stops before the cross. A long value is cut with an
        // ellipsis, not allowed to overlap the cross.
        Rectangle zoneTexte = new(zone.X + 8, zone.Y,
            zone.Width - LargeurCroix - 12, zone.Height);
        TextRenderer.DrawText(dessin, texte, Typographie.Corps, zoneTexte, Theme.Couleurs.SurConteneurSecondaire,
            TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
        TextRenderer.DrawText(dessin, "✕", Typographie.CorpsPetit, Croix(zone),
            survole ? Theme.Couleurs.Erreur : Theme.Couleurs.SurConteneurSecondaire, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
    }
}

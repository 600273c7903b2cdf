/*
 * Edits one style of the HTML field. The constructor builds a card of docked rows and an action
 * bar, and `Load` runs `Charger` to fill the fields from the stored style, or from a blank one.
 * `ValiderEtFermer` parses the size and the line spacing with `Nombre`, re-reads the style and
 * copies every field onto it. It then calls `style.Valider` and saves through the repository, sets
 * `IdStyleEnregistre` and closes with OK. An empty size or line spacing is stored as 0, which
 * `Charger` shows again as an empty field.
 */
using System.Globalization;
using MesMissions.Data;
using MesMissions.Models;
using MesMissions.Ui;
using MesMissions.Ui.Controls;

namespace MesMissions.Forms;

/// <summary>
/// Détail d'un style du champ HTML : libellé, police, taille, gras, italique, souligné,
/// couleurs et interligne. Une propriété laissée vide garde l'apparence du texte.
/// </summary>
public class StyleHtmlDetailForm : Form
{
    /// <summary>
    /// Shared by `Ligne`, `LigneCouleurs` and the size computation: the card body is four rows of
    /// 60 plus the 34-pixel checkbox row.
    /// </summary>
    private const int HauteurLigne = 60;

    private readonly StyleHtmlRepository _depot = new();
    /// <summary>
    /// Zero or less means a new style, so `Charger` and `ValiderEtFermer` both start from a fresh
    /// `StyleHtml`.
    /// </summary>
    private readonly long _idStyle;

    private readonly ChampTexte _libelle = new() { Libelle = "Libellé dans le ruban" };
    private readonly ChampTexte _police = new() { Libelle = "Police", Indication = "Inchangée" };
    private readonly ChampTexte _taille = new() { Libelle = "Taille (pt)", AligneADroite = true, Indication = "Inchangée" };
    private readonly ChampTexte _interligne = new() { Libelle = "Interligne", AligneADroite = true, Indication = "Inchangé" };
    private readonly ChampTexte _couleur = new() { Libelle = "Couleur du texte", Indication = "#RRGGBB" };
    private readonly ChampTexte _fond = new() { Libelle = "Couleur de fond", Indication = "#RRGGBB" };
    private readonly CheckBox _gras = new() { Text = "Gras", AutoSize = true };
    private readonly CheckBox _italique = new() { Text = "Italique", AutoSize = true };
    private readonly CheckBox _souligne = new() { Text = "Souligné", AutoSize = true };

    /// <summary>Identifiant du style enregistré (0 tant que rien ne l'est).</summary>
    public long IdStyleEnregistre { get; private set; }

    public StyleHtmlDetailForm(long idStyle)
    {
        _idStyle = idStyle;
        Text = idStyle > 0 ? "Détail d'un style" : "Nouveau style";
        Width = 620;
        // Client height is the card height for 4×60+34 = 274 pixels of rows, plus 20 for the
        // body's 10-pixel padding above and below, plus 54 more.
        ClientSize = new Size(ClientSize.Width, Carte.Hauteur("Style", 4 * HauteurLigne + 34) + 20 + 54);
        // The minimum height is the height just computed, so the form can be widened but not made
        // shorter.
        MinimumSize = new Size(600, Height);
        StartPosition = FormStartPosition.CenterParent;

        Controls.Add(ConstruireCorps());
        Controls.Add(ConstruireBarreActions());
        Theme.Appliquer(this);

        Load += (_, _) => Charger();
    }

    private Control ConstruireCorps()
    {
        Carte carte = new()
        {
            Titre = "Style",
            Dock = DockStyle.Top,
            Height = Carte.Hauteur("Style", 4 * HauteurLigne + 34)
        };

        // This is the 34-pixel row counted in the height computation above.
        Panel ligneCases = new() { Dock = DockStyle.Top, Height = 34 };
        _gras.Location = new Point(0, 6);
        _italique.Location = new Point(100, 6);
        _souligne.Location = new Point(220, 6);
        ligneCases.Controls.AddRange(new Control[] { _gras, _italique, _souligne });

        // Dock = Top : la dernière ligne ajoutée s'affiche en haut.
        carte.Controls.Add(ligneCases);
        // With top docking the row added last shows on top, so from top to bottom the rows are:
        // label, font, size and line spacing, colours, checkboxes.
        carte.Controls.Add(LigneCouleurs());
        carte.Controls.Add(Ligne((_taille, 140), (_interligne, 140)));
        carte.Controls.Add(Ligne((_police, 290)));
        carte.Controls.Add(Ligne((_libelle, 290)));

        return new Panel { Dock = DockStyle.Fill, Padding = new Padding(10), Controls = { carte } };
    }

    private static Control Ligne(params (Control Champ, int Largeur)[] champs)
    {
        Panel ligne = new() { Dock = DockStyle.Top, Height = HauteurLigne };
        int x = 0;
        foreach ((Control champ, int largeur) in champs)
        {
            // Each field is 50 high inside its 60-pixel row, and the next field starts 10 pixels
            // further on: size spans 0–140 and line spacing starts at 150.
            champ.SetBounds(x, 0, largeur, 50);
            ligne.Controls.Add(champ);
            x += largeur + 10;
        }
        return ligne;
    }

    /// <summary>Les deux couleurs, chacune avec son sélecteur.</summary>
    private Control LigneCouleurs()
    {
        Panel ligne = new() { Dock = DockStyle.Top, Height = HauteurLigne };
        int x = 0;
        foreach (ChampTexte champ in new[] { _couleur, _fond })
        {
            champ.SetBounds(x, 0, 170, 50);
            // The button sits 6 pixels right of the 170-wide field and 16 down, so the pair spans
            // 220 pixels and the next field starts at x = 290.
            BoutonMaterial choisir = new() { Text = "…", Variante = VarianteBouton.Contour, Width = 44, Location = new Point(x + 176, 16) };
            // Each button's handler writes to the field placed next to it.
            ChampTexte cible = champ;
            choisir.Click += (_, _) => ChoisirCouleur(cible);
            ligne.Controls.AddRange(new Control[] { champ, choisir });
            x += 290;
        }
        return ligne;
    }

    private Control ConstruireBarreActions()
    {
        BoutonMaterial valider = new() { Text = "Valider", Variante = VarianteBouton.Rempli };
        valider.Click += (_, _) => ValiderEtFermer();
        return BoutonsEcran.BarreFiche(this, valider);
    }

    private void ChoisirCouleur(ChampTexte champ)
    {
        using ColorDialog dialogue = new() { FullOpen = true };
        try
        {
            // Only a non-blank code seeds the dialog. A code that cannot be read lands in the
            // catch below, and the dialog keeps its default colour.
            if (champ.Texte.Trim().Length > 0)
                dialogue.Color = ColorTranslator.FromHtml(champ.Texte.Trim());
        }
        catch (Exception ex) when (ex is ArgumentException or FormatException)
        {
            // Code illisible : le sélecteur part de sa couleur par défaut.
        }
        // On OK the colour is written as uppercase hex: R=255, G=128, B=0 gives `#FF8000`.
        // Cancelling leaves the field as it was.
        if (dialogue.ShowDialog(this) == DialogResult.OK)
            champ.Texte = "#" + dialogue.Color.R.ToString("X2") + dialogue.Color.G.ToString("X2") + dialogue.Color.B.ToString("X2");
    }

    private void Charger()
    {
        // An id of 0, or one the repository does not find, gives a blank style, so the fields show
        // its defaults.
        StyleHtml style = (_idStyle > 0 ? _depot.TrouveParId(_idStyle) : null) ?? new StyleHtml();
        _libelle.Texte = style.Libelle;
        _police.Texte = style.Police;
        // A size of 0 shows as an empty field, which `Nombre` reads back as 0. The line spacing
        // keeps at most two decimals in the current culture, so 1.5 shows as "1,5" under a French
        // culture.
        _taille.Texte = style.Taille > 0 ? style.Taille.ToString(CultureInfo.CurrentCulture) : "";
        _interligne.Texte = style.Interligne > 0 ? style.Interligne.ToString("0.##", CultureInfo.CurrentCulture) : "";
        _couleur.Texte = style.Couleur;
        _fond.Texte = style.CouleurFond;
        _gras.Checked = style.Gras;
        _italique.Checked = style.Italique;
        _souligne.Checked = style.Souligne;
    }

    private void ValiderEtFermer()
    {
        // The size is refused when it cannot be parsed, is negative or has a fraction: "12"
        // passes, "12,5" is refused.
        if (!Nombre(_taille.Texte, out decimal taille) || taille != Math.Truncate(taille))
        {
            Refuser("La taille doit être un nombre entier de points.");
            return;
        }
        if (!Nombre(_interligne.Texte, out decimal interligne))
        {
            Refuser("L'interligne doit être un nombre, par exemple 1,5.");
            return;
        }

        // The style is re-read from the repository and the form's values are written over it. When
        // nothing is stored, a new style is created instead.
        StyleHtml style = (_idStyle > 0 ? _depot.TrouveParId(_idStyle) : null) ?? new StyleHtml();
        style.Libelle = _libelle.Texte.Trim();
        style.Police = _police.Texte.Trim();
        style.Taille = (int)taille;
        style.Interligne = interligne;
        style.Couleur = _couleur.Texte.Trim();
        style.CouleurFond = _fond.Texte.Trim();
        style.Gras = _gras.Checked;
        style.Italique = _italique.Checked;
        style.Souligne = _souligne.Checked;

        // An empty string means the model accepts the style. Otherwise the message is shown and
        // the form stays open.
        string erreur = style.Valider();
        if (erreur.Length > 0)
        {
            Refuser(erreur);
            return;
        }

        // Keeps the id returned by the save for the caller; it stays 0 if the form closes any
        // other way.
        IdStyleEnregistre = _depot.Enregistrer(style);
        DialogResult = DialogResult.OK;
        Close();
    }

    private void Refuser(string message) =>
        MessageBox.Show(message, "Erreur de saisie", MessageBoxButtons.OK, MessageBoxIcon.Warning);

    /// <summary>Vide = 0 ; la virgule comme le point séparent les décimales.</summary>
    private static bool Nombre(string texte, out decimal valeur)
    {
        // Set first so that empty input returns true with 0; on any other input `TryParse`
        // overwrites it.
        valeur = 0m;
        // Commas become points before the invariant parse: "1,5" and "1.5" both give 1.5. A
        // negative value makes the method return false.
        return texte.Trim().Length == 0
            || decimal.TryParse(texte.Trim().Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out valeur)
               && valeur >= 0m;
    }
}

/*
 * Shows a due reminder in a topmost dialog and lets the user push its alert back by a new delay.
 * On Load the type lists are filled first, then the reminder is read by id and its date, time,
 * type, link label and read-only message are shown. It is then marked as shown in the repository
 * and announced with a system sound. The delay is kept as a colon-separated unit and count, split
 * into the two delay fields and rebuilt by Delai(); editing either field recomputes the projected
 * new due time from now. Repousser checks for a positive count, saves the delay and type, sets
 * Repoussee and closes with OK.
 */
using MesMissions.Data;
using MesMissions.Ui.Controls;
using System;
using System.Drawing;
using System.Linq;
using System.Media;
using System.Windows.Forms;
using MesMissions.Core;
using MesMissions.Ui;
using MesMissions.Controls;

namespace MesMissions.Forms;

public class RappelAlerteForm : Form
{
    /// <summary>
    /// Fixed for the life of the form; used to load the reminder, mark it as shown and postpone it.
    /// </summary>
    private readonly long _idRappel;
    private readonly RappelRepository _depot = new();
    private readonly Label _liaison = new();
    private readonly ChampDate _date = new() { Libelle = "Date" };
    private readonly Label _jour = new();
    private readonly ChampHeure _heure = new() { Libelle = "Heure" };
    private readonly ChampListe _type = new() { Libelle = "Type de rappel" };
    /// <summary>
    /// Checked by default, so the delay fields and the postpone button start enabled once
    /// AppliquerNouveauDelai runs at load.
    /// </summary>
    private readonly CheckBox _nouveauDelai = new()
        { Text = "Nouveau délai", AutoSize = true, Checked = true };
    private readonly ChampTexte _delaiNombre = new() { Libelle = "Nombre", AligneADroite = true };
    private readonly ChampListe _delaiType = new() { Libelle = "Type" };
    private readonly Label _nouvelleEcheance = new();
    private readonly HtmlEditor _message = new() { LectureSeule = true };
    private readonly BoutonMaterial _repousser = new()
        { Text = "Repousser l'alerte", Variante = VarianteBouton.Rempli };

    private const int HauteurLigne = 60;

    /// <summary>
    /// Becomes true only after a successful postpone, together with DialogResult.OK, so a caller
    /// can tell a postponed alert from a plain close.
    /// </summary>
    public bool Repoussee { get; private set; }

    public RappelAlerteForm(long idRappel)
    {
        _idRappel = idRappel;
        Text = "Alerte rappel";
        Width = 980;
        Height = 700;
        MinimumSize = new Size(820, 600);
        StartPosition = FormStartPosition.CenterScreen;
        // Keeps the alert above other windows.
        TopMost = true;
        MinimizeBox = false;
        MaximizeBox = false;
        // The Fill body is added before the Bottom bar; WinForms docks the last-added control
        // first, so the bar takes its strip and the body fills what is left.
        Controls.Add(ConstruireCorps());
        Controls.Add(ConstruireBarreActions());
        Theme.Appliquer(this);
        // Lists are filled before the reminder is loaded, so selecting its type and delay codes
        // can find matching items.
        Load += (_, _) =>
        {
            ChargerListes();
            ChargerRappel();
        };
    }

    /// <summary>
    /// Top-docked cards stack in reverse order of addition, so Échéance sits at the top, Délai
    /// d'alerte below it, and the Fill message card takes the remaining space.
    /// </summary>
    private Control ConstruireCorps() => new Panel
    {
        Dock = DockStyle.Fill,
        Padding = new Padding(10),
        Controls = { ConstruireMessage(), ConstruireDelai(), ConstruireEcheance() }
    };

    private Control ConstruireEcheance()
    {
        // The content height is the link row plus the date and time row; liaison is added after
        // ligne, so it docks above it.
        var carte = NouvelleCarte("Échéance", HauteurLigne + 34);
        var liaison = new Panel { Dock = DockStyle.Top, Height = 34 };
        _liaison.SetBounds(0, 0, 900, 34);
        _liaison.AutoSize = false;
        _liaison.TextAlign = ContentAlignment.MiddleLeft;
        _liaison.Font = Typographie.Libelle;
        liaison.Controls.Add(_liaison);

        var ligne = new Panel { Dock = DockStyle.Top, Height = HauteurLigne };
        _date.SetBounds(0, 0, 180, 50);
        // Jour de la semaine de la date, affiché à côté du contrôle de saisie.
        _jour.SetBounds(196, 16, 130, 34);
        _jour.AutoSize = false;
        _jour.TextAlign = ContentAlignment.MiddleLeft;
        _heure.SetBounds(332, 0, 140, 50);
        _type.SetBounds(488, 0, 280, 50);
        // Date and time are shown but cannot be edited here; only the delay can change.
        _date.Enabled = false;
        _heure.Enabled = false;
        ligne.Controls.AddRange(new Control[] { _date, _jour, _heure, _type });
        carte.Controls.Add(ligne);
        carte.Controls.Add(liaison);
        return carte;
    }

    private Control ConstruireDelai()
    {
        var carte = NouvelleCarte("Délai d'alerte", HauteurLigne);
        var delai = new Panel { Dock = DockStyle.Top, Height = HauteurLigne };
        _nouveauDelai.Location = new Point(0, 24);
        _delaiNombre.SetBounds(180, 0, 120, 50);
        _delaiType.SetBounds(316, 0, 200, 50);
        _nouvelleEcheance.SetBounds(532, 16, 380, 34);
        _nouvelleEcheance.AutoSize = false;
        _nouvelleEcheance.TextAlign = ContentAlignment.MiddleLeft;
        delai.Controls.AddRange(new Control[] { _nouveauDelai, _delaiNombre, _delaiType, _nouvelleEcheance });
        carte.Controls.Add(delai);
        _nouveauDelai.CheckedChanged += (_, _) => AppliquerNouveauDelai();
        // Typing a count or choosing a delay unit refreshes the projected due time at once.
        foreach (ChampTexte champ in new[] { _delaiNombre })
            champ.TexteModifie += (_, _) => AfficherNouvelleEcheance();
        _delaiType.SelectionModifiee += (_, _) => AfficherNouvelleEcheance();
        return carte;
    }

    private Control ConstruireMessage()
    {
        // Le corps du message occupe tout l'espace restant.
        var carte = new Carte { Titre = "Message", Dock = DockStyle.Fill };
        _message.Dock = DockStyle.Fill;
        carte.Controls.Add(_message);
        return carte;
    }

    private static Carte NouvelleCarte(string titre, int hauteurContenu) =>
        new Carte
        {
            Titre = titre,
            Dock = DockStyle.Top,
            Height = Carte.Hauteur(titre, hauteurContenu)
        };

    private Control ConstruireBarreActions()
    {
        var panneau = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            Height = 64,
            FlowDirection = FlowDirection.RightToLeft,
            Padding = new Padding(10)
        };
        var fermer = new BoutonMaterial { Text = "Fermer", Variante = VarianteBouton.Contour };
        _repousser.Click += (_, _) => Repousser();
        fermer.Click += (_, _) => Close();
        panneau.Controls.AddRange(new Control[] { _repousser, fermer });
        // Enter postpones the alert and Escape closes without postponing.
        AcceptButton = _repousser;
        CancelButton = fermer;
        return panneau;
    }

    private void ChargerListes()
    {
        _type.Definir(RappelTypes.Instance.Valeurs.Select(
            valeur => new ElementCombo(valeur.Code, valeur.Libelle)).ToList());
        _delaiType.Definir(RappelDelaiTypes.Instance.Valeurs.Select(
            valeur => new ElementCombo(valeur.Code, valeur.Libelle)).ToList());
    }

    private void ChargerRappel()
    {
        // An unknown id warns, cancels and closes before any field is filled or the reminder is
        // marked as shown.
        var rappel = _depot.TrouveParId(_idRappel);
        if (rappel == null)
        {
            MessageBox.Show($"Rappel ID {_idRappel} inconnu !", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            DialogResult = DialogResult.Cancel;
            Close();
            return;
        }

        // A reminder without a date and time shows the current moment instead.
        var moment = rappel.RappelDh ?? DateTime.Now;
        _date.DefinirSansEvenement(moment.Date);
        _heure.DefinirSansEvenement(moment.TimeOfDay);
        _type.SelectionnerSansEvenement(rappel.Type);
        _message.Html = Outils.VersHtml(rappel.Message);
        // Field 1 of the stored delay is the unit code, the same part Delai() puts before the
        // colon; it is upper-cased to match list codes.
        _delaiType.SelectionnerSansEvenement(
            Outils.ExtraitChaine(rappel.Delai, 1, ":").Trim().ToUpperInvariant());
        var nombre = Outils.ExtraitChaine(rappel.Delai, 2, ":").Trim();
        // An empty or zero count falls back to the count part of "MIN:30".
        _delaiNombre.Texte = string.IsNullOrEmpty(nombre) || nombre == "0"
            ? Outils.ExtraitChaine("MIN:30", 2, ":")
            : nombre;
        // If the stored unit matched no list item, the code stays empty and the unit part of
        // "MIN:30" is selected instead.
        if (_delaiType.Code.Length == 0)
            _delaiType.SelectionnerSansEvenement(
                Outils.ExtraitChaine("MIN:30", 1, ":"));
        _liaison.Text = Libelles.Rappel(rappel.LiaisonType, rappel.LiaisonId);
        _liaison.ForeColor = Theme.Couleurs.SurSurfaceAttenue;
        AfficherJour();
        // Called here because CheckedChanged fires only when the box changes, and the box was
        // already checked before the handler was attached.
        AppliquerNouveauDelai();
        // The reminder is marked as shown only after a successful load.
        _depot.MarquerAffiche(_idRappel);
        SystemSounds.Exclamation.Play();
    }

    private void AfficherJour()
    {
        var culture = System.Globalization.CultureInfo.GetCultureInfo("fr-FR");
        // Empty when there is no date; otherwise the French weekday name in title case, e.g.
        // "lundi" becomes "Lundi".
        _jour.Text = _date.Date is { } moment
            ? culture.TextInfo.ToTitleCase(moment.ToString("dddd", culture))
            : "";
        _jour.ForeColor = Theme.Couleurs.SurSurfaceAttenue;
    }

    private void AppliquerNouveauDelai()
    {
        // The checkbox alone enables the count, the unit and the postpone button.
        _delaiNombre.Enabled = _nouveauDelai.Checked;
        _delaiType.Enabled = _nouveauDelai.Checked;
        _repousser.Enabled = _nouveauDelai.Checked;
        AfficherNouvelleEcheance();
    }

    private void AfficherNouvelleEcheance()
    {
        if (!_nouveauDelai.Checked)
        {
            _nouvelleEcheance.Text = "";
            return;
        }
        // The projection starts from the current moment, not from the stored reminder time, and
        // passes false as the third argument where the detail form passes true.
        var echeance = ReglesMetier.CalculerEcheanceRappel(DateTime.Now, Delai(), false);
        _nouvelleEcheance.Text = "Alerte reportée au " + OutilsDate.DateHeureVersChaine(echeance, "d", "HH:mm");
        _nouvelleEcheance.ForeColor = Theme.Couleurs.SurSurfaceAttenue;
    }

    private string Delai()
    {
        // A missing unit defaults to MIN, and an unparsable count leaves TryParse at 0: an empty
        // unit with text "abc" gives "MIN:0". Repousser rejects such counts before saving.
        var type = _delaiType.Code.Length > 0 ? _delaiType.Code : "MIN";
        var nombre = _delaiNombre.Texte.Trim();
        int.TryParse(nombre, out var valeur);
        return $"{type}:{valeur}";
    }

    private void Repousser()
    {
        // Does nothing while the checkbox is unchecked.
        if (!_nouveauDelai.Checked)
            return;
        // The count must parse as a positive integer; "0", "-5" or an empty field show a warning
        // and keep the form open.
        if (!int.TryParse(_delaiNombre.Texte.Trim(), out var nombre) || nombre <= 0)
        {
            MessageBox.Show("Indiquez de combien repousser l'alerte.", "Erreur de saisie",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // An empty type selection is saved as "R_Bloq".
        _depot.Repousser(_idRappel, Delai(), _type.Code.Length > 0 ? _type.Code : "R_Bloq");
        Repoussee = true;
        DialogResult = DialogResult.OK;
        Close();
    }
}

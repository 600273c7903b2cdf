/*
 * Creates or edits a reminder: its date, time, type, alert delay and HTML message, tied to a link
 * type and id. An id of 0 starts a new reminder with defaults; otherwise the reminder is loaded
 * and its stored link replaces the constructor arguments. After loading, change handlers recompute
 * the weekday and alert time and raise a pending-changes flag that FormClosing uses to offer
 * saving. Appliquer validates, saves through the repository and keeps the returned id. The Valider
 * and Appliquer buttons and the closing prompt all use this one save path, and IdRappelEnregistre
 * tells the caller whether anything was saved.
 */
using MesMissions.Data;
using MesMissions.Ui.Controls;
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using MesMissions.Core;
using MesMissions.Ui;
using MesMissions.Controls;

namespace MesMissions.Forms;

public class RappelDetailForm : Form
{
    /// <summary>
    /// Zero for a new reminder until Appliquer replaces it with the id returned by the repository,
    /// so later saves carry that id.
    /// </summary>
    private long _idRappel;
    private long _liaisonId;
    /// <summary>
    /// Raised by the handlers attached in SuivreLesModifications, cleared after loading and after
    /// each successful save, and read by FormClosing.
    /// </summary>
    private bool _modificationEnCours;
    private readonly RappelRepository _depot = new();
    private readonly Label _liaison = new();
    private readonly ChampDate _date = new() { Libelle = "Date" };
    private readonly Label _jour = new();
    private readonly ChampHeure _heure = new() { Libelle = "Heure" };
    private readonly ChampListe _type = new() { Libelle = "Type de rappel" };
    private readonly ChampTexte _delaiNombre = new() { Libelle = "Nombre", AligneADroite = true };
    private readonly ChampListe _delaiType = new() { Libelle = "Type" };
    private readonly Label _alerte = new();
    private readonly HtmlEditor _message = new();
    /// <summary>
    /// For an existing reminder, this and _liaisonId are overwritten from the stored reminder at
    /// load.
    /// </summary>
    private string _liaisonType = "";

    private const int HauteurLigne = 60;

    /// <summary>Identifiant du rappel en base (0 tant qu'il n'est pas enregistré).</summary>
    public long IdRappelEnregistre { get; private set; }

    public RappelDetailForm(long idRappel = 0, string liaisonType = "", long liaisonId = 0)
    {
        _idRappel = idRappel;
        _liaisonType = liaisonType;
        _liaisonId = liaisonId;
        // Appliquer switches the title to "Détail rappel" after the first save.
        Text = idRappel > 0 ? "Détail rappel" : "Nouveau rappel";
        Width = 940;
        Height = 700;
        MinimumSize = new Size(820, 600);
        StartPosition = FormStartPosition.CenterParent;
        Controls.Add(ConstruireCorps());
        Controls.Add(ConstruireBarreActions());
        Theme.Appliquer(this);
        Load += (_, _) =>
        {
            ChargerListes();
            ChargerRappel();
        };
        FormClosing += RappelDetailForm_FormClosing;
    }

    private Control ConstruireCorps() => new Panel
    {
        Dock = DockStyle.Fill,
        Padding = new Padding(10),
        Controls = { ConstruireMessage(), ConstruireDelai(), ConstruireEcheance() }
    };

    private Control ConstruireEcheance()
    {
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
        ligne.Controls.AddRange(new Control[] { _date, _jour, _heure, _type });
        carte.Controls.Add(ligne);
        carte.Controls.Add(liaison);
        return carte;
    }

    private Control ConstruireDelai()
    {
        var carte = NouvelleCarte("Délai d'alerte", HauteurLigne);
        var delai = new Panel { Dock = DockStyle.Top, Height = HauteurLigne };
        _delaiNombre.SetBounds(0, 0, 120, 50);
        _delaiType.SetBounds(136, 0, 200, 50);
        _alerte.SetBounds(352, 16, 520, 34);
        _alerte.AutoSize = false;
        _alerte.TextAlign = ContentAlignment.MiddleLeft;
        delai.Controls.AddRange(new Control[] { _delaiNombre, _delaiType, _alerte });
        carte.Controls.Add(delai);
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
        var valider = new BoutonMaterial { Text = "Valider", Variante = VarianteBouton.Rempli };
        var appliquer = new BoutonMaterial { Text = "Appliquer", Variante = VarianteBouton.Teinte };
        valider.Click += (_, _) => ValiderEtFermer();
        // Appliquer runs first and its success flag is passed to the toast; the form stays open.
        appliquer.Click += (_, _) => Toast.Enregistrement(this, Appliquer());
        return BoutonsEcran.BarreFiche(this, valider, appliquer);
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
        // Only a positive id is looked up; a positive id that finds nothing warns, cancels and
        // closes.
        var rappel = _idRappel > 0 ? _depot.TrouveParId(_idRappel) : null;
        if (_idRappel > 0 && rappel == null)
        {
            MessageBox.Show($"Rappel ID {_idRappel} inconnu !", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            DialogResult = DialogResult.Cancel;
            Close();
            return;
        }
        if (rappel != null)
        {
            _liaisonType = rappel.LiaisonType;
            _liaisonId = rappel.LiaisonId;
        }

        // New reminders default to now, type R_NonBloq and delay MIN:30; the count is used as
        // stored, with no fallback for an empty or zero value.
        var moment = rappel?.RappelDh ?? DateTime.Now;
        _date.DefinirSansEvenement(moment.Date);
        _heure.DefinirSansEvenement(moment.TimeOfDay);
        _type.SelectionnerSansEvenement(rappel?.Type ?? "R_NonBloq");
        var delai = rappel?.Delai ?? "MIN:30";
        _delaiType.SelectionnerSansEvenement(Outils.ExtraitChaine(delai, 1, ":").Trim().ToUpperInvariant());
        _delaiNombre.Texte = Outils.ExtraitChaine(delai, 2, ":").Trim();
        _message.Html = Outils.VersHtml(rappel?.Message ?? "");
        _liaison.Text = Libelles.Rappel(_liaisonType, _liaisonId);
        _liaison.ForeColor = Theme.Couleurs.SurSurfaceAttenue;
        AfficherJour();
        AfficherAlerte();
        // Handlers are attached only after every field has its value, and the flag is reset, so
        // loading never counts as a change.
        SuivreLesModifications();
        _modificationEnCours = false;
    }

    private void AfficherJour()
    {
        var culture = System.Globalization.CultureInfo.GetCultureInfo("fr-FR");
        _jour.Text = _date.Date is { } moment
            ? culture.TextInfo.ToTitleCase(moment.ToString("dddd", culture))
            : "";
        _jour.ForeColor = Theme.Couleurs.SurSurfaceAttenue;
    }

    private void AfficherAlerte()
    {
        var echeance = Echeance();
        if (echeance == null)
        {
            _alerte.Text = "";
            return;
        }
        // The alert time is derived from the due time and the delay, with true as the third
        // argument; a time already passed is shown in the error colour.
        var alerte = ReglesMetier.CalculerEcheanceRappel(echeance.Value, Delai(), true);
        _alerte.Text = "Alerte le " + OutilsDate.DateHeureVersChaine(alerte, "d", "HH:mm");
        _alerte.ForeColor = alerte < DateTime.Now
            ? Theme.Couleurs.Erreur
            : Theme.Couleurs.SurSurfaceAttenue;
    }

    private DateTime? Echeance()
    {
        if (_date.Date is not { } date)
            return null;
        // A date with no time counts as midnight of that day; with no date there is no due time
        // and the alert label is cleared.
        return date.Add(_heure.Heure ?? TimeSpan.Zero);
    }

    private string Delai()
    {
        var type = _delaiType.Code.Length > 0 ? _delaiType.Code : "MIN";
        var nombre = _delaiNombre.Texte.Trim();
        // An unparsable count leaves the value at 0, so an empty unit with text "abc" gives
        // "MIN:0".
        int.TryParse(nombre, out var valeur);
        return $"{type}:{valeur}";
    }

    private void SuivreLesModifications()
    {
        _date.DateModifiee += (_, _) =>
        {
            AfficherJour();
            AfficherAlerte();
            _modificationEnCours = true;
        };
        _heure.HeureModifiee += (_, _) =>
        {
            AfficherAlerte();
            _modificationEnCours = true;
        };
        _delaiNombre.TexteModifie += (_, _) =>
        {
            AfficherAlerte();
            _modificationEnCours = true;
        };
        _delaiType.SelectionModifiee += (_, _) =>
        {
            AfficherAlerte();
            _modificationEnCours = true;
        };
        // Type and message changes only mark the form as modified; they do not affect the alert
        // time.
        _type.SelectionModifiee += (_, _) => _modificationEnCours = true;
        _message.ContenuModifie += (_, _) => _modificationEnCours = true;
    }

    /// <summary>
    /// Returns the first error message, or an empty string when the form may be saved.
    /// </summary>
    private string Valider()
    {
        if (_date.Date == null)
            return "La date est obligatoire";
        // The message is checked as plain text, so HTML with only tags or spaces is rejected.
        if (Outils.HtmlVersTexte(_message.Html).Trim().Length == 0)
            return "Un texte est obligatoire";
        return "";
    }

    private bool Appliquer()
    {
        var erreur = Valider();
        if (erreur.Length > 0)
        {
            MessageBox.Show(erreur, "Erreur de saisie", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
        // RappelDh is never null here because Valider required a date; an empty type selection is
        // saved as R_Bloq.
        var rappel = new Rappel
        {
            IdRappel = _idRappel,
            LiaisonType = _liaisonType,
            LiaisonId = _liaisonId,
            RappelDh = Echeance(),
            Message = _message.Html,
            Type = _type.Code.Length > 0 ? _type.Code : "R_Bloq",
            Delai = Delai()
        };
        // The returned id becomes both the working id and the public IdRappelEnregistre.
        _idRappel = _depot.Enregistrer(rappel);
        IdRappelEnregistre = _idRappel;
        _modificationEnCours = false;
        Text = "Détail rappel";
        return true;
    }

    private void ValiderEtFermer()
    {
        if (!Appliquer())
            return;
        DialogResult = DialogResult.OK;
        Close();
    }

    private void RappelDetailForm_FormClosing(object? sender, FormClosingEventArgs e)
    {
        // With no pending change, or when closing after ValiderEtFermer, the form closes without
        // asking and reports OK whenever an earlier save succeeded, even if the user closed it
        // with the window's close box.
        if (!_modificationEnCours || DialogResult == DialogResult.OK)
        {
            if (IdRappelEnregistre > 0)
                DialogResult = DialogResult.OK;
            return;
        }
        switch (MessageBox.Show("Voulez-vous enregistrer les modifications effectuées ?", Text,
            MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question))
        {
            case DialogResult.Yes:
                // Yes saves; a validation failure cancels the close so the user can correct the
                // input.
                if (Appliquer())
                    DialogResult = DialogResult.OK;
                else
                    e.Cancel = true;
                break;
            case DialogResult.No:
                // No discards the pending edits but still reports OK if an earlier Appliquer
                // saved.
                DialogResult = IdRappelEnregistre > 0 ? DialogResult.OK : DialogResult.Cancel;
                break;
            case DialogResult.Cancel:
                // Cancel keeps the form open with its edits.
                e.Cancel = true;
                break;
        }
    }
}

/*
 * Modal date picker that keeps a typed date field and a month calendar in step, then validates the
 * date and returns it in DateRetenue. Each control's change handler pushes the date to the other
 * through Synchroniser, whose flag stops the other control's event from echoing back. Activating a
 * calendar day validates at once. The initial date, or today's date, is pushed in the Load
 * handler, and DateRetenue stays null until validation succeeds.
 */
using MesMissions.Ui;
using MesMissions.Ui.Controls;

namespace MesMissions.Forms;

/// <summary>Saisie/choix d'une date (champ date + calendrier mensuel).</summary>
public class SelectionDateForm : Form
{
    private readonly ChampDate _saisie = new();
    private readonly CalendrierMois _calendrier = new();
    private readonly Label _explication = new();
    /// <summary>
    /// Returns an error message, or an empty string when the date is acceptable. A null delegate
    /// means no extra check.
    /// </summary>
    private readonly Func<DateTime, string>? _validation;

    public DateTime? DateRetenue { get; private set; }

    public SelectionDateForm(string titre, string libelle, DateTime? dateInitiale = null,
        string explication = "", Func<DateTime, string>? validation = null)
    {
        _validation = validation;

        Text = titre;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false;
        MaximizeBox = false;
        // The extra 28 pixels (468 − 440) match the height of the explanation label, which is only
        // added when explication is not empty.
        ClientSize = new Size(420, explication.Length > 0 ? 468 : 440);

        _saisie.Libelle = libelle;
        _explication.Text = explication;

        Controls.Add(ConstruireCorps(explication.Length > 0));
        Controls.Add(ConstruireBarreActions());
        Theme.Appliquer(this);

        Load += (_, _) =>
        {
            var reference = dateInitiale ?? DateTime.Today;
            _saisie.DefinirSansEvenement(reference);
            _calendrier.Afficher(reference);
        };
        Shown += (_, _) => _saisie.Focus();
    }

    private Control ConstruireCorps(bool avecExplication)
    {
        var corps = new Panel { Dock = DockStyle.Fill, Padding = new Padding(10, 10, 10, 0) };

        _calendrier.Dock = DockStyle.Fill;
        _calendrier.Mode = ModeCalendrier.Mois;
        // A date picked in the calendar overwrites the field and clears any earlier error shown on
        // it.
        _calendrier.DateChoisie += (_, date) => Synchroniser(() =>
        {
            _saisie.DefinirSansEvenement(date);
            _saisie.Erreur = "";
            _saisie.Invalidate();
        });
        // Day activation is not wrapped in Synchroniser: it writes the field, then validates,
        // which can close the dialog.
        _calendrier.JourActive += (_, date) =>
        {
            _saisie.DefinirSansEvenement(date);
            Valider();
        };

        _saisie.Dock = DockStyle.Top;
        _saisie.Height = 50;
        _saisie.Margin = new Padding(0, 0, 0, 10);
        // Only a readable date moves the calendar. Unparseable text leaves the calendar where it
        // was.
        _saisie.DateModifiee += (_, _) => Synchroniser(() =>
        {
            if (_saisie.Date is { } date) _calendrier.Afficher(date);
        });

        // The Fill calendar is added first so it docks last. The explanation takes the bottom
        // strip, the field takes the top, and the calendar fills the space between.
        corps.Controls.Add(_calendrier);
        if (avecExplication)
        {
            _explication.Dock = DockStyle.Bottom;
            _explication.Height = 28;
            _explication.AutoSize = false;
            _explication.Font = Typographie.CorpsPetit;
            _explication.ForeColor = Theme.Couleurs.SurSurfaceAttenue;
            _explication.TextAlign = ContentAlignment.MiddleLeft;
            corps.Controls.Add(_explication);
        }
        corps.Controls.Add(_saisie);
        return corps;
    }

    /// <summary>Les deux contrôles ne doivent pas se renvoyer leurs valeurs en boucle.</summary>
    private void Synchroniser(Action action)
    {
        // When an action makes the other control raise its event synchronously, that nested call
        // returns here instead of writing back. The finally block clears the flag even if the
        // action throws.
        if (_synchronisationEnCours)
            return;
        _synchronisationEnCours = true;
        try { action(); }
        finally { _synchronisationEnCours = false; }
    }

    private bool _synchronisationEnCours;

    private Control ConstruireBarreActions()
    {
        var barre = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            Height = 64,
            FlowDirection = FlowDirection.RightToLeft,
            Padding = new Padding(10),
        };

        var valider = new BoutonMaterial { Text = "Valider", Variante = VarianteBouton.Rempli };
        var annuler = new BoutonMaterial { Text = "Annuler", Variante = VarianteBouton.Contour };
        valider.Click += (_, _) => Valider();
        annuler.Click += (_, _) => Close();

        barre.Controls.Add(valider);
        barre.Controls.Add(annuler);
        AcceptButton = valider;
        CancelButton = annuler;
        return barre;
    }

    private void Valider()
    {
        string erreur;
        // A missing or unreadable date gets its own message, and the validator is not called.
        if (_saisie.Date is not { } date)
            erreur = "Indiquez une date valide.";
        else
            erreur = _validation?.Invoke(date) ?? "";

        if (erreur.Length > 0)
        {
            _saisie.Erreur = erreur;
            _saisie.Invalidate();
            MessageBox.Show(erreur, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            _saisie.Focus();
            return;
        }
        // The date is known to be non-null here, because the branch above returned otherwise.
        DateRetenue = _saisie.Date;
        DialogResult = DialogResult.OK;
        Close();
    }
}

using MesMissions.Data;
using MesMissions.Ui;
using MesMissions.Ui.Controls;

namespace MesMissions.Forms;

/// <summary>
/// Saisie du code d’accès à la base chiffrée : création du code au premier lancement (avec
/// confirmation), vérification du code au démarrage, ou déverrouillage de l’application verrouillée.
/// Le code accepté est transmis à <c>Database.CodeAcces</c> et le dialogue se ferme sur
/// <see cref="DialogResult.OK"/>.
/// </summary>
public class FormConnexion : Form
{
    private readonly ModeConnexion _mode;
    private readonly bool _premierLancement;
    private readonly ChampTexte _code = new() { Libelle = "Code d'accès", MotDePasse = true };
    private readonly ChampTexte _codeConfirme = new() { Libelle = "Confirmez le code", MotDePasse = true };
    private readonly Label _message = new();

    public FormConnexion(ModeConnexion mode = ModeConnexion.Demarrage)
    {
        _mode = mode;
        // Only startup can be a first launch: unlocking always assumes the base already exists and
        // asks for no confirmation.
        _premierLancement = mode == ModeConnexion.Demarrage && !Database.BaseExiste;
        Text = mode == ModeConnexion.Deverrouillage ? "Mes Missions — Application verrouillée"
                                                   : "Mes Missions — Connexion";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterScreen;
        MaximizeBox = false;
        MinimizeBox = false;
        // First launch or unlock gives 520×504 (400 + 104), a plain startup 520×424 (320 + 104),
        // to fit the taller explanation and the extra field.
        ClientSize = new Size(520, (_premierLancement || mode == ModeConnexion.Deverrouillage ? 400 : 320) + 104);
        // La croix de fermeture n’est offerte qu’au démarrage.
        ControlBox = mode == ModeConnexion.Demarrage;
        Controls.Add(ConstruireCorps());
        Controls.Add(ConstruireBarreActions());
        Theme.Appliquer(this);
        // Focus is set once the form is shown, because a control that is not yet visible cannot
        // take it.
        Shown += (_, _) => _code.Focus();
    }

    /// <summary>Logo + explication adaptée au cas, code (et sa confirmation au premier lancement), message d’erreur.</summary>
    private Control ConstruireCorps()
    {
        Panel panneau = new() { Dock = DockStyle.Fill, Padding = new Padding(40, 32, 40, 0) };
        Label titre = new()
        {
            Text = "Mes Missions", Dock = DockStyle.Top, Height = 40, AutoSize = false,
            Font = Typographie.TitreGrand, TextAlign = ContentAlignment.MiddleCenter
        };
        Logo marque = new() { Dock = DockStyle.Top, Height = 104, Taille = 92 };
        Label explication = new()
        {
            Dock = DockStyle.Top,
            Height = _premierLancement || _mode == ModeConnexion.Deverrouillage ? 76 : 52,
            AutoSize = false,
            Text = TexteExplication(),
            TextAlign = ContentAlignment.TopCenter
        };
        Panel intervalle = new() { Dock = DockStyle.Top, Height = 12 };
        _code.Width = 440;
        _code.Dock = DockStyle.Top;
        _message.Dock = DockStyle.Top;
        _message.Height = 40;
        _message.AutoSize = false;
        _message.ForeColor = Theme.Couleurs.Erreur;
        _message.Padding = new Padding(0, 8, 0, 0);
        // Empilage par ordre INVERSE de position souhaitée : chaque contrôle en Dock=Top se pose au
        // sommet, donc le dernier ajouté est le premier en haut (logo, titre, explication, code, erreur).
        panneau.Controls.Add(_message);
        // Added before the code field, so the confirmation sits below it and above the error
        // message.
        if (_premierLancement)
        {
            _codeConfirme.Width = 440;
            _codeConfirme.Dock = DockStyle.Top;
            panneau.Controls.Add(_codeConfirme);
        }
        panneau.Controls.Add(_code);
        panneau.Controls.Add(intervalle);
        panneau.Controls.Add(explication);
        panneau.Controls.Add(titre);
        panneau.Controls.Add(marque);
        return panneau;
    }

    private string TexteExplication()
    {
        if (_mode == ModeConnexion.Deverrouillage)
        {
            return "Application verrouillée.\n\nSaisissez votre code d'accès pour reprendre.";
        }
        return _premierLancement
            ? "Première utilisation : définissez un code d'accès.\n\n"
              + "Il chiffre l'ensemble de vos données et ne pourra pas être récupéré s'il est oublié."
            : "Entrez votre code d'accès pour ouvrir la base.";
    }

    /// <summary>Bouton d’action à droite (« Ouvrir », « Créer la base » ou « Déverrouiller ») et Annuler / Quitter.</summary>
    private Control ConstruireBarreActions()
    {
        FlowLayoutPanel panneau = new()
        {
            Dock = DockStyle.Bottom,
            Height = 72,
            FlowDirection = FlowDirection.RightToLeft,
            Padding = new Padding(40, 12, 40, 20)
        };
        BoutonMaterial valider = new()
        {
            Text = _mode == ModeConnexion.Deverrouillage ? "Déverrouiller"
                                                        : _premierLancement ? "Créer la base" : "Ouvrir",
            Variante = VarianteBouton.Rempli
        };
        BoutonMaterial annuler = new()
        {
            Text = _mode == ModeConnexion.Deverrouillage ? "Quitter" : "Annuler",
            Variante = VarianteBouton.Contour
        };
        valider.Click += (_, _) => Valider();
        annuler.Click += (_, _) => Renoncer();
        // With RightToLeft flow, the first button added sits at the far right.
        panneau.Controls.Add(valider);
        panneau.Controls.Add(annuler);
        AcceptButton = valider;
        // Escape cancels only at startup, matching the close box; a locked application can only be
        // left through "Quitter".
        CancelButton = _mode == ModeConnexion.Demarrage ? annuler : null;
        return panneau;
    }

    private void SignalerErreur(string message, ChampTexte champ)
    {
        _message.Text = message;
        champ.Erreur = message;
        // Redraws the field so its error state shows at once.
        champ.Invalidate();
        champ.Focus();
    }

    private void EffacerErreur()
    {
        _message.Text = "";
        _code.Erreur = "";
        _codeConfirme.Erreur = "";
        _code.Invalidate();
        _codeConfirme.Invalidate();
    }

    /// <summary>
    /// Annulation : ferme la fenêtre sur <see cref="DialogResult.Cancel"/>. En mode déverrouillage,
    /// l’application est en outre quittée.
    /// </summary>
    private void Renoncer()
    {
        // Set before closing so the caller reads Cancel.
        DialogResult = DialogResult.Cancel;
        if (_mode == ModeConnexion.Deverrouillage)
        {
            Close();
            // Leaving the lock screen ends the whole application, not just this dialog.
            Application.Exit();
        }
        else
        {
            Close();
        }
    }

    private void Valider()
    {
        // Each attempt starts from a clean state, so an old message never outlives a new try.
        EffacerErreur();
        string code = _code.Texte;
        // Code vide : refusé dans tous les cas.
        if (code.Length == 0)
        {
            SignalerErreur("Le code d'accès est obligatoire.", _code);
            return;
        }
        if (_premierLancement)
        {
            // Exact, case-sensitive comparison of the two entries.
            if (code != _codeConfirme.Texte)
            {
                SignalerErreur("Les deux codes ne correspondent pas.", _codeConfirme);
                return;
            }
            // No existing code can be checked at first launch, so the typed code is taken as is.
            Database.CodeAcces = code;
            DialogResult = DialogResult.OK;
            Close();
            return;
        }
        if (!Database.VerifierCode(code))
        {
            SignalerErreur("Code d'accès incorrect.", _code);
            return;
        }
        // The code is stored only after the check passes, so a wrong entry never reaches the
        // database.
        Database.CodeAcces = code;
        DialogResult = DialogResult.OK;
        Close();
    }
}

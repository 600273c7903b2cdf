/*
 * Developer-only dialog that signs licence keys: it takes a holder, an installation number and a
 * validity date, and shows the key returned by GenerationLicence.Signer with a copy button. On
 * Load the date defaults to six months after today, the number is prefilled from
 * IdentiteBase.Numero, and the signature status line is filled. Generer refreshes that status on
 * every click. It then refuses a missing private key, a missing date or a number that normalizes
 * to empty, clearing any earlier key and showing the reason in the status label.
 */
using MesMissions.Core;
using MesMissions.Ui;
using MesMissions.Ui.Controls;

namespace MesMissions.Forms;

// Outil réservé au développement : fabrication des clés de licence livrées avec Mes Missions.
// Il n'est accessible qu'en mode debug.
public class OutilLicenceForm : Form
{
    private const int MoisParDefaut = 6;
    private const int HauteurLigne = 60;

    private readonly ChampDate _dateValidite = new ChampDate { Libelle = "Date de validité" };
    private readonly ChampTexte _titulaire = new ChampTexte { Libelle = "Titulaire" };
    private readonly ChampTexte _numero = new ChampTexte { Libelle = "N° d'installation" };
    /// <summary>
    /// Disabled so the key only changes through Generer; the Copier button still reads its Texte.
    /// </summary>
    private readonly ChampTexte _cleGeneree = new ChampTexte { Libelle = "Clé de licence générée" };
    private readonly Label _etatSignature = new Label
    {
        Dock = DockStyle.Top,
        Height = 34,
        AutoSize = false,
        TextAlign = ContentAlignment.MiddleLeft
    };

    public OutilLicenceForm()
    {
        Text = "Outils - Licences";
        Width = 1060;
        Height = 400;
        MinimumSize = new Size(880, 400);
        StartPosition = FormStartPosition.CenterScreen;

        Controls.Add(ConstruireCorps());
        Controls.Add(BoutonsEcran.BarreFiche(this, null, null, null));
        Theme.Appliquer(this);

        Load += (_, _) =>
        {
            // The date is set without raising its change event. AddMonths keeps the day of the
            // month, clamping it to the last day when the target month is shorter.
            _dateValidite.DefinirSansEvenement(DateTime.Today.AddMonths(MoisParDefaut));
            _numero.Texte = IdentiteBase.Numero();
            AfficherEtatSignature();
        };
    }

    private Control ConstruireCorps() => new Panel
    {
        Dock = DockStyle.Fill,
        Padding = new Padding(10),
        Controls = { ConstruireLicence(), ConstruireAvertissement() }
    };

    private static Control ConstruireAvertissement() => new Label
    {
        Dock = DockStyle.Top,
        Height = 34,
        AutoSize = false,
        TextAlign = ContentAlignment.MiddleLeft,
        ForeColor = Theme.Couleurs.Erreur,
        Text = "Cette fenêtre ne fait pas partie du logiciel livré : elle n'est accessible qu'en mode debug."
    };

    private Control ConstruireLicence()
    {
        // 154 is the two 60-pixel rows plus the 34-pixel status label.
        Carte carte = NouvelleCarte("Licence", hauteurContenu: 154);

        Panel ligneSaisie = new Panel { Dock = DockStyle.Top, Height = HauteurLigne };
        _titulaire.SetBounds(0, 0, 300, 50);
        _numero.SetBounds(316, 0, 260, 50);
        _dateValidite.SetBounds(592, 0, 164, 50);
        BoutonMaterial generer = new BoutonMaterial
        {
            Text = "Générer",
            Variante = VarianteBouton.Rempli,
            Location = new Point(772, 16)
        };
        generer.Click += (_, _) => Generer();
        ligneSaisie.Controls.AddRange(new Control[] { _titulaire, _numero, _dateValidite, generer });

        Panel ligneCle = new Panel { Dock = DockStyle.Top, Height = HauteurLigne };
        _cleGeneree.SetBounds(0, 0, 756, 50);
        _cleGeneree.Enabled = false;
        ligneCle.Controls.AddRange(new Control[] { _cleGeneree, BoutonCopier(_cleGeneree, 772) });

        // Added bottom-first, so with Dock.Top the input row shows on top, then the key, then the
        // status.
        carte.Controls.Add(_etatSignature);
        carte.Controls.Add(ligneCle);
        carte.Controls.Add(ligneSaisie);
        return carte;
    }

    // Copie la valeur du champ dans le presse-papiers ; un champ vide ne remplace pas ce qui s'y trouve.
    private static BoutonMaterial BoutonCopier(ChampTexte source, int x)
    {
        BoutonMaterial bouton = new BoutonMaterial
        {
            Text = "Copier",
            Variante = VarianteBouton.Contour,
            Location = new Point(x, 16)
        };
        bouton.Click += (_, _) =>
        {
            if (source.Texte.Length > 0)
                Clipboard.SetText(source.Texte);
        };
        return bouton;
    }

    private static Carte NouvelleCarte(string titre, int hauteurContenu) => new Carte
    {
        Titre = titre,
        Dock = DockStyle.Top,
        Height = Carte.Hauteur(titre, hauteurContenu)
    };

    private void AfficherEtatSignature()
    {
        // Without a private key only its expected path is shown, in red; AccordeeAuLogiciel is
        // queried only when the key is available.
        if (!GenerationLicence.ClePriveeDisponible)
        {
            _etatSignature.Text = "Clé privée introuvable : " + GenerationLicence.CheminClePrivee;
            _etatSignature.ForeColor = Theme.Couleurs.Erreur;
            return;
        }
        bool accordee = GenerationLicence.AccordeeAuLogiciel();
        _etatSignature.Text = accordee
            ? "Signature : " + GenerationLicence.CheminClePrivee
            : "La clé privée ne correspond pas à la clé publique du logiciel : " + GenerationLicence.CheminClePrivee;
        _etatSignature.ForeColor = accordee ? Theme.Couleurs.SurSurfaceAttenue : Theme.Couleurs.Erreur;
    }

    private void Generer()
    {
        AfficherEtatSignature();
        if (!GenerationLicence.ClePriveeDisponible)
        {
            // Clearing the field keeps a key signed earlier from staying on screen as if it were
            // current.
            _cleGeneree.Texte = "";
            return;
        }

        DateTime? validite = _dateValidite.Date;
        if (validite is null) { _cleGeneree.Texte = ""; Refuser("Saisissez la date de validité."); return; }
        // Only the normalized form is checked for emptiness, while the text as typed is what goes
        // into ContenuLicence.
        if (IdentiteBase.Normaliser(_numero.Texte).Length == 0)
        { _cleGeneree.Texte = ""; Refuser("Saisissez le numéro d'installation du client."); return; }

        // The holder may be empty; only the number and the date are required.
        _cleGeneree.Texte = GenerationLicence.Signer(
            new ContenuLicence(_titulaire.Texte, _numero.Texte, validite.Value));
    }

    // Un refus signale son motif au lieu de laisser croire à une clé non vérifiée.
    private void Refuser(string message)
    {
        _etatSignature.Text = message;
        _etatSignature.ForeColor = Theme.Couleurs.Erreur;
    }
}

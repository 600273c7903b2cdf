/*
 * Hosts the AI assistant's conversation: a scrolling column of BulleChat bubbles, a multi-line
 * input with Send and Clear buttons, a status line, and a width handle on the left edge. Sending
 * trims the input and checks that the configured provider offers a conversation client. It then
 * records the question in the history and awaits the answer, with the controls disabled meanwhile.
 * Only user and assistant messages enter the history passed to the client; tool notices and errors
 * are only displayed. Bubble layout is recomputed whenever a message is added or the column is
 * resized.
 */
using System.ComponentModel;
using MesMissions.Core;
using MesMissions.Core.Ia;

namespace MesMissions.Ui.Controls;

/// <summary>
/// Le panneau fixe de l'assistant IA en bord droit : historique, saisie et action.
/// </summary>
public class PanneauChatIa : Panel, IControleTheme
{
    private const int HauteurBoutons = 28;

    /// <summary>
    /// Set for the duration of one exchange, so a second send, by button or through DemanderAsync,
    /// is ignored.
    /// </summary>
    private bool _enCours;
    private readonly Panel _fil = new() { Dock = DockStyle.Fill, AutoScroll = true };
    private readonly ChampTexte _saisie = new() { Libelle = "", MultiLignes = true };
    private readonly BoutonMaterial _envoyer = new() { Text = "Envoyer", Variante = VarianteBouton.Rempli };
    private readonly BoutonMaterial _effacer = new() { Text = "Effacer", Variante = VarianteBouton.Contour };
    private readonly Label _info = new();

    private readonly List<MessageIa> _historique = [];

    /// <summary>
    /// Les outils mis à la disposition de l'assistant.
    /// </summary>
    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public RegistreOutilsIa Outils { get; set; } = RegistreOutilsIa.Partage;

    private readonly PoigneeLargeur _poignee = new();

    public PanneauChatIa()
    {
        Padding = new Padding(0, 10, 10, 10);

        _info.Dock = DockStyle.Bottom;
        _info.Height = 34;
        _info.AutoSize = false;
        _info.TextAlign = ContentAlignment.MiddleLeft;
        _info.Font = Typographie.CorpsPetit;

        // The fill panel is added first, so the bottom panels and the left handle claim their
        // space in docking before it takes what remains.
        Controls.Add(_fil);
        Controls.Add(ConstruireSaisie());
        Controls.Add(_info);

        _poignee.Dock = DockStyle.Left;
        _poignee.Cible = this;
        // Re-raises the handle's event so listeners see the panel itself as the sender.
        _poignee.LargeurModifiee += (_, _) => LargeurModifiee?.Invoke(this, EventArgs.Empty);
        Controls.Add(_poignee);

        // Re-laying out on resize keeps bubble widths and wrapped heights in step with the column
        // when the panel is widened or narrowed.
        _fil.Resize += (_, _) => Disposer();
        AfficherInfo();
    }

    /// <summary>Émise quand l'utilisateur ajuste la largeur en tirant la poignée.</summary>
    public event EventHandler? LargeurModifiee;

    private Control ConstruireSaisie()
    {
        // The bottom block stacks the input, the button row and a 6-pixel gap.
        var bas = new Panel { Dock = DockStyle.Bottom, Height = HauteurSaisie + HauteurBoutons + 6 };

        _saisie.Dock = DockStyle.Top;
        _saisie.Height = HauteurSaisie;

        var boutons = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            Height = HauteurBoutons,
            FlowDirection = FlowDirection.RightToLeft
        };

        foreach (var bouton in new BoutonMaterial[] { _envoyer, _effacer })
        {
            bouton.MinimumSize = new Size(96, HauteurBoutons);
            bouton.Height = HauteurBoutons;
        }

        _envoyer.Click += (_, _) => EnvoyerAsync();
        _effacer.Click += (_, _) => Effacer();

        _effacer.Margin = new Padding(10, 0, 0, 0);
        _envoyer.Margin = Padding.Empty;

        // In a right-to-left flow the first control sits at the far right. Send ends up against
        // the edge, and Clear sits to its left, separated by its 10-pixel left margin.
        boutons.Controls.AddRange(new Control[] { _envoyer, _effacer });

        bas.Controls.Add(boutons);
        bas.Controls.Add(_saisie);

        return bas;
    }

    /// <summary>
    /// Room for three lines of body text, plus 16 pixels above and below.
    /// </summary>
    private static int HauteurSaisie => 16 + 3 * Typographie.Corps.Height + 16;

    public void RafraichirTheme()
    {
        AfficherInfo();
        Invalidate();
    }

    /// <summary>Efface la conversation.</summary>

    public void Effacer()
    {
        _historique.Clear();
        // The array copy is needed because disposing a child removes it from the collection being
        // enumerated.
        foreach (Control carte in _fil.Controls.Cast<Control>().ToArray()) carte.Dispose();
        _fil.Controls.Clear();
        AfficherInfo();
        }

    /// <summary>Pose une question à l'assistant comme si elle avait été saisie.</summary>

    public Task DemanderAsync(string question)
    {
            // The question goes through the input field, so it follows the same path as typed
            // text. If an exchange is already running, it stays in the field unsent.
            _saisie.Texte = question;
            return EnvoyerAsync();
        }

    private async Task EnvoyerAsync()
    {
        string question = _saisie.Texte.Trim();
        // Whitespace-only input, and sends during a running exchange, are dropped without any
        // message.
        if (question.Length == 0 || _enCours) return;

        // The configuration is reloaded on each send, so settings changed elsewhere apply to the
        // next question.
        ConfigurationIa config = ConfigurationIa.Charger();

        // When the provider has no conversation client, a notice explains why. The question stays
        // in the input field and is not added to the history.
        if (ClientsIa.Pour(config) is not IClientConversationIa client)
        {
            Ajouter(new MessageIa(AuteurIa.Outil,
                config.Active
                    ? $"Le fournisseur « {FournisseursIa.Instance.Libelle(config.Fournisseur)} » ne sait pas encore tenir une conversation ici."
                    : "Aucun fournisseur n'est défini ! Voyez la configuration IA."));
            return;
        }

        _saisie.Texte = "";
        Ajouter(new MessageIa(AuteurIa.Utilisateur, question));
        // The question is already in the history, so the client receives it as the last message.
        _enCours = true;
        Activer(false);
        _info.Text = "L'assistant réfléchit…";
        try
        {
            // ConfigureAwait(true) resumes on the UI thread, which the bubble and control updates
            // that follow require.
            EchangeIa echange = await client.ConverserAsync(config, _historique, Outils.Tous).ConfigureAwait(true);

            if (echange.OutilsAppeles.Count > 0)
            {
                // A tool called several times is listed once.
                Ajouter(new MessageIa(AuteurIa.Outil, "Outils : " + string.Join(", ", echange.OutilsAppeles.Distinct())));
            }

            Ajouter(new MessageIa(AuteurIa.Assistant, echange.Texte));
        }
        catch (Exception erreur)
        {
            // Any failure is shown as a tool bubble, so it never enters the history.
            Ajouter(new MessageIa(AuteurIa.Outil, "Échec : " + erreur.Message));
        }
        finally
        {
            _enCours = false;
            Activer(true);
            // Replaces the "thinking" text with the provider summary.
            AfficherInfo();
        }
    }

    private void Activer(bool actif)
    {
        _envoyer.Enabled = actif;
        _effacer.Enabled = actif;
        _saisie.Enabled = actif;
    }

    private void Ajouter(MessageIa message)
    {
        if (message.Auteur != AuteurIa.Outil) _historique.Add(message);
        var bulle = new BulleChat(message.Auteur, message.Texte);
        _fil.Controls.Add(bulle);
        // Layout runs before scrolling so the new bubble already has its final position and
        // height.
        Disposer();
        _fil.ScrollControlIntoView(bulle);
    }

    /// <summary>
    /// Redimensionne chaque bulle selon son rôle : la question de l'utilisateur est calée à droite,
    /// l'assistant remplit la largeur. La disposition est refaite aussi au redimensionnement du fil,
    /// de façon que les bulles suivent le volet.
    /// </summary>
    private void Disposer()
    {
        int largeur = _fil.ClientSize.Width - 10;
        // A zero or negative width, as before the panel is sized, skips layout; the next resize
        // redoes it.
        if (largeur <= 0) return;

        // AutoScrollPosition.Y is zero or negative once the column is scrolled. Starting from it
        // keeps bubbles placed relative to the scrolled view instead of jumping back to the top.
        int y = _fil.AutoScrollPosition.Y;
        foreach (var bulle in _fil.Controls.OfType<BulleChat>())
        {
            // With a client width of 310, largeur is 300. A user bubble is 255 wide at x = 45,
            // while assistant and tool bubbles span 0 to 300. Each bubble sits 6 pixels below the
            // previous one.
            int l = bulle.Auteur == AuteurIa.Utilisateur ? (int)(largeur * 0.85) : largeur;
            int x = bulle.Auteur == AuteurIa.Utilisateur ? largeur - l : 0;
            bulle.SetBounds(x, y, l, bulle.HauteurVoulue(l));
            y += bulle.Height + 6;
        }
    }

    private void AfficherInfo()
    {
        ConfigurationIa config = ConfigurationIa.Charger();
        _info.ForeColor = Theme.Couleurs.SurSurfaceAttenue;
        // Shows provider, model and tool count joined by a dash, or a fixed text when the
        // configuration is inactive.
        _info.Text = config.Active
            ? Libelles.Assembler(" — ",
                [
                    FournisseursIa.Instance.Libelle(config.Fournisseur),
                    config.Modele,
                    $"{Outils.Tous.Count} outils"
                ])
            : "Assistant non configuré";
    }
}

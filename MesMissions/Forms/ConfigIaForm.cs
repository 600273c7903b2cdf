/*
 * Edits the IA_ASSIST settings. Charger fills the fields from ConfigurationIa.Charger when the
 * form loads. Enregistrer writes each field back as a parameter through ParametreRepository, then
 * closes the form with OK. Both lists start with an entry whose code is empty, so "none" for the
 * provider and "the provider's own" for the protocol are stored as empty strings; ClientsIa then
 * derives the protocol from the provider.
 */
using MesMissions.Core.Ia;
using MesMissions.Data;
using MesMissions.Ui;
using MesMissions.Ui.Controls;

namespace MesMissions.Forms;

/// <summary>
/// Réglages de l'assistant IA (paramètres <c>IA_ASSIST</c>) : fournisseur, modèle, clé d'API,
/// adresse, protocole et prompt système. Adresse et protocole vides : ceux du fournisseur.
/// </summary>
public class ConfigIaForm : Form
{
    /// <summary>
    /// Used only by Enregistrer; reading goes through ConfigurationIa.Charger.
    /// </summary>
    private readonly ParametreRepository _parametres = new();
    private readonly ChampListe _fournisseur = new() { Libelle = "Fournisseur" };
    private readonly ChampListe _protocole = new() { Libelle = "Protocole" };
    private readonly ChampTexte _modele = new() { Libelle = "Modèle" };
    private readonly ChampTexte _cleApi = new() { Libelle = "Clé d'API", MotDePasse = true };
    private readonly ChampTexte _adresse = new() { Libelle = "Adresse (vide : celle du fournisseur)" };
    private readonly ChampTexte _promptSysteme = new() { Libelle = "Prompt système", MultiLignes = true };

    public ConfigIaForm()
    {
        Text = "Assistant IA";
        Width = 720;
        Height = 620;
        MinimumSize = new Size(560, 520);
        StartPosition = FormStartPosition.CenterParent;

        // The lists are filled in the constructor, before Load, so the selections made in Charger
        // can find the stored codes; the placeholder entries carry an empty code, which matches an
        // empty stored value.
        _fournisseur.Definir([new ElementCombo("", "<aucun>"),
            .. FournisseursIa.Instance.Valeurs.Select(valeur => new ElementCombo(valeur.Code, valeur.Libelle))]);
        _protocole.Definir([new ElementCombo("", "<celui du fournisseur>"),
            .. ProtocolesIa.Instance.Valeurs.Select(valeur => new ElementCombo(valeur.Code, valeur.Libelle))]);

        Controls.Add(ConstruireCorps());
        var valider = new BoutonMaterial { Text = "Valider", Variante = VarianteBouton.Rempli };
        valider.Click += (_, _) => Enregistrer();
        Controls.Add(BoutonsEcran.BarreFiche(this, valider));
        Theme.Appliquer(this);

        // Settings are read each time Load fires, not at construction.
        Load += (_, _) => Charger();
    }

    private Control ConstruireCorps()
    {
        var corps = new Panel { Dock = DockStyle.Fill, Padding = new Padding(10) };
        // The Fill control is added first so that the top-docked fields added after it are laid
        // out before it, leaving the prompt the remaining space.
        _promptSysteme.Dock = DockStyle.Fill;
        corps.Controls.Add(_promptSysteme);
        // Champs ancrés en haut : le dernier ajouté s'affiche au-dessus.
        foreach (Control champ in new Control[] { _adresse, _cleApi, _modele, _protocole, _fournisseur })
        {
            // Because of the reverse order, the fields read from the top as Fournisseur,
            // Protocole, Modèle, Clé d'API, Adresse, each followed below by an 8-pixel spacer.
            champ.Dock = DockStyle.Top;
            champ.Height = 50;
            corps.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 8 });
            corps.Controls.Add(champ);
        }
        return corps;
    }

    private void Charger()
    {
        ConfigurationIa configuration = ConfigurationIa.Charger();
        _fournisseur.SelectionnerSansEvenement(configuration.Fournisseur);
        _protocole.SelectionnerSansEvenement(configuration.Protocole);
        // Text values are shown as stored; trimming happens only when saving.
        _modele.Texte = configuration.Modele;
        _cleApi.Texte = configuration.CleApi;
        _adresse.Texte = configuration.Adresse;
        _promptSysteme.Texte = configuration.PromptSysteme;
    }

    private void Enregistrer()
    {
        // Six separate writes with no validation. List codes are stored as they are and text
        // fields are trimmed, so a blank model or address is saved as an empty string.
        _parametres.Ecrire(ConfigurationIa.TypeParam, ConfigurationIa.CleFournisseur, _fournisseur.Code);
        _parametres.Ecrire(ConfigurationIa.TypeParam, ConfigurationIa.CleProtocole, _protocole.Code);
        _parametres.Ecrire(ConfigurationIa.TypeParam, ConfigurationIa.CleModele, _modele.Texte.Trim());
        _parametres.Ecrire(ConfigurationIa.TypeParam, ConfigurationIa.CleApiParam, _cleApi.Texte.Trim());
        _parametres.Ecrire(ConfigurationIa.TypeParam, ConfigurationIa.CleAdresse, _adresse.Texte.Trim());
        // The prompt is trimmed here too; MessagesSysteme in the client trims it again and leaves
        // it out when empty.
        _parametres.Ecrire(ConfigurationIa.TypeParam, ConfigurationIa.ClePromptSysteme, _promptSysteme.Texte.Trim());
        DialogResult = DialogResult.OK;
        Close();
    }
}

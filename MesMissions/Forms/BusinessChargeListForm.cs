using MesMissions.Data;
using MesMissions.Models;
using MesMissions.Ui;
using MesMissions.Ui.Controls;

namespace MesMissions.Forms;

/// <summary>
/// Écran des charges du business plan : charges d'entreprise mobilisables pour un
/// business plan (salaire dirigeant, loyer, etc.), ouvertes ou dupliquées depuis
/// le tableau des charges.
/// </summary>
public class BusinessChargeListForm : Form
{
    private readonly ConfigChargeRepository _depot = new();
    private readonly ListeChargesConfig _charges = new(false);

    /// <summary>Construit l'écran et branche les opérations sur le tableau des charges.</summary>
    public BusinessChargeListForm()
    {
        Text = "Charges du business plan";
        Width = 900;
        Height = 620;
        MinimumSize = new Size(700, 420);
        StartPosition = FormStartPosition.CenterParent;

        // Returns true only when the fiche was closed by Valider. The fiche is disposed after the
        // dialog.
        _charges.OuvrirFiche = idCharge =>
        {
            using BusinessChargeDetailForm fiche = new(idCharge);
            return fiche.ShowDialog(this) == DialogResult.OK;
        };
        _charges.DupliquerFiche = idCharge =>
        {
            // The source is reread from the repository. A charge no longer found opens no fiche
            // and returns false.
            ConfigCharge? original = _depot.TrouveParId(idCharge);
            if (original is null)
            {
                return false;
            }
            using BusinessChargeDetailForm fiche = new(0, duplique: original);
            return fiche.ShowDialog(this) == DialogResult.OK;
        };

        // The bar is added last so it is docked first and keeps the bottom strip.
        Controls.Add(_charges);
        Controls.Add(ConstruireBarreOutils());
        Theme.Appliquer(this);
        Load += (_, _) => _charges.Recharger(0);
    }

    /// <summary>Barre des actions en pied de fenêtre : contour <b>Fermer</b>, à droite.</summary>
    private Control ConstruireBarreOutils()
    {
        Panel barre = new()
        {
            Dock = DockStyle.Bottom,
            Height = 52,
            Padding = new Padding(10, 10, 10, 0)
        };
        BoutonsEcran.AjouterADroite(barre, this);
        return barre;
    }
}

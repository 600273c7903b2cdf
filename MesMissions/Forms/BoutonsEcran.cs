using MesMissions.Ui.Controls;

namespace MesMissions.Forms;

/// <summary>Boutons communs aux écrans : fermeture et barre de fiche.</summary>
public static class BoutonsEcran
{
    /// <summary>Bouton <b>Fermer</b>, contour (action secondaire).</summary>
    public static BoutonMaterial Fermer(Form fenetre)
    {
        // Secondary action, so it uses the outlined variant. The click only closes the window and
        // sets no DialogResult.
        BoutonMaterial bouton = new() { Text = "Fermer", Variante = VarianteBouton.Contour };
        bouton.Click += (_, _) => fenetre.Close();
        return bouton;
    }

    /// <summary>
    /// Pose <b>Fermer</b> seul, ancré à droite sous l'en-tête : pour les écrans
    /// purement consultatifs, sans action à valider.
    /// </summary>
    public static BoutonMaterial AjouterADroite(Control conteneur, Form fenetre, int margeHaute = 0)
        => PoserADroite(conteneur, Fermer(fenetre), margeHaute);

    private static BoutonMaterial PoserADroite(Control conteneur, BoutonMaterial bouton, int margeHaute = 0)
    {
        // The top margin pushes the button down to line up below a header. BarreFiche passes 0.
        bouton.Margin = new Padding(0, margeHaute, 0, 0);
        FlowLayoutPanel droite = new()
        {
            Dock = DockStyle.Right,
            AutoSize = true,
            WrapContents = false
        };
        droite.Controls.Add(bouton);
        conteneur.Controls.Add(droite);
        return bouton;
    }

    /// <summary>
    /// Barre de <b>fiche</b> : <b>Valider</b> et <b>Appliquer</b> à gauche,
    /// <b>Fermer</b> (contour) à droite. Respecte la hiérarchie des actions :
    /// <c>Valider</c> enregistre puis ferme, <c>Appliquer</c> enregistre sans fermer.
    /// </summary>
    public static Panel BarreFiche(Form fiche, BoutonMaterial valider,
        BoutonMaterial? appliquer = null, BoutonMaterial? fermer = null,
        params Control[] autres)
    {
        Panel barre = new()
        {
            Name = "BARRE_FICHE",
            Dock = DockStyle.Bottom,
            Height = 54,
            Padding = new Padding(10, 10, 10, 0)
        };
        FlowLayoutPanel gauche = new()
        {
            Dock = DockStyle.Left,
            AutoSize = true,
            WrapContents = false
        };
        // A null valider or appliquer is simply left out. The left-to-right order is Valider,
        // Appliquer, then the extra controls.
        Control[] controles =
            [.. (valider is null ? [] : new Control[] { valider }),
             .. (appliquer is null ? [] : new Control[] { appliquer }), .. autres];
        foreach (Control controle in controles)
        {
            // A right margin of 10 spaces the buttons apart.
            controle.Margin = new Padding(0, 0, 10, 0);
            gauche.Controls.Add(controle);
        }
        // With no custom button, the bar gets the standard Fermer that closes this fiche.
        fermer ??= Fermer(fiche);
        PoserADroite(barre, fermer);
        barre.Controls.Add(gauche);
        if (valider is not null)
        {
            // Enter triggers Valider and Escape triggers Fermer.
            fiche.AcceptButton = valider;
        }
        fiche.CancelButton = fermer;
        return barre;
    }
}

namespace MesMissions.Ui;

/// <summary>
/// Les fenêtres filles de la fenêtre principale (MDI). La fenêtre principale s'inscrit par
/// <see cref="Enregistrer"/> ; les écrans demandent ensuite l'ouverture d'une fiche en fille,
/// ou l'activation de celle qui est déjà ouverte.
///
/// Sans hôte MDI utilisable — aucune fenêtre principale inscrite, ou une fenêtre modale ouverte
/// par-dessus, qui rendrait la fille inaccessible — les ouvertures rendent null : l'appelant
/// montre alors la fiche en dialogue.
/// </summary>
public static class FenetresMdi
{
    /// <summary>La fenêtre principale, conteneur MDI ; null tant qu'aucune ne s'est inscrite.</summary>
    public static Form? Conteneur { get; private set; }

    /// <summary>
    /// Inscrit la fenêtre principale comme conteneur des fenêtres filles (elle devient conteneur
    /// MDI). Elle est désinscrite à sa fermeture.
    /// </summary>
    public static void Enregistrer(Form conteneur)
    {
        if (conteneur is null)
        {
            throw new ArgumentNullException(nameof(conteneur));
        }

        // Must be set before any child is given this form as its MdiParent.
        conteneur.IsMdiContainer = true;
        Conteneur = conteneur;
        conteneur.FormClosed += (_, _) =>
        {
            // Closing an earlier container must not clear a newer one that was registered since.
            if (ReferenceEquals(Conteneur, conteneur))
            {
                Conteneur = null;
            }
        };
    }

    /// <summary>
    /// Ouvre en fille une fenêtre de type <typeparamref name="T"/>, ou active celle qui l'est déjà :
    /// pour les écrans qui n'existent qu'en un exemplaire. Null sans hôte MDI utilisable.
    /// </summary>
    public static T? Ouvrir<T>() where T : Form, new()
        => OuvrirOuActiver(() => new T(), _ => true);

    /// <summary>
    /// Active la fille de type <typeparamref name="T"/> que <paramref name="existante"/> reconnaît,
    /// ou ouvre en fille celle que <paramref name="creer"/> construit, et la rend. Null sans hôte
    /// MDI utilisable : rien n'a été créé ni ouvert, l'appelant montre sa fiche en dialogue.
    /// </summary>
    public static T? OuvrirOuActiver<T>(Func<T> creer, Func<T, bool> existante) where T : Form
    {
        Form? conteneur = HoteUtilisable();
        if (conteneur is null)
        {
            return null;
        }

        // Disposed children are skipped. If several children match, only the first is activated.
        T? ouverte = conteneur.MdiChildren.OfType<T>()
            .FirstOrDefault(fille => !fille.IsDisposed && existante(fille));
        if (ouverte is not null)
        {
            Activer(ouverte);
            return ouverte;
        }

        T fenetre = creer();
        // MdiParent is set before Show so the window opens inside the container and not as a free
        // window.
        fenetre.MdiParent = conteneur;
        fenetre.Show();
        fenetre.Activate();
        return fenetre;
    }

    /// <summary>Ramène une fille au premier plan, restaurée si elle était réduite.</summary>
    private static void Activer(Form fille)
    {
        // A minimized child is restored first. Otherwise, bringing it to the front would leave it
        // as an icon.
        if (fille.WindowState == FormWindowState.Minimized)
        {
            fille.WindowState = FormWindowState.Normal;
        }
        if (!fille.Visible)
        {
            fille.Show();
        }
        fille.BringToFront();
        fille.Activate();
    }

    /// <summary>Le conteneur, s'il existe encore et qu'aucune fenêtre modale ne le bloque.</summary>
    private static Form? HoteUtilisable()
    {
        Form? conteneur = Conteneur;
        // Also rejected if the form is no longer an MDI container, even though it is still
        // registered.
        if (conteneur is null || conteneur.IsDisposed || !conteneur.IsMdiContainer)
        {
            return null;
        }

        // Any visible modal window other than the container blocks it, because a child opened
        // underneath could not be reached.
        bool bloque = Application.OpenForms.Cast<Form>()
            .Any(fenetre => fenetre.Modal && fenetre.Visible && !ReferenceEquals(fenetre, conteneur));
        return bloque ? null : conteneur;
    }
}

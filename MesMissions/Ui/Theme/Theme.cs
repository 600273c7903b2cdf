using MesMissions.Ui.Controls;

namespace MesMissions.Ui;

/// <summary>
/// Le thème de l'application : sa palette, et l'habillage des fenêtres construites en code.
/// Chaque fenêtre appelle <see cref="Appliquer"/> dans son constructeur ; l'habillage de ses
/// contrôles, les raccourcis et l'ordre de tabulation sont posés à son chargement, quand
/// tous ses contrôles sont là.
/// </summary>
public static class Theme
{
    public static Palette Couleurs { get; private set; } = Palette.Claire();

    /// <summary>(Re)lit le thème. L'application n'a qu'un thème clair.</summary>
    public static void Charger() => Couleurs = Palette.Claire();

    public static void Appliquer(Form fenetre)
    {
        fenetre.BackColor = Couleurs.Fond;
        fenetre.ForeColor = Couleurs.SurSurface;
        fenetre.Font = Typographie.Corps;
        fenetre.Load += (_, _) =>
        {
            Habiller(fenetre);
            Tabulation.Ordonner(fenetre);
        };
        RaccourcisEcran.Installer(fenetre);
    }

    /// <summary>Rhabille les fenêtres ouvertes, après un changement de thème.</summary>
    public static void RafraichirFenetresOuvertes()
    {
        foreach (Form fenetre in Application.OpenForms)
        {
            fenetre.BackColor = Couleurs.Fond;
            fenetre.ForeColor = Couleurs.SurSurface;
            Habiller(fenetre);
            fenetre.Invalidate(true);
        }
    }

    /// <summary>Une colonne de texte long, montrée sur <paramref name="lignes"/> lignes au plus.</summary>
    public static void StylerColonneMultiLignes(DataGridView grille, string propriete, int lignes)
    {
        void Styler()
        {
            var colonne = grille.Columns.Cast<DataGridViewColumn>()
                .FirstOrDefault(c => c.DataPropertyName == propriete || c.Name == propriete);
            if (colonne is null) return;
            colonne.DefaultCellStyle.WrapMode = DataGridViewTriState.True;
            int hauteur = grille.Font.Height * lignes + 8;
            if (grille.RowTemplate.Height < hauteur) grille.RowTemplate.Height = hauteur;
            foreach (DataGridViewRow ligne in grille.Rows)
                if (ligne.Height < hauteur) ligne.Height = hauteur;
        }
        Styler();
        grille.DataBindingComplete += (_, _) => Styler();
    }

    private static void Habiller(Control controle)
    {
        foreach (Control enfant in controle.Controls)
        {
            switch (enfant)
            {
                case IControleTheme themable:
                    themable.RafraichirTheme();
                    if (!themable.ThemerLesEnfants) continue;
                    break;
                case DataGridView grille:
                    HabillerGrille(grille);
                    continue;
                case TextBoxBase or ListBox:
                    enfant.BackColor = Couleurs.Surface;
                    enfant.ForeColor = Couleurs.SurSurface;
                    break;
                case MenuStrip or ToolStrip:
                    ((ToolStrip)enfant).Renderer = new RenduMenu();
                    break;
            }
            Habiller(enfant);
        }
        if (controle.ContextMenuStrip is { } menu) menu.Renderer = new RenduMenu();
    }

    private static void HabillerGrille(DataGridView grille)
    {
        grille.BackgroundColor = Couleurs.Surface;
        grille.BorderStyle = BorderStyle.None;
        grille.GridColor = Couleurs.ContourLeger;
        grille.EnableHeadersVisualStyles = false;
        grille.ColumnHeadersDefaultCellStyle.BackColor = Couleurs.SurfaceMoyenne;
        grille.ColumnHeadersDefaultCellStyle.ForeColor = Couleurs.SurSurface;
        grille.ColumnHeadersDefaultCellStyle.Font = Typographie.Libelle;
        grille.DefaultCellStyle.BackColor = Couleurs.Surface;
        grille.DefaultCellStyle.ForeColor = Couleurs.SurSurface;
        grille.DefaultCellStyle.SelectionBackColor = Couleurs.ConteneurPrincipal;
        grille.DefaultCellStyle.SelectionForeColor = Couleurs.SurConteneurPrincipal;
        grille.AlternatingRowsDefaultCellStyle.BackColor = Couleurs.SurfaceBasse;
    }
}

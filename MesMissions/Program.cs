/*
 * Starts the application. It sets the working directory, refuses a second instance from the same
 * installation and asks for the access code. It then prepares the database, the document store,
 * the default lists, the configuration and the theme, shows the licence notices and runs the main
 * window. A second instance or a cancelled login returns before any database step runs.
 */
using MesMissions.Core;
using MesMissions.Data;
using MesMissions.Forms;
using MesMissions.Ui;

namespace MesMissions;

/// <summary>Le démarrage : verrou d'installation, code d'accès, base, configuration, avis de licence, fenêtre principale.</summary>
internal static class Program
{
    /// <summary>
    /// Windows Forms dialogs and the clipboard need a single-threaded apartment.
    /// </summary>
    [STAThread]
    private static void Main()
    {
        // La base (MesMissions.db) et ses voisins sont désignés par des chemins relatifs au programme.
        Directory.SetCurrentDirectory(AppContext.BaseDirectory);
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        // `using var` holds the lock for all of `Main`, including the whole `Application.Run`, so
        // it is released only after the main window closes.
        using var verrou = VerrouInstance.Prendre(Application.ExecutablePath);
        if (!verrou.EstSeule)
        {
            MessageBox.Show("Mes Missions est déjà ouvert depuis cette installation.", "Mes Missions",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // Closing or cancelling the access-code dialog ends the program before the database is
        // opened.
        using (var connexion = new FormConnexion(ModeConnexion.Demarrage))
            if (connexion.ShowDialog() != DialogResult.OK) return;

        Database.Initialiser();
        Database.MigrerSchema();
        Ged.Initialiser();
        Amorcage.SemerListesParDefaut();
        Configuration.Charger();
        Theme.Charger();
        AvertirDeLaLicence();

        Application.Run(new FenetrePrincipale());
    }

    /// <summary>Les avis d'évaluation et de licence ; ils n'ouvrent aucun droit.</summary>
    private static void AvertirDeLaLicence()
    {
        if (ModeEvaluation.Actif)
        {
            // Only the dates are compared, so a licence that expires today is not yet reported as
            // expired. The expired warning is shown at every start.
            if (SecuriteLicence.DateValiditeEnregistree() is { } echeance && echeance.Date < DateTime.Today)
                MessageBox.Show(ModeEvaluation.AvertissementLicenceEchue(echeance), "Licence",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            else if (!ModeEvaluation.AvertissementDejaVu)
            {
                MessageBox.Show(ModeEvaluation.Avertissement, "Version d'évaluation",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                // Recording that the notice was seen means the evaluation notice appears only
                // once.
                ModeEvaluation.MarquerAvertissementVu();
            }
        }
        else if (SecuriteLicence.AlerteCourante() is { Length: > 0 } alerte)
            MessageBox.Show(alerte, "Licence", MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }
}

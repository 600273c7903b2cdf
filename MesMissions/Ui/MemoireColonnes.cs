using System.Globalization;

namespace MesMissions.Ui;

/// <summary>
/// Retient la largeur des colonnes d'une grille d'un affichage à l'autre, dans PARAM
/// (TYPE MEMOIRE_COLONNES, CODE = la clé de la grille, par exemple « TABLE_MISSION »).
///
/// Chaque colonne est retenue par son nom (à défaut sa propriété liée, puis son titre) :
/// <list type="bullet">
/// <item>une colonne de largeur fixe, par sa largeur en pixels (« Nom=120 ») ;</item>
/// <item>une colonne en remplissage (<see cref="DataGridViewAutoSizeColumnMode.Fill"/>), par son
/// poids (« Nom=P33.5 », <see cref="DataGridViewColumn.FillWeight"/>), recalculé d'après les
/// largeurs affichées et à l'échelle des poids de l'écran : les proportions réglées par
/// l'utilisateur se retrouvent quelle que soit la largeur de la fenêtre.</item>
/// </list>
/// </summary>
public static class MemoireColonnes
{
    private const string MarquePoids = "P";

    /// <summary>
    /// Remet les largeurs retenues sous <paramref name="cle"/>, aux colonnes présentes comme à
    /// celles ajoutées ensuite, puis retient chaque redimensionnement fait à la souris.
    /// </summary>
    public static void Suivre(DataGridView grille, string cle)
        => _ = new Suivi(grille, cle, Analyser(MemoireParametres.Lire(MemoireParametres.TypeColonnes, cle)));

    /// <summary>Une mesure retenue : un poids de remplissage ou une largeur en pixels.</summary>
    private readonly record struct Mesure(bool EstPoids, float Valeur)
    {
        public override string ToString() => EstPoids
            ? MarquePoids + Valeur.ToString("0.##", CultureInfo.InvariantCulture)
            : ((int)Math.Round(Valeur)).ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>« Nom=120;Autre=P33.5 » → mesure par colonne ; les morceaux illisibles sont ignorés.</summary>
    private static Dictionary<string, Mesure> Analyser(string texte)
    {
        var mesures = new Dictionary<string, Mesure>(StringComparer.OrdinalIgnoreCase);
        foreach (string morceau in texte.Split([';'], StringSplitOptions.RemoveEmptyEntries))
        {
            int egal = morceau.LastIndexOf('=');
            if (egal <= 0)
            {
                continue;
            }

            string nom = morceau.Substring(0, egal).Trim();
            string valeur = morceau.Substring(egal + 1).Trim();
            bool estPoids = valeur.StartsWith(MarquePoids, StringComparison.OrdinalIgnoreCase);
            if (estPoids)
            {
                valeur = valeur.Substring(MarquePoids.Length);
            }
            if (nom.Length > 0
                && float.TryParse(valeur, NumberStyles.Float, CultureInfo.InvariantCulture, out float nombre)
                && nombre > 0)
            {
                mesures[nom] = new Mesure(estPoids, nombre);
            }
        }
        return mesures;
    }

    /// <summary>Le nom sous lequel une colonne est retenue.</summary>
    private static string Nom(DataGridViewColumn colonne)
    {
        string nom = !string.IsNullOrWhiteSpace(colonne.Name) ? colonne.Name
            : !string.IsNullOrWhiteSpace(colonne.DataPropertyName) ? colonne.DataPropertyName
            : colonne.HeaderText ?? "";
        return nom.Replace(';', ' ').Replace('=', ' ').Trim();
    }

    private static bool EnRemplissage(DataGridViewColumn colonne)
        => colonne.InheritedAutoSizeMode == DataGridViewAutoSizeColumnMode.Fill;

    /// <summary>Le suivi d'une grille ; il vit tant que ses abonnements le retiennent.</summary>
    private sealed class Suivi
    {
        private readonly DataGridView _grille;
        private readonly string _cle;
        private readonly Dictionary<string, Mesure> _mesures;
        private bool _enPose;
        private bool _sourisEnfoncee;
        private bool _modifiee;

        public Suivi(DataGridView grille, string cle, Dictionary<string, Mesure> mesures)
        {
            _grille = grille;
            _cle = cle;
            _mesures = mesures;

            foreach (DataGridViewColumn colonne in grille.Columns)
            {
                Poser(colonne);
            }
            grille.ColumnAdded += (_, e) => Poser(e.Column);

            // Seul un redimensionnement fait à la souris (glisser ou double-clic sur le bord d'un
            // en-tête) est retenu, au relâchement du bouton ; pas ceux qui suivent la fenêtre.
            grille.MouseDown += (_, _) => _sourisEnfoncee = true;
            grille.ColumnWidthChanged += (_, _) =>
            {
                if (_sourisEnfoncee && !_enPose)
                {
                    _modifiee = true;
                }
            };
            grille.MouseUp += (_, _) =>
            {
                _sourisEnfoncee = false;
                if (_modifiee)
                {
                    _modifiee = false;
                    Retenir();
                }
            };
        }

        private void Poser(DataGridViewColumn colonne)
        {
            if (!_mesures.TryGetValue(Nom(colonne), out Mesure mesure))
            {
                return;
            }

            _enPose = true;
            try
            {
                if (mesure.EstPoids)
                {
                    colonne.FillWeight = Math.Max(1f, mesure.Valeur);
                }
                else if (!EnRemplissage(colonne))
                {
                    // Une largeur posée sur une colonne en remplissage bousculerait les autres.
                    colonne.Width = Math.Max(colonne.MinimumWidth, (int)Math.Round(mesure.Valeur));
                }
            }
            catch (Exception erreur) when (erreur is ArgumentException or InvalidOperationException)
            {
                // Mesure refusée par la grille : la colonne garde celle de l'écran.
            }
            finally
            {
                _enPose = false;
            }
        }

        private void Retenir()
        {
            if (_grille.IsDisposed || _grille.ClientSize.Width <= 0
                || _grille.FindForm() is { WindowState: FormWindowState.Minimized })
            {
                return;
            }

            var visibles = _grille.Columns.Cast<DataGridViewColumn>()
                .Where(colonne => colonne.Visible && colonne.Width > 0 && Nom(colonne).Length > 0)
                .ToList();

            // Les poids sont recalculés d'après les largeurs affichées, en gardant leur somme :
            // ils restent à l'échelle de ceux des colonnes non retenues.
            var remplissage = visibles.Where(EnRemplissage).ToList();
            float sommePoids = remplissage.Sum(colonne => colonne.FillWeight);
            float sommeLargeurs = remplissage.Sum(colonne => (float)colonne.Width);
            foreach (DataGridViewColumn colonne in visibles)
            {
                _mesures[Nom(colonne)] = EnRemplissage(colonne)
                    ? new Mesure(true, sommeLargeurs > 0 ? sommePoids * colonne.Width / sommeLargeurs : colonne.FillWeight)
                    : new Mesure(false, colonne.Width);
            }

            string texte = string.Join(";", _mesures.Select(mesure => mesure.Key + "=" + mesure.Value));
            MemoireParametres.Ecrire(MemoireParametres.TypeColonnes, _cle, texte);
        }
    }
}

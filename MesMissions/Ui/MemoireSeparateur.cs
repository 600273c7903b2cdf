using System.Globalization;

namespace MesMissions.Ui;

/// <summary>
/// Retient la position d'un séparateur (<see cref="SplitContainer"/>, dont
/// <c>SeparateurMaterial</c>) d'un affichage à l'autre, dans PARAM (TYPE MEMOIRE_SEPARATEUR).
///
/// Ce qui est retenu est la taille du volet fixe (<see cref="SplitContainer.FixedPanel"/> : le
/// volet 2 s'il est fixe, le volet 1 sinon), en pixels : c'est elle que l'utilisateur règle, et
/// elle ne dépend pas de la taille de la fenêtre.
/// </summary>
public static class MemoireSeparateur
{
    /// <summary>
    /// Pose la taille retenue sous <paramref name="cle"/> — <paramref name="distanceParDefaut"/>
    /// s'il n'y en a pas — dès que le séparateur a sa place, puis retient chaque déplacement fait
    /// par l'utilisateur.
    /// </summary>
    public static void Suivre(SplitContainer separateur, string cle, int distanceParDefaut)
    {
        string memoire = MemoireParametres.Lire(MemoireParametres.TypeSeparateurs, cle);
        int taille = int.TryParse(memoire, NumberStyles.Integer, CultureInfo.InvariantCulture, out int lue) && lue > 0
            ? lue
            : distanceParDefaut;
        _ = new Suivi(separateur, cle, taille);
    }

    /// <summary>Le suivi d'un séparateur ; il vit tant que ses abonnements le retiennent.</summary>
    private sealed class Suivi
    {
        private readonly SplitContainer _separateur;
        private readonly string _cle;
        private int _taille;
        private bool _enPose;
        private bool _deplaceParUtilisateur;
        private bool _fenetreAffichee;

        public Suivi(SplitContainer separateur, string cle, int taille)
        {
            _separateur = separateur;
            _cle = cle;
            _taille = taille;

            separateur.HandleCreated += (_, _) =>
            {
                if (separateur.FindForm() is { } fenetre)
                {
                    fenetre.Shown += (_, _) => _fenetreAffichee = true;
                }
                Poser();
            };
            // Tant que la fenêtre se met en place, le séparateur grandit : la taille est reposée.
            // Ensuite, un volet fixe reprend sa taille quand la place revient ; sans volet fixe,
            // les proportions sont laissées au séparateur.
            separateur.SizeChanged += (_, _) =>
            {
                if (!_fenetreAffichee || separateur.FixedPanel != FixedPanel.None)
                {
                    Poser();
                }
            };
            // SplitterMoving n'est levé que par un glissement (souris ou clavier) : la pose faite
            // ici, ou par l'écran lui-même, n'est donc pas retenue.
            separateur.SplitterMoving += (_, _) => _deplaceParUtilisateur = true;
            separateur.SplitterMoved += (_, _) => Retenir();
            if (separateur.IsHandleCreated)
            {
                Poser();
            }
        }

        private bool Vertical => _separateur.Orientation == Orientation.Vertical;

        private int Longueur => Vertical ? _separateur.Width : _separateur.Height;

        /// <summary>La taille actuelle du volet fixe.</summary>
        private int TailleVoletFixe => _separateur.FixedPanel == FixedPanel.Panel2
            ? Longueur - _separateur.SplitterWidth - _separateur.SplitterDistance
            : _separateur.SplitterDistance;

        private void Poser()
        {
            if (_enPose || _separateur.IsDisposed || _separateur.Panel1Collapsed || _separateur.Panel2Collapsed)
            {
                return;
            }

            int disponible = Longueur - _separateur.SplitterWidth;
            int minimum = _separateur.Panel1MinSize;
            int maximum = disponible - _separateur.Panel2MinSize;
            if (disponible <= 0 || maximum < minimum)
            {
                return; // pas encore la place : on reposera au prochain agrandissement
            }

            int distance = _separateur.FixedPanel == FixedPanel.Panel2 ? disponible - _taille : _taille;
            distance = Math.Max(minimum, Math.Min(maximum, distance));
            if (distance == _separateur.SplitterDistance)
            {
                return;
            }

            _enPose = true;
            try
            {
                _separateur.SplitterDistance = distance;
            }
            catch (Exception erreur) when (erreur is ArgumentException or InvalidOperationException)
            {
                // Bornes changées entre-temps : la pose sera refaite au prochain redimensionnement.
            }
            finally
            {
                _enPose = false;
            }
        }

        private void Retenir()
        {
            if (_enPose || !_deplaceParUtilisateur)
            {
                return;
            }

            _deplaceParUtilisateur = false;
            int taille = TailleVoletFixe;
            if (taille <= 0 || taille == _taille)
            {
                return;
            }

            _taille = taille;
            MemoireParametres.Ecrire(MemoireParametres.TypeSeparateurs, _cle,
                taille.ToString(CultureInfo.InvariantCulture));
        }
    }
}

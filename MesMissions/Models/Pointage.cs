using MesMissions.Core;

namespace MesMissions.Models
{
    public class Pointage
    {
        public long IdPointage { get; set; }

        public long IdMission { get; set; }

        public DateTime? Date { get; set; }

        public TimeSpan? HeureDebut { get; set; }

        public TimeSpan? HeureFin { get; set; }

        public int NbMinutes { get; set; }
        public string Libelle { get; set; } = "";
        public string Commentaire { get; set; } = "";

        /// <summary>Commentaire réservé à l'interne.</summary>
        public string CommentaireInterne { get; set; } = "";
        public string Couleur { get; set; } = "";     // vide = pas de couleur spécifique
        /// <summary>
        /// A whitespace-only colour counts as no specific colour.
        /// </summary>
        public bool CouleurSpecifique => Couleur.Trim().Length > 0;
        public int PauseRepasMinutes { get; set; } // déduite de la durée brute (heure début/fin)

        public bool Valide { get; set; } // pointage retenu pour l'analyse

        public bool Teletravail { get; set; } // travail réalisé depuis le domicile
        public bool NonFacture { get; set; } // intervention non facturée : exclue du suivi des heures

        /// <summary>
        /// Référence de l'enregistrement <c>recap_mois</c> associé.
        /// </summary>
        public long IdRecapMois { get; set; }

        public DateTime CreationDh { get; set; }

        public DateTime? ModifDh { get; set; }


        /// <summary>
        /// NonFacture leaves this value untouched; only HeuresFacturees drops it to 0.
        /// </summary>
        public decimal NbHeures => OutilsDate.MinutesVersHeures(NbMinutes);
        /// <summary>
        /// Heures réellement facturées au client et décomptées du reliquat : un pointage
        /// marqué <see cref="NonFacture"/> ne compte pour rien dans le suivi.
        /// </summary>
        public decimal HeuresFacturees => NonFacture ? 0m : NbHeures;

        /// <summary>
        /// Jours réellement facturés : même exclusion que <see cref="HeuresFacturees"/>
        /// (<see cref="NonFacture"/>).
        /// </summary>
        public decimal JoursFactures => NonFacture ? 0m : NbJours;
        /// <summary>
        /// NonFacture is ignored here; use JoursFactures for billed days.
        /// </summary>
        public decimal NbJours => ReglesMetier.PointageEnJours(NbHeures);

        /// <summary>
        /// Recalcule <see cref="NbMinutes"/> depuis l'heure de début, l'heure de fin et la
        /// pause repas (pause déduite d'abord, puis ajustement par les réglages éventuels).
        /// </summary>
        public void RecalculerDuree(ReglagesPointage? reglages = null)
        {
            // If either hour is missing, the duration is 0. Valider reports the missing hours
            // before it reaches the duration check.
            if (HeureDebut is not { } debut || HeureFin is not { } fin)
            {
                NbMinutes = 0;
                return;
            }
            // The pause is subtracted before the settings adjustment, and the result is clamped at
            // 0. For example, a 180-minute span with a 60-minute pause gives 120, and a 200-minute
            // pause gives 0.
            int brut = Math.Max(0, (int)OutilsDate.DifferenceHeuresEnMinutes(
                debut,
                fin) - PauseRepasMinutes);
            // Without settings, the raw duration is kept as is.
            NbMinutes = reglages?.Ajuster(brut) ?? brut;
        }

        /// <summary>
        /// Contrôle de cohérence avant enregistrement (date, libellé et horaires obligatoires,
        /// fin strictement après le début, durée positive) — chaîne vide si tout est valide.
        /// </summary>
        public string Valider()
        {
            if (Date == null) return "La date est obligatoire.";
            if (Libelle.Trim().Length == 0) return "Le libellé est obligatoire.";
            if (HeureDebut == null || HeureFin == null)
                return "Les heures de début et de fin sont obligatoires.";
            // Equal times are rejected, and so is any end time earlier than the start.
            if (HeureFin <= HeureDebut)
                return "L'heure de fin doit être postérieure à l'heure de début.";
            // This tests the stored NbMinutes, so RecalculerDuree must run after any change to the
            // hours or the pause.
            if (NbMinutes <= 0)
                return "La pause déduite dépasse la durée de la journée.";
            return "";
        }
    }
}

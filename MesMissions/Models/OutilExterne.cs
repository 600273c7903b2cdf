namespace MesMissions.Models
{
    /// <summary>
    /// Outil externe lançable depuis l'application.
    /// </summary>
    public class OutilExterne
    {
        public long IdOutilExterne { get; set; }

        public string Libelle { get; set; } = "";

        public string Chemin { get; set; } = "";

        public string Arguments { get; set; } = "";

        /// <summary>Répertoire de travail.</summary>
        public string DossierTravail { get; set; } = "";

        public int Ordre { get; set; }

        /// <summary>
        /// New tools start active unless this is set otherwise.
        /// </summary>
        public bool Actif { get; set; } = true;

        public bool Confirmer { get; set; }

        /// <summary>Code unique par outil.</summary>
        public string CodeDialogue => "OUTIL_" + IdOutilExterne;

        public DateTime CreationDh { get; set; }

        public DateTime? ModifDh { get; set; }

        /// <summary>Contrôle les champs obligatoires ; chaîne vide si l'outil est valide.</summary>
        public string Valider()
        {
            // A whitespace-only value counts as missing. Checks stop at the first failure, so only
            // one message is returned at a time.
            if (string.IsNullOrWhiteSpace(Libelle)) return "Le libellé est obligatoire.";
            if (string.IsNullOrWhiteSpace(Chemin)) return "Le programme à lancer est obligatoire.";
            return "";
        }

        public override string ToString() => Libelle;
    }
}

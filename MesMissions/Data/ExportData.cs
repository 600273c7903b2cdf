using System.Collections.Generic;
using System.Linq;

namespace MesMissions.Data;

/// <summary>Un fichier écrit à l'export, pour l'écran qui annonce le résultat.</summary>
public sealed record FichierExport(string Table, string NomFichier, int Lignes);

/// <summary>Contenu complet d'un export : les fichiers créés, le dossier, l'éventuelle sauvegarde.</summary>
public sealed record ResultatExport(
    List<FichierExport> Fichiers,
    string Dossier,
    string SauvegardeFichiers = "",
    int NombreFichiers = 0)
{
    /// <summary>
    /// This is recomputed on each read. An empty list of files gives zero.
    /// </summary>
    public int TotalLignes => Fichiers.Sum(fichier => fichier.Lignes);
}

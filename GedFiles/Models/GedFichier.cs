namespace GedFiles;

/// <summary>
/// Métadonnées d'un fichier archivé.
/// </summary>
public sealed record GedFichier(
    Guid Id,
    string Titre,
    string NomOrigine,
    string Extension,
    string TypeMime,
    long Taille,
    string Empreinte,
    DateTime CreationDh,
    DateTime? ModifDh
);

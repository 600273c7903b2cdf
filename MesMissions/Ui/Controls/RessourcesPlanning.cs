using MesMissions.Core;

namespace MesMissions.Ui.Controls;

/// <summary>Une ressource du planning, avec son lieu et son origine.</summary>
public sealed record RessourcePlanning(long Id, string Libelle, string Lieu, string Origine);

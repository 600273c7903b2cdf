using MesMissions.Core;

namespace MesMissions.Forms;

/// <summary>Les documents généraux : menu Documents, et première fenêtre DOCUMENTS.</summary>
public sealed partial class FenetrePrincipale
{
    partial void BrancherDocuments()
    {
        Entree(_menuDocuments, "Documents généraux", () => Ouvrir<DocumentsGenForm>());
        // This lets the PremiereFenetre setting open the general documents at startup.
        _premieresFenetres[PremieresFenetres.Documents] = () => Ouvrir<DocumentsGenForm>();
    }
}

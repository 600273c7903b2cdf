using System.Net.Http.Headers;

using MesMissions.Data;

namespace MesMissions.Core.Mobile;

/// <summary>Résultat d'un relevé des notes des téléphones.</summary>
public sealed record ResultatReleve(int Nouvelles, int Recues)
{
    /// <summary>Compte rendu lisible de l'opération.</summary>
    public string Message
    {
        get
        {
            // Only 1 takes the singular. For example, 0 gives "Aucune nouvelle note." and 3 gives
            // "3 nouvelles notes.".
            return Nouvelles switch
            {
                0 => "Aucune nouvelle note.",
                1 => "1 nouvelle note.",
                _ => Nouvelles + " nouvelles notes.",
            };
        }
    }
}

/// <summary>
/// Notes saisies non pas sur l'ordinateur mais sur le téléphone associé. Le téléphone parle à un
/// service hébergé qui relie le poste, ses missions et les téléphones ; ici on en tire un
/// <see cref="ClientNotesMobiles"/>, on y joint la configuration du poste, et les notes relevées
/// rejoignent la base.
/// </summary>
public static class NotesMobiles
{
    /// <summary>Type de paramètre sous lequel la configuration du poste est rangée.</summary>
    public const string TypeParam = "NOTES_MOBILES";

    private const string CleAdresse = "ADRESSE";
    private const string CleJeton = "JETON_POSTE";

    /// <summary>Adresse utilisée tant qu'une autre n'a pas été enregistrée.</summary>
    public const string AdresseParDefaut = "https://notes.example/mes-missions-notes";

    /// <summary>Message montré quand aucun téléphone n'est lié à ce poste.</summary>
    public const string AucunTelephone = "Aucun téléphone n'est lié à ce poste. "
        + "Affichez un code de liaison pour en lier un.";

    /// <summary>Adresse du service, telle qu'enregistrée, ou <see cref="AdresseParDefaut"/>.</summary>
    public static string Adresse
    {
        get
        {
            // A blank saved address falls back to the default.
            var enregistree = Parametres.Lire(TypeParam, CleAdresse, "").Trim();
            return enregistree.Length > 0 ? enregistree : AdresseParDefaut;
        }
        // The value must not be null, because Trim is called on it.
        set { Parametres.Ecrire(TypeParam, CleAdresse, value.Trim()); }
    }

    /// <summary>Ce poste est inscrit auprès du service et en détient le jeton.</summary>
    public static bool EstInscrit => Jeton.Length > 0;

    /// <summary>Jeton du poste auprès du service, vide avant inscription.</summary>
    private static string Jeton => Parametres.Lire(TypeParam, CleJeton, "");

    /// <summary>
    /// Identité du poste dans le service : le nom de cette machine.
    /// </summary>
    public static string NomDuPoste => Environment.MachineName;

    /// <summary>Client du service au jeton donné.</summary>
    private static ClientNotesMobiles Client(string jeton) => new(Adresse, jeton, Transport);

    /// <summary>
    /// Affiche un code de liaison. S'inscrit d'abord auprès du service s'il ne connaît pas
    /// encore ce poste.
    /// </summary>
    public static async Task<CodeLiaison> NouveauCodeAsync()
    {
        try
        {
            // Registration, if needed, happens inside JetonOuInscriptionAsync, and the token is
            // stored before the code is drawn.
            return await TirerCodeAsync(await JetonOuInscriptionAsync());
        }
        catch (ErreurServiceNotes exception) when (exception.JetonRefuse)
        {
            // Le service ne reconnaît plus ce poste : on oublie le jeton, on se réinscrit, un
            // seul nouvel essai.
            Oublier();
            // A second failure propagates, including another refused token. There is no further
            // retry, and this catch does not forget the token again.
            return await TirerCodeAsync(await JetonOuInscriptionAsync());
        }
    }

    /// <summary>Pose un code de liaison et lui livre la liste des missions du poste.</summary>
    private static async Task<CodeLiaison> TirerCodeAsync(string jeton)
    {
        ClientNotesMobiles client = Client(jeton);
        // The code is drawn first. If the missions push below fails, the whole call fails even
        // though the service has already issued the code.
        CodeLiaison code = await client.TirerCodeAsync(NomDuPoste);
        await client.EnvoyerMissionsAsync(MissionsActives());

        return code;
    }

    /// <summary>État du poste auprès du service, null tant que le poste n'est pas inscrit.</summary>
    public static async Task<EtatPoste> EtatAsync()
    {
        // Returns null without any network call.
        if (!EstInscrit)
        {
            return null;
        }

        return await Appeler(client => client.EtatAsync());
    }

    /// <summary>
    /// Coupe la liaison avec le téléphone. Renvoie vrai s'il y en avait un à couper.
    /// </summary>
    public static async Task<bool> DelierAsync()
    {
        if (!EstInscrit)
        {
            return false;
        }

        return await Appeler(client => client.DelierAsync());
    }

    /// <summary>
    /// Relève toutes les notes envoyées par les téléphones depuis le dernier relevé : elles
    /// rejoignent la base comme les notes des autres sources.
    /// Chaque lot est importé avant d'être accusé : une note importée mais non accusée sera
    /// rendue par le service au relevé suivant.
    /// </summary>
    public static async Task<ResultatReleve> ReleverAsync()
    {
        if (!EstInscrit)
        {
            throw new ErreurServiceNotes(AucunTelephone);
        }

        NoteMobileRepository depot = new NoteMobileRepository();
        var nouvelles = 0;
        var recues = 0;

        await Appeler(async client =>
        {
            // Le service annonce la suite ; on relève tant qu'il en reste, avec un plafond
            // pour ne pas tourner sans fin.
            const int PlafondTours = 20;
            // At most 20 rounds are made. Notes left over stay with the service until the next
            // reading.
            for (var tour = 0; tour < PlafondTours; tour++)
            {
                LotDeNotes lot = await client.ReleverAsync();
                // An empty batch ends the loop even if Suite was true.
                if (lot.Notes.Count == 0)
                {
                    break;
                }
                // Import happens before acknowledgment. If the acknowledgment fails, the service
                // hands out the same notes again and Importer receives them a second time.
                nouvelles += depot.Importer(lot.Notes);
                recues += lot.Notes.Count;
                // A failure here aborts the loop with an error. Batches imported earlier stay in
                // the database.
                await client.AccuserReceptionAsync(lot.Notes.Select(note => note.IdDistant));

                if (!lot.Suite)
                {
                    break;
                }
            }
            // The return value is unused; it only exists to fit Appeler<T>.
            return true;
        });

        // Pousser au passage la liste des missions vers le téléphone. L'échec est sans
        // gravité : les notes relevées sont déjà en base, et l'envoi se refera au prochain
        // relevé ou à la prochaine liaison.
        try
        {
            // This call is made outside Appeler, so a refused token here does not make the poste
            // forget its token.
            await Client(Jeton).EnvoyerMissionsAsync(MissionsActives());
        }
        catch (ErreurServiceNotes)
        {
        }

        return new ResultatReleve(nouvelles, recues);
    }

    /// <summary>
    /// Envoie la liste des missions actives au téléphone, pour y rattacher les notes. Les
    /// missions poussées sont celles qui ont un libellé.
    /// Sans effet si le poste n'est pas inscrit.
    /// </summary>
    public static async Task EnvoyerMissionsAsync()
    {
        if (!EstInscrit)
        {
            return;
        }

        await Appeler(async client =>
        {
            await client.EnvoyerMissionsAsync(MissionsActives());
            return true;
        });
    }

    /// <summary>Missions actives exposées au service.</summary>
    public static List<MissionPourTelephone> MissionsActives()
    {
        // Labels are trimmed and blank labels are excluded. For example, "  " is skipped and " A "
        // is sent as "A".
        return new MissionRepository()
            .Lister("#", "")
            .Where(mission => mission.Libelle.Trim().Length > 0)
            .Select(mission => new MissionPourTelephone(mission.IdMission, mission.Libelle.Trim()))
            .ToList();
    }

    /// <summary>
    /// Jeton du poste, inscription auprès du service s'il n'y a pas encore de jeton. Le jeton
    /// est mémorisé dès que le service le livre.
    /// </summary>
    private static async Task<string> JetonOuInscriptionAsync()
    {
        var jeton = Jeton;
        if (jeton.Length > 0)
        {
            return jeton;
        }

        // Registration sends no token, so an empty one is enough here.
        jeton = await Client("").InscrireAsync(NomDuPoste);
        // The token is stored at once, so a later failure while drawing the code does not lead to
        // a second registration.
        Parametres.Ecrire(TypeParam, CleJeton, jeton);
        return jeton;
    }

    /// <summary>
    /// Un appel au service. Si le service refuse le jeton, celui-ci est oublié ici et l'erreur
    /// remonte à l'interface, qui affichera un nouveau code de liaison. Les autres erreurs
    /// passent telles quelles, le jeton reste intact pour l'essai suivant.
    /// </summary>
    private static async Task<T> Appeler<T>(Func<ClientNotesMobiles, Task<T>> action)
    {
        try
        {
            // Jeton is read on every call, so a token that was just stored or just forgotten is
            // picked up.
            return await action(Client(Jeton));
        }
        catch (ErreurServiceNotes exception) when (exception.JetonRefuse)
        {
            // Once the token is forgotten, EstInscrit turns false. `throw;` keeps the original
            // stack trace.
            Oublier();
            throw;
        }
    }

    /// <summary>Oublie le jeton du poste : le poste devra se relier à un téléphone.</summary>
    private static void Oublier()
    {
        // After this deletion, JetonOuInscriptionAsync registers the poste again on its next call.
        Parametres.Supprimer(TypeParam, CleJeton);
    }

    /// <summary>
    /// Transport HTTP, remplaçable par l'application hôte. Par défaut, un client propre à ce
    /// module, avec un délai de vingt secondes.
    /// </summary>
    public static HttpClient Transport { get; set; } = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };

    /// <summary>Dépôt des paramètres où la configuration du poste est rangée.</summary>
    private static readonly ParametreRepository Parametres = new ParametreRepository();
}

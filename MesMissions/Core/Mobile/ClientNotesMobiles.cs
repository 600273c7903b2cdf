using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace MesMissions.Core.Mobile;

/// <summary>
/// Lot de notes relevé par le téléphone, et indication de la suite.
/// </summary>
public sealed record LotDeNotes(IReadOnlyList<Models.NoteMobile> Notes, bool Suite);

/// <summary>
/// Accès au service hébergé qui relie le poste, ses missions et les téléphones : inscription de
/// poste, code de liaison, envoi des missions, relevé et accusé des notes.
/// </summary>
public sealed class ClientNotesMobiles
{
    /// <summary>Adresse du service hébergé.</summary>
    private readonly string Adresse;

    /// <summary>Jeton du poste auprès du service des notes ; vide avant inscription.</summary>
    private string Jeton;

    /// <summary>Transport HTTP. La durée de vie d'un <see cref="HttpClient"/> est gérée par l'appelant.</summary>
    private readonly HttpClient Transport;

    /// <summary>Message montré quand le service ne peut pas être atteint.</summary>
    public const string Injoignable = "Le service des notes est injoignable. Vérifiez la connexion à Internet, puis réessayez.";

    public ClientNotesMobiles(string adresse, string jeton, HttpClient transport)
    {
        Adresse = adresse;
        Jeton = jeton;
        Transport = transport;
    }

    /// <summary>
    /// Inscrit ce poste auprès du service et renvoie son jeton.
    /// </summary>
    public async Task<string> InscrireAsync(string nom)
    {
        // Registration is the only call made without a token.
        JsonObject reponse = await AppelerAsync(HttpMethod.Post, "/postes",
            new JsonObject { ["nom"] = nom }, avecJeton: false);
        string jeton = Texte(reponse, "jeton");
        // An empty token would be stored and then look exactly like "not registered".
        if (jeton.Length == 0)
        {
            throw new ErreurServiceNotes("Réponse du service incomplète : aucun jeton de poste.");
        }
        return jeton;
    }

    /// <summary>État poste-côté : code courant, téléphone lié, notes à relever.</summary>
    public async Task<EtatPoste> EtatAsync()
    {
        JsonObject reponse = await AppelerAsync(HttpMethod.Get, "/poste");
        // A missing or non-object "appareil" means no phone is linked. Missing link dates become
        // DateTime.MinValue.
        TelephoneLie appareil = null;
        if (reponse["appareil"] is JsonObject liaison)
        {
            appareil = new TelephoneLie(
                Texte(liaison, "nom"),
                Date(Texte(liaison, "lie_le")) ?? DateTime.MinValue,
                Date(Texte(liaison, "vu_le")) ?? DateTime.MinValue);
        }
        string code = Texte(reponse, "code");
        return new EtatPoste(
            Texte(reponse, "nom"),
            appareil,
            Entier(reponse, "a_relever"),
            code.Length > 0 ? code : null,
            Date(Texte(reponse, "code_expire_le")));
    }

    /// <summary>
    /// Demande au service un code de liaison pour ce poste.
    /// </summary>
    public async Task<CodeLiaison> TirerCodeAsync(string nomPoste)
    {
        JsonObject reponse = await AppelerAsync(HttpMethod.Post, "/poste/code",
            new JsonObject { ["nom"] = nomPoste });
        string code = Texte(reponse, "code");
        if (code.Length == 0)
        {
            throw new ErreurServiceNotes("Réponse du service incomplète : aucun code de liaison.");
        }
        return new CodeLiaison(
            code,
            Date(Texte(reponse, "expire_le")) ?? DateTime.Now,
            Entier(reponse, "valable_minutes"));
    }

    /// <summary>Publie les missions actives ; l'envoi remplace tout ce que le service avait.</summary>
    public async Task EnvoyerMissionsAsync(IEnumerable<MissionPourTelephone> missions)
    {
        JsonArray lot = new JsonArray();
        foreach (MissionPourTelephone mission in missions)
        {
            // An empty sequence still sends an empty "missions" array.
            lot.Add(new JsonObject { ["id"] = mission.Id, ["libelle"] = mission.Libelle });
        }
        await AppelerAsync(HttpMethod.Put, "/poste/missions",
            new JsonObject { ["missions"] = lot });
    }

    /// <summary>
    /// Relève un lot de notes pas encore importées. <see cref="LotDeNotes.Suite"/> indique s'il
    /// en reste.
    /// </summary>
    public async Task<LotDeNotes> ReleverAsync()
    {
        JsonObject reponse = await AppelerAsync(HttpMethod.Get, "/poste/notes");
        List<Models.NoteMobile> notes = [];
        if (reponse["notes"] is JsonArray lot)
        {
            // Array entries that are not objects are skipped without error.
            foreach (JsonObject note in lot.OfType<JsonObject>())
            {
                var missionId = Entier(note, "mission_id");
                notes.Add(new Models.NoteMobile
                {
                    IdDistant = Texte(note, "id"),
                    Texte = Texte(note, "texte"),
                    Type = Models.TypesNoteMobile.Normaliser(Texte(note, "type")),
                    IdMission = missionId,
                    MissionLibelle = missionId > 0 ? Texte(note, "mission_libelle") : "",
                    SaisieLe = Texte(note, "saisie_le"),
                });
            }
        }
        // Only a JSON true means more notes remain. An absent value, null, or the string "true"
        // all end the reading.
        return new LotDeNotes(notes, reponse["suite"]?.GetValueKind() == JsonValueKind.True);
    }

    /// <summary>Accuse la réception des notes auprès du service.</summary>
    public async Task AccuserReceptionAsync(IEnumerable<string> identifiants)
    {
        JsonArray ids = new JsonArray();
        foreach (string id in identifiants)
        {
            ids.Add(id);
        }
        await AppelerAsync(HttpMethod.Post, "/poste/notes/accuse",
            new JsonObject { ["ids"] = ids });
    }

    /// <summary>
    /// Coupe la liaison avec le téléphone. Renvoie vrai si le service indique qu'un téléphone
    /// a bien été délié.
    /// </summary>
    public async Task<bool> DelierAsync()
    {
        JsonObject reponse = await AppelerAsync(HttpMethod.Delete, "/poste/appareil");
        // The same rule applies here: only a JSON true counts as a revoked link.
        return reponse["revoque"]?.GetValueKind() == JsonValueKind.True;
    }

    /// <summary>
    /// Une requête JSON. Le jeton ne circule qu'en en-tête Authorization.
    /// </summary>
    private async Task<JsonObject> AppelerAsync(HttpMethod methode, string route,
        JsonObject corps = null, bool avecJeton = true)
    {
        // This check runs before any network call. jetonRefuse: true lets callers handle "never
        // registered" the same way as a refused token.
        if (avecJeton && Jeton.Length == 0)
        {
            throw new ErreurServiceNotes("Ce poste n'est pas inscrit auprès du service des notes.",
                jetonRefuse: true);
        }

        Uri cible;
        try
        {
            cible = new Uri(Adresse.TrimEnd('/') + route);
        }
        catch (UriFormatException exception)
        {
            throw new ErreurServiceNotes("Adresse du service des notes invalide : " + Adresse, false, exception);
        }

        using var requete = new HttpRequestMessage(methode, cible);
        requete.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        if (avecJeton)
        {
            requete.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Jeton);
        }
        if (corps is not null)
        {
            requete.Content = new StringContent(corps.ToJsonString(), Encoding.UTF8, "application/json");
        }

        HttpResponseMessage reponse;
        string brut;
        try
        {
            // TaskCanceledException covers the HttpClient timeout as well as cancellation, and
            // both become Injoignable. Any other exception propagates unchanged.
            reponse = await Transport.SendAsync(requete);
            // The body is read before the status is checked, because an error response may carry
            // an "erreur" field.
            brut = await reponse.Content.ReadAsStringAsync();
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException)
        {
            throw new ErreurServiceNotes(Injoignable, false, exception);
        }

        // reponse is disposed on every path out of this block, the throws included.
        using (reponse)
        {
            JsonObject donnees = null;
            try
            {
                // A JSON array or scalar also gives null through the `as` cast, just like a body
                // that is not JSON.
                donnees = JsonNode.Parse(brut) as JsonObject;
            }
            catch (JsonException)
            {
                // Réponse non JSON (page d'erreur d'un proxy) : traitée comme une réponse sans données.
            }

            if (reponse.IsSuccessStatusCode)
            {
                // A success with an empty or non-object body gives an empty object, so the
                // callers' reads return "" or 0 instead of failing.
                return donnees ?? new JsonObject();
            }

            // Le service ne reconnaît plus ce poste : son jeton est refusé.
            bool authentification = avecJeton &&
                (reponse.StatusCode == HttpStatusCode.Unauthorized ||
                 reponse.StatusCode == HttpStatusCode.Forbidden);
            // 401 and 403 count as a refused token only when a token was sent. During registration
            // they fall through to the generic error below.
            if (authentification)
            {
                throw new ErreurServiceNotes("Le service des notes ne reconnaît plus ce poste. "
                    + "Affichez un nouveau code de liaison pour relier le téléphone.", jetonRefuse: true);
            }

            // The service's own "erreur" text is preferred. Otherwise the message shows the bare
            // status, for example "a répondu 503.".
            var erreur = donnees is null ? "" : Texte(donnees, "erreur");
            throw new ErreurServiceNotes(erreur.Length > 0
                ? erreur : $"Le service des notes a répondu {(int)reponse.StatusCode}.");
        }
    }

    /// <summary>Valeur texte d'une propriété, vide tant qu'elle est absente ou d'un autre type.</summary>
    private static string Texte(JsonObject objet, string nom)
    {
        // GetValue<string> is called only after the kind check, so a number or a boolean gives ""
        // instead of throwing.
        return objet[nom] is JsonValue valeur && valeur.GetValueKind() == JsonValueKind.String
            ? valeur.GetValue<string>()
            : "";
    }

    /// <summary>Valeur entière d'une propriété, zéro tant qu'elle est absente ou abusive.</summary>
    private static int Entier(JsonObject objet, string nom)
    {
        // Negative, fractional or oversized values all read as 0. For example, 3000000000 exceeds
        // int.MaxValue and gives 0, and 2.5 fails TryGetValue<long> and gives 0.
        return objet[nom] is JsonValue valeur
            && valeur.GetValueKind() == JsonValueKind.Number
            && valeur.TryGetValue<long>(out long entier)
            && entier >= 0 && entier <= int.MaxValue
            ? (int)entier
            : 0;
    }

    /// <summary>Date ISO-8601 convertie en heure locale, nul si vide ou illisible.</summary>
    private static DateTime? Date(string iso)
    {
        // An empty string fails to parse and gives null. A date written without an offset is taken
        // as local time.
        return DateTimeOffset.TryParse(iso, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out DateTimeOffset date)
            ? date.LocalDateTime
            : null;
    }
}

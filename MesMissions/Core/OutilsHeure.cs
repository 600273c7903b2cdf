namespace MesMissions.Core;

/// <summary>
/// Helpers de manipulation et de validation des heures, utilisés par les composants de saisie.
/// </summary>
public static class OutilsHeure
{
    /// <summary>
    /// Analyse une saisie d'heure tolérante : « 800 », « 8 », « 8:00 », « 8h00 », « 8:0 », « 8:5 ».
    /// Renvoie <c>null</c> si le texte n'est pas une heure reconnue.
    /// </summary>
    public static TimeSpan? AnalyserSaisie(string? saisie)
    {
        if (string.IsNullOrWhiteSpace(saisie)) return null;

        // 'h' and 'H' become ':' so "8h00" splits like "8:00"; a second separator yields three
        // parts and is rejected.
        string[] parties = saisie.Trim().Replace('h', ':').Replace('H', ':').Split(':');
        int heures, minutes = 0;

        switch (parties.Length)
        {
            case 1:
            {
                string texte = parties[0];
                if (texte.Length is 0 or > 4 || !texte.All(char.IsDigit)) return null;
                if (texte.Length <= 2)
                {
                    heures = int.Parse(texte);
                }
                else
                {
                    // The last two digits are minutes: "800" gives 8:00, "1230" gives 12:30, and
                    // "875" gives 8:75, which the range check then rejects.
                    int decoupage = texte.Length - 2;
                    heures = int.Parse(texte[..decoupage]);
                    minutes = int.Parse(texte[decoupage..]);
                }

                break;
            }
            case 2:
                if (!int.TryParse(parties[0].Trim(), out heures)) return null;
                string texteMinutes = parties[1].Trim();
                // Empty minutes are accepted, so "8:" gives 8:00.
                if (texteMinutes.Length > 0 && !int.TryParse(texteMinutes, out minutes)) return null;
                break;
            default:
                return null;
        }

        // One range check serves both branches: "2400" or "-1:00" returns null.
        if (heures is < 0 or > 23 || minutes is < 0 or > 59) return null;
        return new TimeSpan(heures, minutes, 0);
    }

    /// <summary>
    /// Formate une heure en <c>hh:mm</c>, ou chaîne vide si la valeur est <c>null</c> (champ effacé).
    /// </summary>
    public static string VersChaine(TimeSpan? heure) => heure is { } h ? $"{h.Hours:00}:{h.Minutes:00}" : "";
}

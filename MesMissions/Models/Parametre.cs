/*
 * Holds one stored setting, identified by a type and code pair, whose text form is its value.
 */
namespace MesMissions.Models;

public class Parametre
{
    public long IdParam { get; set; }

    public string Type { get; set; } = "";

    public string Code { get; set; } = "";

    public string Valeur { get; set; } = "";

    public override string ToString() => Valeur;
}

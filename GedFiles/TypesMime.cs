/*
 * Maps a file extension to a MIME type through a fixed, case-insensitive table, falling back to
 * the generic binary type for anything unknown.
 */
namespace GedFiles;

/// <summary>Le type MIME d'un fichier d'après son extension.</summary>
public static class TypesMime
{
    /// <summary>
    /// Returned for null, empty or unlisted extensions, so De always gives a type and never throws.
    /// </summary>
    const string ParDefaut = "application/octet-stream";

    /// <summary>
    /// Keys include the leading dot and compare ordinally ignoring case, so ".PDF" and ".pdf" both
    /// give application/pdf, while "pdf" without its dot finds no key and gets the default.
    /// </summary>
    static readonly Dictionary<string, string> Connus = new(StringComparer.OrdinalIgnoreCase)
    {
        [".pdf"] = "application/pdf",
        [".txt"] = "text/plain",
        [".csv"] = "text/csv",
        [".htm"] = "text/html",
        [".html"] = "text/html",
        [".xml"] = "application/xml",
        [".json"] = "application/json",
        [".rtf"] = "application/rtf",
        [".zip"] = "application/zip",
        [".png"] = "image/png",
        [".jpg"] = "image/jpeg",
        [".jpeg"] = "image/jpeg",
        [".gif"] = "image/gif",
        [".bmp"] = "image/bmp",
        [".svg"] = "image/svg+xml",
        [".eml"] = "message/rfc822",
        [".msg"] = "application/vnd.ms-outlook",
        [".doc"] = "application/msword",
        [".docx"] = "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
        [".xls"] = "application/vnd.ms-excel",
        [".xlsx"] = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
        [".ppt"] = "application/vnd.ms-powerpoint",
        [".pptx"] = "application/vnd.openxmlformats-officedocument.presentationml.presentation",
        [".odt"] = "application/vnd.oasis.opendocument.text",
        [".ods"] = "application/vnd.oasis.opendocument.spreadsheet",
    };

    /// <summary>L'extension avec son point (« .pdf »), vide s'il n'y en a pas.</summary>
    public static string De(string extension) =>
        Connus.TryGetValue(extension ?? "", out var type) ? type : ParDefaut;
}

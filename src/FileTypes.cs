/*
 * The groups of file extensions behind the type tick boxes of Smart Sort and Remove files, and the
 * parser for extensions the user types in. Every extension carries its leading dot, which is how
 * Path.GetExtension and FileInfo.Extension give it and how Sorter compares them.
 */
namespace FileSorter;

public static class FileTypes
{
    public static readonly string[] Jpg       = [".jpg", ".jpeg", ".jpe", ".jfif"];
    /// <summary>Images other than JPG; the capture formats (FITS, camera raw) are not among them.</summary>
    public static readonly string[] Images    = [".png", ".gif", ".bmp", ".tif", ".tiff", ".webp", ".heic", ".heif"];
    public static readonly string[] Video     = [".mp4", ".mov", ".avi", ".mkv", ".wmv", ".m4v", ".mpg", ".mpeg"];
    public static readonly string[] Audio     = [".mp3", ".wav", ".flac", ".aac", ".m4a", ".ogg", ".wma"];
    public static readonly string[] Documents = [".pdf", ".doc", ".docx", ".xls", ".xlsx", ".ppt", ".pptx", ".txt", ".rtf", ".odt"];
    public static readonly string[] Archives  = [".zip", ".rar", ".7z", ".tar", ".gz", ".bz2", ".xz"];
    public static readonly string[] Temp      = [".tmp", ".temp"];
    public static readonly string[] Raw       = [".cr2", ".cr3", ".crw", ".nef", ".nrw", ".arw", ".dng", ".orf", ".rw2", ".raf", ".pef"];

    /// <summary>
    /// Turns what the user typed into extensions with a leading dot, lowercased. Entries may be
    /// separated by spaces, commas or semicolons and may start with "*" or ".", so ".bak .log",
    /// "bak, log" and "*.bak;*.log" all give ".bak" and ".log". Empty entries are skipped.
    /// </summary>
    public static List<string> ParseCustom(string? text)
    {
        return (text ?? "")
            .Split([' ', '\t', ',', ';'], StringSplitOptions.RemoveEmptyEntries)
            .Select(t => t.TrimStart('*', '.').Trim())
            .Where(t => t.Length > 0)
            .Select(t => "." + t.ToLowerInvariant())
            .ToList();
    }
}

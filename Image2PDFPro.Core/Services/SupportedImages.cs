/*
 * Filters file paths by a fixed set of image extensions, matched case-insensitively, for
 * drag-and-drop lists, dialogs and folder scans.
 */
namespace Image2PDFPro.Core.Services;

public static class SupportedImages
{
    private static readonly HashSet<string> Extensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".jpg", ".jpeg", ".png", ".webp", ".bmp", ".tif", ".tiff"
    };

    public static string FileDialogFilter => "Supported images|*.jpg;*.jpeg;*.png;*.webp;*.bmp;*.tif;*.tiff|All files|*.*";

    /// <summary>
    /// Only the last extension counts, so "a.tar.png" matches and a path with no extension does
    /// not.
    /// </summary>
    public static bool IsSupported(string path) =>
        Extensions.Contains(Path.GetExtension(path));

    /// <summary>
    /// Duplicates that differ only in case are dropped.
    /// </summary>
    public static string[] DistinctSupportedPaths(IEnumerable<string> paths) =>
        paths.Where(IsSupported).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();

    public static IEnumerable<string> EnumerateFolder(string folder, bool recursive)
    {
        var option = recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
        // Files are enumerated lazily and sorted by full path in the current culture.
        return Directory.EnumerateFiles(folder, "*", option)
            .Where(IsSupported)
            .OrderBy(path => path, StringComparer.CurrentCultureIgnoreCase);
    }
}

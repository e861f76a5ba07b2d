/*
 * Returns the given path if it is free, otherwise the first free name "stem (n).ext" starting at n
 * = 2, for example "a (2).pdf".
 */
namespace Image2PDFPro.Core.Infrastructure;

public static class FileNameService
{
    public static string CreateAvailableName(string path)
    {
        if (!File.Exists(path)) return path;
        var directory = Path.GetDirectoryName(path)!; var stem = Path.GetFileNameWithoutExtension(path); var ext = Path.GetExtension(path);
        for (var i = 2; ; i++) { var candidate = Path.Combine(directory, $"{stem} ({i}){ext}"); if (!File.Exists(candidate)) return candidate; }
    }
}

/*
 * Loads and saves AppSettings as indented JSON under local app data. Both paths first make the
 * temporary-files location usable on this machine. Load falls back to defaults on a missing or
 * unreadable file and writes the file back only if normalizing changed it. Save always normalizes
 * and then writes through a temp file that is moved into place.
 */
using System.Text.Json;
using Image2PDFPro.Core.Models;

namespace Image2PDFPro.Core.Infrastructure;

public sealed class SettingsService
{
    private readonly string _filePath; private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public SettingsService(string? root = null)
    {
        root ??= Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Image2PDF Pro");
        Directory.CreateDirectory(root);
        _filePath = Path.Combine(root, "settings.json");
    }

    public AppSettings Load()
    {
        AppSettings settings;
        // Corrupt JSON or a read error gives default settings, and nothing is reported.
        try { settings = File.Exists(_filePath) ? (JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(_filePath), JsonOptions) ?? new()) : new(); } catch { settings = new(); }
        // A failed write-back is ignored, so Load still returns the corrected settings.
        if (NormalizeForCurrentMachine(settings)) { try { SaveCore(settings); } catch {} }
        return settings;
    }
    public void Save(AppSettings settings) { NormalizeForCurrentMachine(settings); SaveCore(settings); }
    private void SaveCore(AppSettings settings)
    {
        var temporary = _filePath + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(settings, JsonOptions));
        File.Move(temporary, _filePath, true);
    }

    private static bool NormalizeForCurrentMachine(AppSettings settings)
    {
        var windowsTemp = Path.GetFullPath(Path.GetTempPath());
        // Environment variables are expanded, so "%TEMP%\Conv" becomes a real path before it is
        // checked.
        var configured = System.Environment.ExpandEnvironmentVariables(settings.TemporaryFilesLocation ?? string.Empty).Trim();
        var invalid = string.IsNullOrWhiteSpace(configured);
        if (!invalid)
        {
            try
            {
                configured = Path.GetFullPath(configured);
                // The location is invalid if it doesn't exist or sits in another Windows user's
                // temp folder.
                invalid = !Directory.Exists(configured) || IsForeignWindowsUserTemp(configured, windowsTemp);
            }
            catch { invalid = true; }
        }

        var replacement = invalid ? windowsTemp : configured;
        // An equal path, ignoring case and a trailing separator, reports no change, so Load
        // doesn't rewrite the file.
        if (PathEquals(settings.TemporaryFilesLocation, replacement)) return false;
        settings.TemporaryFilesLocation = replacement;
        return true;
    }

    private static bool IsForeignWindowsUserTemp(string configured, string windowsTemp)
    {
        // Paths inside this user's own temp folder are never foreign.
        if (IsSameOrChild(configured, windowsTemp)) return false;
        var normalized = configured.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);
        // For example, C:\Users\other\AppData\Local\Temp\x is foreign when this user's temp is
        // C:\Users\me\AppData\Local\Temp.
        return normalized.Contains($"{Path.DirectorySeparatorChar}Users{Path.DirectorySeparatorChar}", StringComparison.OrdinalIgnoreCase) &&
            normalized.Contains($"{Path.DirectorySeparatorChar}AppData{Path.DirectorySeparatorChar}Local{Path.DirectorySeparatorChar}Temp", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsSameOrChild(string candidate, string parent)
    {
        var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(candidate));
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(parent));
        // Adding the separator stops "C:\Temp2" from counting as a child of "C:\Temp".
        return full.Equals(root, StringComparison.OrdinalIgnoreCase) || full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    private static bool PathEquals(string? left, string right)
    {
        // A blank setting never matches, so it always gets replaced.
        if (string.IsNullOrWhiteSpace(left)) return false;
        try { return Path.TrimEndingDirectorySeparator(Path.GetFullPath(left)).Equals(Path.TrimEndingDirectorySeparator(Path.GetFullPath(right)), StringComparison.OrdinalIgnoreCase); }
        catch { return false; }
    }
}

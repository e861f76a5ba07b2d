using System.Text.Json;

namespace Image2PDFPro.Core.Licensing;

/// <summary>
/// The saved licence state, one JSON file beside the other licensing stores.
/// </summary>
public sealed class LicenseCacheService
{
    private readonly string _path;

    public LicenseCacheService(string? root = null)
    {
        root ??= Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Image2PDF Pro", "Licensing");
        Directory.CreateDirectory(root);
        _path = Path.Combine(root, "license.json");
    }

    /// <summary>
    /// A missing, unreadable or malformed file gives null.
    /// </summary>
    public LicenseCacheRecord? Load()
    {
        try { return File.Exists(_path) ? JsonSerializer.Deserialize<LicenseCacheRecord>(File.ReadAllText(_path)) : null; }
        catch { return null; }
    }

    /// <summary>
    /// Writes to a temp file and then moves it over the target, so readers never see a half-written
    /// record.
    /// </summary>
    public void Save(LicenseCacheRecord record)
    {
        File.WriteAllText(_path + ".tmp", JsonSerializer.Serialize(record));
        File.Move(_path + ".tmp", _path, overwrite: true);
    }

    public void Clear()
    {
        if (File.Exists(_path)) File.Delete(_path);
    }
}

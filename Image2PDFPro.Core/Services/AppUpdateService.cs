/*
 * Decides when an update check is due, downloads and validates the release manifest, and keeps the
 * times of the last attempt and last success in a JSON state file under local application data.
 * IsDue works on the state that Load returns, and Save writes it back. FetchAsync hands the
 * downloaded text to ParseRelease, so a version only comes back after its manifest checks have
 * passed. Load and Save swallow every error, so bookkeeping problems never stop the caller.
 */
using System.Net.Http.Headers;
using System.Text.Json;

namespace Image2PDFPro.Core.Services;

public static class AppUpdateService
{
    public const string ManifestUrl = "https://updates.example/upscalex/updates.json";
    public const string DownloadPage = "https://updates.example/upscalex#download";
    private static readonly string StatePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "UpscaleX",
        "update-check.json");

    public static string DisplayVersion(Version version) =>
        version is { Major: >= 3, Build: 0, Revision: <= 0 } ? version.ToString(2) : version.ToString(3);

    /// <summary>
    /// A check is not due while the last success is under 15 days old and not in the future.
    /// Otherwise it is due unless an attempt fell within the past day. Example: a success 20 days
    /// ago and an attempt 3 hours ago gives false. Any timestamp later than now counts as stale.
    /// </summary>
    public static bool IsDue(UpdateCheckState state, DateTimeOffset now) =>
        state.Success is { } success && success <= now && now - success < TimeSpan.FromDays(15)
            ? false
            : state.Attempt is not { } attempt || attempt > now || now - attempt >= TimeSpan.FromDays(1);

    public static Version ParseRelease(string json)
    {
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        // A missing property, or one of the wrong JSON kind, throws from GetProperty or the getter
        // before this InvalidDataException can be reached.
        if (root.GetProperty("schemaVersion").GetInt32() != 1 ||
            root.GetProperty("product").GetString() != "upscalex" ||
            root.GetProperty("channel").GetString() != "public")
        {
            throw new InvalidDataException("Invalid update manifest.");
        }
        if (!Version.TryParse(root.GetProperty("version").GetString(), out var version) ||
            version.Build < 0 || version.Major < 1)
        {
            throw new InvalidDataException("Invalid release version.");
        }
        return new Version(version.Major, version.Minor, version.Build, Math.Max(0, version.Revision));
    }

    public static UpdateCheckState Load()
    {
        // Any read or deserialize failure, including a missing file, yields a fresh state.
        try { return JsonSerializer.Deserialize<UpdateCheckState>(File.ReadAllText(StatePath)) ?? new(); }
        catch { return new(); }
    }

    public static void Save(UpdateCheckState state)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(StatePath)!);
            File.WriteAllText(StatePath, JsonSerializer.Serialize(state));
        }
        catch
        {
            // Non-fatal check-state bookkeeping.
        }
    }

    public static async Task<Version> FetchAsync(CancellationToken token)
    {
        // Redirects are not followed, so a redirect arrives as a non-success status and
        // GetStringAsync throws. The 8-second timeout and the 32 KiB response cap also end the
        // fetch with an exception.
        using var handler = new HttpClientHandler { AllowAutoRedirect = false };
        using var http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(8), MaxResponseContentBufferSize = 32 * 1024 };
        http.DefaultRequestHeaders.CacheControl = new CacheControlHeaderValue { NoCache = true };
        return ParseRelease(await http.GetStringAsync(ManifestUrl, token));
    }
}

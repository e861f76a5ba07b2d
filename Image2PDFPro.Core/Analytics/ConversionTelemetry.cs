/*
 * Records a fixed set of one-off lifecycle events, but only after the user has opted in, and keeps
 * their state in a small JSON file. The semaphore makes SetConsentAsync and RecordAsync take
 * turns, so each load-change-save of that file runs on its own. RecordAsync queues an event once
 * and saves the queue before any network call. It then gets an ID token from TokenAsync, posts
 * each queued event and moves it to Sent when the post succeeds. Every error is swallowed, so
 * events that were not sent stay queued for a later call.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Image2PDFPro.Core.Licensing;

namespace Image2PDFPro.Core.Analytics;

/// <summary>Consent-gated aggregate events. No email/device/IP/file/path data.</summary>
public sealed class ConversionTelemetry : IDisposable
{
    /// <summary>
    /// Stamped as the version of each newly queued event, and the default Version of Item.
    /// </summary>
    public const string Release = "3.13.0";
    private readonly LicensingOptions _options;
    private readonly string _file;
    private readonly HttpClient _http;
    /// <summary>
    /// One permit, so only one caller at a time reads and rewrites the state file.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public ConversionTelemetry(LicensingOptions options, string? root = null, HttpMessageHandler? handler = null)
    {
        _options = options;
        _file = Path.Combine(root ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SyneRio", "UpscaleX"), "optional-analytics.json");
        _http = handler is null ? new() : new(handler);
        _http.Timeout = TimeSpan.FromSeconds(8);
    }

    /// <summary>
    /// Reads the file on every access, so a missing, corrupt or unreadable file counts as no
    /// consent.
    /// </summary>
    public bool Enabled { get { try { return Load().Consent; } catch { return false; } } }
    public async Task SetConsentAsync(bool enabled)
    {
        await _gate.WaitAsync();
        // Turning consent off drops queued events but keeps Sent and the stored refresh token; any
        // file error is ignored.
        try { var state = Load(); state.Consent = enabled; if (!enabled) state.Pending.Clear(); Save(state); }
        catch {}
        finally { _gate.Release(); }
    }

    public async Task RecordAsync(string name, string mode = "none")
    {
        // Unknown names or modes return quietly before taking the gate, so nothing is stored for
        // them.
        if (name is not ("successful_install" or "first_open" or "login_success" or "trial_activated") || mode is not ("none" or "guest" or "account")) return;
        await _gate.WaitAsync();
        try
        {
            var state = Load();
            if (!state.Consent) return;
            // An event is queued at most once: "first_open" already in Sent or Pending is not
            // added again. Saving before the network step keeps the queue if sending fails.
            if (!state.Sent.Contains(name) && !state.Pending.ContainsKey(name)) state.Pending[name] = new() { Mode = mode, Version = Release };
            Save(state);
            // With no API key configured, events stay queued and nothing is sent.
            if (state.Pending.Count == 0 || string.IsNullOrWhiteSpace(_options.FirebaseApiKey)) return;
            var token = await TokenAsync(state);
            foreach (var pair in state.Pending.ToArray())
            {
                using var request = new HttpRequestMessage(HttpMethod.Post, "https://asia-south1-" + _options.FirebaseProjectId + ".cloudfunctions.net/conversionEvent");
                request.Headers.Add("X-Upscale-Analytics-Token", token); request.Content = JsonContent.Create(new { name = pair.Key, version = pair.Value.Version, mode = pair.Value.Mode, consent = true });
                // The first non-success status stops the loop, leaving that event and any later
                // ones pending for the next call.
                using var response = await _http.SendAsync(request); if (!response.IsSuccessStatusCode) return;
                // Saving after each success keeps a later failure from sending this event again.
                state.Pending.Remove(pair.Key); state.Sent.Add(pair.Key); Save(state);
            }
        }
        catch {}
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Returns an ID token, refreshing the stored refresh token if there is one, otherwise signing
    /// up a new anonymous account and storing its refresh token.
    /// </summary>
    private async Task<string> TokenAsync(State state)
    {
        if (!string.IsNullOrEmpty(state.Refresh))
        {
            // The token is decrypted with the current user's DPAPI scope; if it can't be
            // decrypted, the exception ends RecordAsync's attempt.
            var token = Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(state.Refresh), null, DataProtectionScope.CurrentUser));
            using var refreshResponse = await _http.PostAsync("https://securetoken.googleapis.com/v1/token?key=" + Uri.EscapeDataString(_options.FirebaseApiKey), new FormUrlEncodedContent(new Dictionary<string, string> { ["grant_type"] = "refresh_token", ["refresh_token"] = token }));
            // A rejected refresh token is dropped, so the next call creates a new anonymous account.
            if (refreshResponse.StatusCode is HttpStatusCode.BadRequest or HttpStatusCode.Unauthorized) { state.Refresh = null; Save(state); }
            // Any other failure throws here, and so does a rejected token after it is cleared, so
            // that call sends nothing.
            refreshResponse.EnsureSuccessStatusCode(); using var refreshDoc = JsonDocument.Parse(await refreshResponse.Content.ReadAsStringAsync()); return refreshDoc.RootElement.GetProperty("id_token").GetString()!;
        }
        using var response = await _http.PostAsJsonAsync("https://identitytoolkit.googleapis.com/v1/accounts:signUp?key=" + Uri.EscapeDataString(_options.FirebaseApiKey), new { returnSecureToken = true });
        response.EnsureSuccessStatusCode(); using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
        // The refresh token is stored encrypted and saved before the ID token is returned.
        state.Refresh = Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(doc.RootElement.GetProperty("refreshToken").GetString()!), null, DataProtectionScope.CurrentUser)); Save(state);
        return doc.RootElement.GetProperty("idToken").GetString()!;
    }
    /// <summary>
    /// A missing file or a JSON null gives default state, while malformed JSON throws to the
    /// caller.
    /// </summary>
    private State Load() => File.Exists(_file) ? JsonSerializer.Deserialize<State>(File.ReadAllText(_file)) ?? new() : new();
    /// <summary>
    /// Writing to a .tmp file and then moving it over the target keeps a crash from leaving a
    /// half-written state file.
    /// </summary>
    private void Save(State state) { Directory.CreateDirectory(Path.GetDirectoryName(_file)!); File.WriteAllText(_file + ".tmp", JsonSerializer.Serialize(state)); File.Move(_file + ".tmp", _file, true); }
    public void Dispose() => _http.Dispose();
    public sealed class State { public bool Consent { get; set; } public string? Refresh { get; set; } public HashSet<string> Sent { get; set; } = new(); public Dictionary<string, Item> Pending { get; set; } = new(); }
    public sealed class Item { public string Mode { get; set; } = "none"; public string Version { get; set; } = Release; }
}

using System.Net.Http.Json;
using System.Text.Json;

namespace Image2PDFPro.Core.Licensing;

/// <summary>
/// The "Server" backend: JSON over HTTP to LicensingOptions.LicenseServerUrl. A non-success status
/// throws HttpRequestException carrying the status code.
/// </summary>
public sealed class LicenseApiClient : IDisposable
{
    /// <summary>
    /// Web defaults write camelCase names and read them case-insensitively, so Body's members go
    /// out as "email", "deviceId" and so on.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _http;

    public LicenseApiClient(LicensingOptions options, HttpMessageHandler? handler = null)
    {
        if (!Uri.TryCreate(options.LicenseServerUrl.Trim().TrimEnd('/') + "/", UriKind.Absolute, out var address))
            throw new InvalidOperationException("The licensing server is not configured.");
        // HttpClient disposes the handler it is given, so Dispose also releases a supplied
        // handler.
        _http = handler is null ? new HttpClient() : new HttpClient(handler);
        _http.BaseAddress = address;
        // Held between 3 and 30 seconds, as the Firebase client does.
        _http.Timeout = TimeSpan.FromSeconds(Math.Clamp(options.RequestTimeoutSeconds, 3, 30));
    }

    public Task<ActivationResponse> CheckStatusAsync(string email, DeviceIdentity device, CancellationToken token = default)
        => PostAsync<ActivationResponse>("v1/license/status", Body(email, device), token);

    public Task<ActivationResponse> RequestActivationAsync(string email, DeviceIdentity device, CancellationToken token = default)
        => PostAsync<ActivationResponse>("v1/license/request", Body(email, device), token);

    /// <summary>
    /// Submitting the trial form is the customer's choice to send these details.
    /// </summary>
    public Task<ActivationResponse> RegisterTrialAsync(TrialRegistration registration, DeviceIdentity device, CancellationToken token = default)
        => PostAsync<ActivationResponse>("v1/license/trial", new TrialRegistrationRequest(registration.FullName, registration.BusinessName,
            registration.Email, registration.ContactNumber, true, device.DeviceId, device.DeviceName, device.OperatingSystem,
            device.AppVersion, device.TrialDeviceId), token);

    public async Task LogoutAsync(string email, DeviceIdentity device, CancellationToken token = default)
    {
        // Only the status matters here; any response body is ignored.
        using var response = await _http.PostAsJsonAsync("v1/license/logout", Body(email, device), JsonOptions, token).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
    }

    public async Task<ServerIdentityResponse> GetServerIdentityAsync(CancellationToken token = default)
    {
        using var response = await _http.GetAsync("v1/server/identity", token).ConfigureAwait(false);
        return await ReadAsync<ServerIdentityResponse>(response, token).ConfigureAwait(false);
    }

    private async Task<T> PostAsync<T>(string path, object body, CancellationToken token)
    {
        using var response = await _http.PostAsJsonAsync(path, body, JsonOptions, token).ConfigureAwait(false);
        return await ReadAsync<T>(response, token).ConfigureAwait(false);
    }

    private static async Task<T> ReadAsync<T>(HttpResponseMessage response, CancellationToken token)
    {
        // EnsureSuccessStatusCode sets StatusCode on the HttpRequestException it throws.
        response.EnsureSuccessStatusCode();
        // A JSON null body becomes InvalidOperationException rather than a null result.
        return await response.Content.ReadFromJsonAsync<T>(JsonOptions, token).ConfigureAwait(false)
            ?? throw new InvalidOperationException("The licensing server returned an empty response.");
    }

    private static object Body(string email, DeviceIdentity device)
        => new { email, device.DeviceId, device.DeviceName, device.OperatingSystem, device.AppVersion, device.TrialDeviceId };

    public void Dispose() => _http.Dispose();
}

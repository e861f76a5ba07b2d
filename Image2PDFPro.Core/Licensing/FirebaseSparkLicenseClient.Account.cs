using System.Net;
using System.Text.Json;

namespace Image2PDFPro.Core.Licensing;

public sealed partial class FirebaseSparkLicenseClient
{
    /// <summary>
    /// The login form of the request: the request is sent as usual, and when startTrial is set and
    /// the device may still start a trial, the one-time trial is started for it, keeping the
    /// existing account profile.
    /// </summary>
    public async Task<ActivationResponse> RequestActivationAsync(string email, DeviceIdentity device, CancellationToken token, bool startTrial, string? name)
    {
        var response = await RequestActivationAsync(email, device, null, token).ConfigureAwait(false);
        if (!startTrial || !response.CanStartTrial)
            return response;
        var registration = new TrialRegistration(name ?? response.CustomerName ?? string.Empty, response.CompanyName ?? string.Empty,
            email, response.ContactNumber ?? string.Empty, PreserveExistingProfile: true);
        return await RegisterTrialAsync(registration, device, token).ConfigureAwait(false);
    }

    /// <summary>
    /// ParseDevice's answer for the device document, completed from the account (customer) document
    /// it names where the device lacks a value. An account that is Blocked or Suspended blocks the
    /// device, as AccountStatus does in ParseDevice. A missing account document leaves the device's
    /// answer as it is; any other failed read throws.
    /// </summary>
    private async Task<ActivationResponse> ReadAccountProfileAsync(string deviceJson, string idToken, CancellationToken token)
    {
        var profile = ParseDevice(deviceJson);
        using var device = JsonDocument.Parse(deviceJson);
        var customerId = ReadString(device.RootElement.GetProperty("fields"), "CustomerId");
        if (string.IsNullOrWhiteSpace(customerId))
            return profile;
        using var response = await GetDocumentAsync("customers", customerId, idToken, token).ConfigureAwait(false);
        if (response.StatusCode == HttpStatusCode.NotFound)
            return profile;
        await EnsureSuccessAsync(response, "Account profile could not be read", token).ConfigureAwait(false);
        using var account = JsonDocument.Parse(await response.Content.ReadAsStringAsync(token).ConfigureAwait(false));
        var fields = account.RootElement.GetProperty("fields");
        string? Fill(string? own, params string[] names) => string.IsNullOrWhiteSpace(own)
            ? names.Select(name => ReadString(fields, name)).FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))
            : own;
        profile.CustomerName = Fill(profile.CustomerName, "FullName", "CustomerName");
        profile.CompanyName = Fill(profile.CompanyName, "BusinessName", "CompanyName");
        profile.ContactNumber = Fill(profile.ContactNumber, "ContactNumber");
        profile.PlanTier = Fill(profile.PlanTier, "PlanTier");
        profile.AccountComputers = Fill(profile.AccountComputers, "AccountComputers");
        if (ReadString(fields, "Status") is "Blocked" or "Suspended")
        {
            profile.Status = "Blocked";
            profile.CanStartTrial = false;
            profile.Message = "This computer has been blocked by Contoso Labs. Please contact support@contoso-labs.example.";
        }
        return profile;
    }
}

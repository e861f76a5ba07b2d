using System.Text.Json;
using Image2PDFPro.Core.Licensing;

namespace Image2PDFPro.Core.Tests.Licensing;

public sealed class LicenseApiClientTests
{
    private static readonly DeviceIdentity Device = new("device-1", "PC-1", "Linux", "1.0.0", "trial-1");
    /// <summary>
    /// The trailing slash must not double up in the joined request URIs.
    /// </summary>
    private static readonly LicensingOptions Options = new() { LicenseServerUrl = "https://licensing.test/" };

    [Fact]
    public async Task Sends_json_to_the_configured_server_and_reads_its_answers()
    {
        // The identity path gets key data, and every other path gets the same Rejected status.
        var handler = new LicensingStubHandler((request, _) => request.RequestUri!.AbsolutePath == "/v1/server/identity"
            ? LicensingStubHandler.Json("""{"publicKeyPem":"PEM","fingerprint":"abc"}""")
            : LicensingStubHandler.Json("""{"status":"Rejected","licenseType":"Trial","message":"Refused."}"""));
        using var client = new LicenseApiClient(Options, handler);

        var status = await client.CheckStatusAsync("user@example.com", Device);
        await client.RequestActivationAsync("user@example.com", Device);
        await client.RegisterTrialAsync(new TrialRegistration("Ann Lee", "Lee Ltd", "user@example.com", "5551234"), Device);
        await client.LogoutAsync("user@example.com", Device);
        var identity = await client.GetServerIdentityAsync();

        Assert.Equal(("Rejected", "Trial", "Refused."), (status.Status, status.LicenseType, status.Message));
        Assert.Equal(("PEM", "abc"), (identity.PublicKeyPem, identity.Fingerprint));
        // The order and verbs are fixed: four POSTs in call order, then a GET.
        Assert.Equal(
            ["POST https://licensing.test/v1/license/status", "POST https://licensing.test/v1/license/request",
             "POST https://licensing.test/v1/license/trial", "POST https://licensing.test/v1/license/logout",
             "GET https://licensing.test/v1/server/identity"],
            handler.Requests.Select(r => $"{r.Method} {r.Uri}"));
        using var statusBody = JsonDocument.Parse(handler.Requests[0].Body);
        Assert.Equal("user@example.com", statusBody.RootElement.GetProperty("email").GetString());
        // trialDeviceId in the body comes from the last field of DeviceIdentity.
        Assert.Equal("trial-1", statusBody.RootElement.GetProperty("trialDeviceId").GetString());
        // Web defaults match the camelCase property names in the request body.
        var trial = JsonSerializer.Deserialize<TrialRegistrationRequest>(handler.Requests[2].Body, new JsonSerializerOptions(JsonSerializerDefaults.Web))!;
        Assert.Equal(("Ann Lee", "Lee Ltd", "5551234", "device-1", "trial-1"),
            (trial.FullName, trial.BusinessName, trial.ContactNumber, trial.DeviceId, trial.TrialDeviceId));
    }
}

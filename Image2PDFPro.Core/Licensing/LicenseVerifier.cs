/*
 * Reads a billing response into plain properties and derives from them whether a paid or test
 * license is current, whether a cancellation may be asked for, and whether a checkout URL matches
 * an accepted host and shape. DeviceIdentityService builds a device fingerprint by SHA-256 hashing
 * a per-installation GUID kept in a local JSON file, the registry machine GUID and the current
 * Windows user. It also builds a separate trial fingerprint from the machine GUID alone.
 * EmailVerificationRequiredException carries the address that still needs confirming.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Reflection;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;

namespace Image2PDFPro.Core.Licensing;

public sealed class BillingResponse
{
    public string? CheckoutUrl { get; set; }
    public string? Mode { get; set; }
    public string? State { get; set; }
    public string? Tier { get; set; }
    public DateTimeOffset? PaidUntil { get; set; }
    public bool RequiresReview { get; set; }
    public bool CancelRequested { get; set; }
    /// <summary>
    /// The `is a or b` pattern applies to State alone, so this is true only when no cancellation
    /// was requested and State equals one of the listed values; a null or unlisted State gives
    /// false.
    /// </summary>
    public bool CanRequestCancellation =>
        !CancelRequested && State is "created" or "authenticated" or "active" or "pending" or "halted" or "paused";
    public string? QuoteId { get; set; }
    public int AmountPaise { get; set; }
    public int NextAmountPaise { get; set; }
    public DateTimeOffset? RenewalAt { get; set; }
    /// <summary>
    /// PaidUntil is nullable, so a null PaidUntil makes the comparison false and the whole check
    /// false, just as an expired date does.
    /// </summary>
    public bool CanCheckPaidLicense => Mode == "live" && !RequiresReview && PaidUntil > DateTimeOffset.UtcNow;
    /// <summary>
    /// For a plain purchase only CanCheckPaidLicense counts; a premium upgrade also needs State
    /// "complete" and Tier "premium".
    /// </summary>
    public bool CanCompleteCheckout(bool premiumUpgrade) =>
        CanCheckPaidLicense && (!premiumUpgrade || (State == "complete" && Tier == "premium"));

    public bool IsVerifiedTestPayment => Mode == "test" && !RequiresReview && PaidUntil > DateTimeOffset.UtcNow;

    public static bool IsTrustedCheckout(string value) =>
        Uri.TryCreate(value, UriKind.Absolute, out var uri) &&
        uri.Scheme == "https" &&
        uri.IsDefaultPort &&
        string.IsNullOrEmpty(uri.UserInfo) &&
        (uri.Host is "rzp.io" or "razorpay.com" ||
            (uri.Host == "billing-functions.example" &&
                uri.AbsolutePath == "/billing/checkout" &&
                string.IsNullOrEmpty(uri.Query)));
    public List<BillingDevice> Devices { get; set; } = [];
    public string Message { get; set; } = string.Empty;
}

public sealed class BillingDevice
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>
    /// Shows at most the first eight characters of Id; a shorter Id such as "abc" is shown whole,
    /// giving "Name (abc)".
    /// </summary>
    public override string ToString() => $"{Name} ({Id[..Math.Min(8, Id.Length)]})";
}

public sealed class DeviceIdentityService
{
    private readonly string _identityPath;

    public DeviceIdentityService(string? root = null)
    {
        root ??= Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Image2PDF Pro", "Licensing");
        // Runs for a supplied root too, so device.json can later be written without a
        // missing-folder error.
        Directory.CreateDirectory(root);
        _identityPath = Path.Combine(root, "device.json");
    }

    /// <summary>
    /// Changing any one of installation id, machine GUID or user changes the fingerprint. Deleting
    /// device.json changes it while leaving the trial fingerprint alone, and the trial fingerprint
    /// is empty when the machine GUID could not be read.
    /// </summary>
    public DeviceIdentity Get()
    {
        var installationId = LoadOrCreateInstallationId();
        var machineGuid = ReadMachineGuid();
        // Uses the user's SID, falling back to the account name when there is no SID.
        var windowsUser = WindowsIdentity.GetCurrent().User?.Value ?? Environment.UserName;
        var material = $"Image2PDFPro|{installationId}|{machineGuid}|{windowsUser}";
        var fingerprint = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(material))).ToLowerInvariant();
        var trialMaterial = "Image2PDFPro-Trial-v1|" + machineGuid;
        var trialFingerprint = machineGuid == "unknown-machine"
            ? string.Empty
            : Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(trialMaterial))).ToLowerInvariant();
        // Three version parts, such as "1.2.3", or "unknown" when there is no entry assembly.
        var version = Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "unknown";
        return new DeviceIdentity(fingerprint, Environment.MachineName, Environment.OSVersion.VersionString, version, trialFingerprint);
    }

    private string LoadOrCreateInstallationId()
    {
        // Any read or parse failure, including corrupt JSON or a non-GUID value, is swallowed and
        // leads to a new id that replaces the file, which changes the device fingerprint.
        try
        {
            if (File.Exists(_identityPath))
            {
                var stored = JsonSerializer.Deserialize<StoredIdentity>(File.ReadAllText(_identityPath));
                if (Guid.TryParse(stored?.InstallationId, out var existing))
                {
                    return stored!.InstallationId;
                }
            }
        }
        catch
        {
        }

        var generated = Guid.NewGuid().ToString("D");
        // The new id is written to a temporary file first and then moved over device.json, so the
        // stored file is swapped whole rather than written in place. Failures here are not caught.
        var temp = _identityPath + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(new StoredIdentity { InstallationId = generated }));
        File.Move(temp, _identityPath, overwrite: true);
        return generated;
    }

    private static string ReadMachineGuid()
    {
        try
        {
            // A missing key or value, or an exception such as denied access, all give
            // "unknown-machine".
            return Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", null)?.ToString() ?? "unknown-machine";
        }
        catch
        {
            return "unknown-machine";
        }
    }

    private sealed class StoredIdentity
    {
        public string InstallationId { get; set; } = string.Empty;
    }
}

public sealed class EmailVerificationRequiredException(string email) : InvalidOperationException("Please confirm your email from your inbox before starting software sign-in.")
{
    public string Email { get; } = email;
}

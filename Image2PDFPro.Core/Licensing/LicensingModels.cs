/*
 * Defines the data passed between the licensing client and its server and kept in a local cache,
 * plus a check for the access-request form and an email normalizer. AccessRegistration.Validate
 * uses EmailAddress.TryNormalize for its email step, so both share one idea of a valid address.
 * Most types are plain property bags whose defaults apply when a field is missing: a Pending
 * status, a Paid license type, schema 1 or the "all" feature.
 */
using System.Net.Mail;
using System.Text.Json.Serialization;

namespace Image2PDFPro.Core.Licensing;

public sealed record TrialRegistrationRequest(
    string FullName,
    string BusinessName,
    string Email,
    string ContactNumber,
    bool ConsentToSendDetails,
    string DeviceId,
    string DeviceName,
    string OperatingSystem,
    string AppVersion,
    string TrialDeviceId)
{
}

public sealed record DeviceIdentity(string DeviceId, string DeviceName, string OperatingSystem, string AppVersion, string TrialDeviceId);

public sealed record TrialRegistration(string FullName, string BusinessName, string Email, string ContactNumber, bool PreserveExistingProfile = false);

public sealed record AccessRegistration(string FullName, string BusinessName, string Email, string ContactNumber, int RequestedPlanMonths)
{
    /// <summary>
    /// The first problem in form order, or null: name, email, contact (blank or 7 to 15 digits) and
    /// a plan of 1 to 12 months.
    /// </summary>
    public string? Validate() =>
        string.IsNullOrWhiteSpace(FullName) || FullName.Trim().Length < 2 ? "Enter your name." :
        !EmailAddress.TryNormalize(Email, out _) ? "Enter a valid email address, such as Gmail, Yahoo, Outlook, or your business email." :
        (ContactNumber ?? string.Empty).Count(char.IsDigit) is > 0 and (< 7 or > 15) ? "Enter a valid contact number." :
        RequestedPlanMonths is < 1 or > 12 ? "Choose a plan." : null;
}

/// <summary>
/// Status and LicenseType start as "Pending" and "Paid", so a reply that leaves them out reads as a
/// pending paid license.
/// </summary>
public sealed class ActivationResponse
{
    public bool IsGuestTrial { get; set; }
    public string Status { get; set; } = "Pending";
    public string LicenseType { get; set; } = "Paid";
    public string Message { get; set; } = string.Empty;
    public string? PlanTier { get; set; }
    public bool CanStartTrial { get; set; }
    public string? AccountComputers { get; set; }
    public string? CustomerName { get; set; }
    public string? CompanyName { get; set; }
    public string? ContactNumber { get; set; }
    public DateTimeOffset? ActivatedUtc { get; set; }
    public string? LeaseToken { get; set; }
    public DateTimeOffset? LeaseExpiresUtc { get; set; }
    public DateTimeOffset? CheckAfterUtc { get; set; }
    public string? RequestId { get; set; }
}

public sealed class ServerIdentityResponse
{
    public string PublicKeyPem { get; set; } = string.Empty;
    public string Fingerprint { get; set; } = string.Empty;
}

public sealed class LicenseLeasePayload
{
    public int Schema { get; set; } = 1;
    public string LicenseId { get; set; } = string.Empty;
    public string CustomerId { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string DeviceId { get; set; } = string.Empty;
    public DateTimeOffset IssuedAtUtc { get; set; }
    public DateTimeOffset ExpiresAtUtc { get; set; }
    public DateTimeOffset CheckAfterUtc { get; set; }
    public string[] Features { get; set; } = ["all"];
}

public sealed class LicenseCacheRecord
{
    public bool IsGuestTrial { get; set; }
    public string Email { get; set; } = string.Empty;
    public string DeviceId { get; set; } = string.Empty;
    public string Status { get; set; } = "Pending";
    public string LicenseType { get; set; } = "Paid";
    public string? PlanTier { get; set; }
    public string? AccountComputers { get; set; }
    public string? LeaseToken { get; set; }
    public string? PublicKeyPem { get; set; }
    public string? CustomerName { get; set; }
    public string? CompanyName { get; set; }
    public string? ContactNumber { get; set; }
    public DateTimeOffset? ActivatedUtc { get; set; }
    public string? ServerKeyFingerprint { get; set; }
    public DateTimeOffset LastCheckedUtc { get; set; }
    public DateTimeOffset? AccessExpiresUtc { get; set; }
    public DateTimeOffset? LeaseIssuedUtc { get; set; }
    public DateTimeOffset? NextVerificationUtc { get; set; }
    public DateTimeOffset? LastObservedUtc { get; set; }
    public int PaidOfflinePolicyVersion { get; set; }
    public DateTimeOffset? LastVerificationAttemptUtc { get; set; }
    public string Backend { get; set; } = "Server";
}

/// <summary>
/// Every field after Message is optional, so a decision can be built from just a kind and a
/// message.
/// </summary>
public sealed record LicenseDecision(
    LicenseDecisionKind Kind,
    string Message,
    string? Email = null,
    DateTimeOffset? LeaseExpiresUtc = null,
    bool IsOffline = false,
    bool IsTrial = false,
    DateTimeOffset? VerificationDeadlineUtc = null)
{
    /// <summary>
    /// Left out of serialized output; after reading, it is worked out again from Kind.
    /// </summary>
    [JsonIgnore]
    public bool IsAllowed => Kind == LicenseDecisionKind.Allowed;
}

public static class EmailAddress
{
    /// <summary>
    /// Throws ArgumentException naming the value parameter whenever TryNormalize rejects the input.
    /// </summary>
    public static string Normalize(string value) =>
        TryNormalize(value, out var normalized) ? normalized : throw new ArgumentException("Enter a valid email address.", nameof(value));

    public static bool TryNormalize(string? value, out string normalized)
    {
        normalized = string.Empty;
        string candidate = value?.Trim().ToLowerInvariant() ?? string.Empty;
        // Caps the whole address at 254 characters and rejects any slash before parsing begins.
        if (string.IsNullOrWhiteSpace(candidate) || candidate.Length > 254 || candidate.Contains('/')) return false;
        try
        {
            MailAddress address = new(candidate);
            if (!string.Equals(address.Address, candidate, StringComparison.OrdinalIgnoreCase)) return false;
            int at = candidate.LastIndexOf('@');
            // Rejects an empty local part (at 0), an empty domain (at the end) and a local part
            // longer than 64 characters.
            if (at <= 0 || at >= candidate.Length - 1 || at > 64) return false;
            string domain = candidate[(at + 1)..];
            // Converts an internationalized domain to its ASCII form; invalid labels throw
            // ArgumentException, which is caught below.
            string ascii = new System.Globalization.IdnMapping().GetAscii(domain);
            if (!ascii.Contains('.') || Uri.CheckHostName(ascii) != UriHostNameType.Dns) return false;
            normalized = domain == "googlemail.com" ? candidate[..(at + 1)] + "gmail.com" : candidate;
            return true;
        }
        catch (Exception ex) when (ex is FormatException or ArgumentException)
        {
            // Only parse and IDN failures become false; any other exception still propagates.
            return false;
        }
    }
}

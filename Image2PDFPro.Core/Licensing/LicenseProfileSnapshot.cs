/*
 * Immutable license profile for display. CanUpgrade holds only for a standard plan whose status is
 * Approved or TEST Active and whose expiry is set and still ahead.
 */
namespace Image2PDFPro.Core.Licensing;
public sealed record LicenseProfileSnapshot(
    string? CustomerName,
    string? CompanyName,
    string? ContactNumber,
    string? Email,
    string DeviceName,
    string DeviceId,
    string Status,
    string LicenseType,
    DateTimeOffset? ActivatedUtc,
    DateTimeOffset? ExpiresUtc,
    DateTimeOffset? LastVerifiedUtc,
    string? AccountComputers = null,
    string? PlanTier = null,
    bool IsTest = false)
{
    public bool CanUpgrade => PlanTier == "standard" &&
        Status is "Approved" or "TEST Active" && ExpiresUtc > DateTimeOffset.UtcNow;
}

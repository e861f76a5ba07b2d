/*
 * Builds a display profile by merging the cached license record with the device identity. When a
 * test session is passed, the session supplies email, status, tier, expiry and device limit text.
 * Cached name, company and contact are kept only if the cached email matches the session email,
 * ignoring case. Without a session, the cache alone drives the snapshot.
 */
namespace Image2PDFPro.Core.Licensing;
public sealed class LicenseProfileService
{
    private readonly LicenseCacheService _cache;
    private readonly DeviceIdentityService _identity;
    public LicenseProfileService(string? localRoot = null) { _cache = new(localRoot); _identity = new(localRoot); }
    public LicenseProfileSnapshot Load(TestPlanSession? session = null)
    {
        var device = _identity.Get(); var cached = _cache.Load();
        if (session is not null)
        {
            var same = string.Equals(cached?.Email, session.Email, StringComparison.OrdinalIgnoreCase);
            return new(same ? cached?.CustomerName : null, same ? cached?.CompanyName : null,
                same ? cached?.ContactNumber : null, session.Email, device.DeviceName, device.DeviceId,
                session.Active ? "TEST Active" : "TEST Session Expired", "TEST subscription",
                session.SessionUntil.AddHours(-1), session.PaidUntil, session.SessionUntil.AddHours(-1),
                "TEST mode • " + (session.Tier == "premium" ? "2 PCs allowed" : "1 PC allowed") +
                    " • PC list is not live presence.", session.Tier, true);
        }
        // A record whose LastCheckedUtc has zero ticks counts as never verified. Its verified
        // time, and the activation fallback, stay null.
        var verified = cached is { LastCheckedUtc.UtcTicks: > 0 } ? (DateTimeOffset?)cached.LastCheckedUtc : null;
        return new(cached?.CustomerName, cached?.CompanyName, cached?.ContactNumber, cached?.Email,
            device.DeviceName, device.DeviceId, cached?.Status, cached?.LicenseType, cached?.ActivatedUtc ?? verified, cached?.AccessExpiresUtc, verified,
            cached?.AccountComputers, cached?.PlanTier);
    }
}

/*
 * Decides when a cached paid license may be used offline and when it must be rechecked online.
 * Offline use ends at the earlier of the access expiry and 30 days after the last check. Check or
 * observation times more than five minutes ahead of now are rejected.
 */
namespace Image2PDFPro.Core.Licensing;
public static class PaidOfflinePolicy
{
    public const int Version = 1;
    public static bool Applies(LicenseCacheRecord cached) => cached.PaidOfflinePolicyVersion == Version &&
        cached.Backend == "FirebaseSpark" && cached.LicenseType == "Paid";
    public static DateTimeOffset Deadline(LicenseCacheRecord cached) =>
        cached.AccessExpiresUtc is { } access && access < cached.LastCheckedUtc.AddDays(30) ? access : cached.LastCheckedUtc.AddDays(30);
    public static bool CanUse(LicenseCacheRecord cached, string device, DateTimeOffset now) =>
        Applies(cached) && cached.Status == "Approved" && cached.DeviceId == device && cached.AccessExpiresUtc > now &&
        Deadline(cached) > now && cached.LastCheckedUtc <= now.AddMinutes(5) &&
        (cached.LastObservedUtc is not { } last || last <= now.AddMinutes(5));
    public static bool CheckDue(LicenseCacheRecord cached, DateTimeOffset now) =>
        now >= Deadline(cached) || now >= cached.LastCheckedUtc.AddDays(15) &&
        (cached.LastVerificationAttemptUtc is not { } attempt || now >= attempt.AddDays(1) ||
            attempt > now.AddMinutes(5));
}

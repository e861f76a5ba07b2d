/*
 * Gives whole days left, rounded up, for an approved trial in its final two days, else null. For
 * example, 1.2 days left gives 2.
 */
namespace Image2PDFPro.Core.Licensing;
public static class TrialReminderPolicy
{
    public static int? DaysRemaining(LicenseCacheRecord? license, DateTimeOffset now)
    {
        if (license is null || license.Status != "Approved" || license.LicenseType != "Trial" ||
            license.AccessExpiresUtc is not { } expires) return null;
        var remaining = expires - now;
        if (remaining <= TimeSpan.Zero || remaining > TimeSpan.FromDays(2)) return null;
        return (int)Math.Ceiling(remaining.TotalDays);
    }
}

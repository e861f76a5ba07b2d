using Image2PDFPro.Core.Licensing;

namespace Image2PDFPro.Core.Tests.Licensing;

public sealed class TokenTimesTests
{
    private static readonly DateTimeOffset Issued = new(2026, 1, 1, 0, 0, 0, TimeSpan.Zero);

    // Minutes from the lease's issue time; the lease runs 7 days (10080 minutes) unless stated.
    // int.MinValue stands for DateTimeOffset.MinValue, which a lease without an issue time stores.
    [Theory]
    [InlineData(0, 10080, 1000, 2000, TokenClockState.Forward)]
    [InlineData(0, 10080, null, -3, TokenClockState.Forward)]
    [InlineData(0, 10080, null, -10, TokenClockState.ClockSetBack)]
    [InlineData(0, 10080, 3000, 2000, TokenClockState.ClockSetBack)]
    [InlineData(0, 10080, null, 10080, TokenClockState.LeaseExpired)]
    [InlineData(100, 100, null, 50, TokenClockState.InvalidLease)]
    [InlineData(null, 10080, null, 50, TokenClockState.InvalidLease)]
    [InlineData(int.MinValue, 10080, null, 50, TokenClockState.Forward)]
    public void Classifies_the_clock_against_the_lease(int? issued, int? expires, int? lastObserved, int now, TokenClockState expected)
    {
        DateTimeOffset? At(int? minutes) => minutes switch
        {
            int.MinValue => DateTimeOffset.MinValue,
            { } m => Issued.AddMinutes(m),
            null => null
        };
        Assert.Equal(expected, TokenTimes.TryClassifyClock(At(issued), At(expires), At(lastObserved), Issued.AddMinutes(now)));
    }
}

public sealed class PaidOfflinePolicyTests
{
    private static readonly DateTimeOffset Now = new(2026, 6, 1, 12, 0, 0, TimeSpan.Zero);

    private static LicenseCacheRecord Record(Action<LicenseCacheRecord>? change = null)
    {
        var record = new LicenseCacheRecord
        {
            Backend = "FirebaseSpark", LicenseType = "Paid", Status = "Approved", DeviceId = "device-1",
            PaidOfflinePolicyVersion = PaidOfflinePolicy.Version, LastCheckedUtc = Now.AddDays(-1), AccessExpiresUtc = Now.AddDays(60)
        };
        change?.Invoke(record);
        return record;
    }

    [Fact]
    public void A_recently_checked_paid_licence_works_offline_until_the_earlier_deadline()
    {
        Assert.True(PaidOfflinePolicy.CanUse(Record(), "device-1", Now));
        Assert.Equal(Now.AddDays(29), PaidOfflinePolicy.Deadline(Record()));
        Assert.Equal(Now.AddDays(3), PaidOfflinePolicy.Deadline(Record(r => r.AccessExpiresUtc = Now.AddDays(3))));
    }

    [Fact]
    public void Offline_use_is_refused_for_other_devices_licences_and_clocks()
    {
        Assert.False(PaidOfflinePolicy.CanUse(Record(), "device-2", Now));
        Assert.False(PaidOfflinePolicy.CanUse(Record(r => r.LicenseType = "Trial"), "device-1", Now));
        Assert.False(PaidOfflinePolicy.CanUse(Record(r => r.Status = "Blocked"), "device-1", Now));
        Assert.False(PaidOfflinePolicy.CanUse(Record(r => r.AccessExpiresUtc = Now.AddMinutes(-1)), "device-1", Now));
        Assert.False(PaidOfflinePolicy.CanUse(Record(r => r.LastCheckedUtc = Now.AddDays(-30)), "device-1", Now));
        Assert.False(PaidOfflinePolicy.CanUse(Record(r => r.LastCheckedUtc = Now.AddMinutes(6)), "device-1", Now));
        Assert.False(PaidOfflinePolicy.CanUse(Record(r => r.LastObservedUtc = Now.AddMinutes(6)), "device-1", Now));
    }

    [Fact]
    public void A_check_is_due_after_15_days_at_most_once_a_day_and_always_at_the_deadline()
    {
        Assert.False(PaidOfflinePolicy.CheckDue(Record(), Now));
        Assert.True(PaidOfflinePolicy.CheckDue(Record(r => r.LastCheckedUtc = Now.AddDays(-16)), Now));
        Assert.False(PaidOfflinePolicy.CheckDue(Record(r => { r.LastCheckedUtc = Now.AddDays(-16); r.LastVerificationAttemptUtc = Now.AddHours(-1); }), Now));
        Assert.True(PaidOfflinePolicy.CheckDue(Record(r => { r.LastCheckedUtc = Now.AddDays(-16); r.LastVerificationAttemptUtc = Now.AddHours(1); }), Now));
        Assert.True(PaidOfflinePolicy.CheckDue(Record(r => { r.AccessExpiresUtc = Now; r.LastVerificationAttemptUtc = Now; }), Now));
    }
}

public sealed class TrialPolicyTests
{
    private static readonly DateTimeOffset Now = new(2026, 6, 1, 12, 0, 0, TimeSpan.Zero);

    [Theory]
    [InlineData("Trial", 2.0, 2)]
    [InlineData("Trial", 2.1, null)]
    [InlineData("Trial", 0, null)]
    [InlineData("Paid", 1.0, null)]
    public void Reminds_only_in_a_trials_last_two_days(string type, double daysLeft, int? expected)
    {
        var license = new LicenseCacheRecord { Status = "Approved", LicenseType = type, AccessExpiresUtc = Now.AddDays(daysLeft) };
        Assert.Equal(expected, TrialReminderPolicy.DaysRemaining(license, Now));
    }

    [Fact]
    public void Only_a_rejected_trial_with_the_used_message_prompts_a_purchase()
    {
        const string used = "This email ID or computer has already used its one-time 7-day trial. Please contact support.";
        Assert.True(TrialPurchasePromptPolicy.IsTrialUsed(new LicenseDecision(LicenseDecisionKind.Rejected, used)));
        Assert.False(TrialPurchasePromptPolicy.IsTrialUsed(new LicenseDecision(LicenseDecisionKind.Blocked, used)));
        Assert.False(TrialPurchasePromptPolicy.IsTrialUsed(new LicenseDecision(LicenseDecisionKind.Rejected, "This access request was rejected.")));
    }
}

public sealed class VerifiedSubscriptionLoginTests
{
    [Theory]
    [InlineData(LicenseDecisionKind.Blocked, true, false, "prepared")]
    [InlineData(LicenseDecisionKind.RequiresRegistration, true, false, "trial")]
    [InlineData(LicenseDecisionKind.Pending, true, true, "")]
    [InlineData(LicenseDecisionKind.Pending, false, true, "trial")]
    public async Task Applies_the_block_the_trial_or_nothing(LicenseDecisionKind prepared, bool activates, bool activationTried, string applied)
    {
        var tried = false;
        var result = "";
        await VerifiedSubscriptionLogin.RunAsync(
            () => Task.FromResult(new LicenseDecision(prepared, "prepared")),
            () => { tried = true; return Task.FromResult(activates); },
            () => Task.FromResult(new LicenseDecision(LicenseDecisionKind.Rejected, "trial")),
            decision => result += decision.Message);
        Assert.Equal((activationTried, applied), (tried, result));
    }
}

namespace Image2PDFPro.Core.Licensing;

public enum TokenClockState
{
    Forward,
    ClockSetBack,
    LeaseExpired,
    InvalidLease
}

public static class TokenTimes
{
    // The same five-minute allowance for clock drift that the other offline checks use.
    private static readonly TimeSpan Skew = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Forward only when now is not before the lease's issue time or the last observed time (beyond
    /// the allowance) and is before the lease's expiry. A lease missing either time, or issued at or
    /// after its expiry, is invalid.
    /// </summary>
    public static TokenClockState TryClassifyClock(DateTimeOffset? issued, DateTimeOffset? expires, DateTimeOffset? lastObserved, DateTimeOffset now)
    {
        if (issued is not { } from || expires is not { } until || from >= until) return TokenClockState.InvalidLease;
        if (now + Skew < from || lastObserved > now + Skew) return TokenClockState.ClockSetBack;
        return now >= until ? TokenClockState.LeaseExpired : TokenClockState.Forward;
    }
}

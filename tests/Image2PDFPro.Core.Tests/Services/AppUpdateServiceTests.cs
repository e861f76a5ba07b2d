/*
 * Pins the update logic that needs no network: parsing a release manifest into a four-part
 * Version, deciding from the last success and attempt times whether a check is due, and formatting
 * a version for display. Every IsDue case is measured against the fixed instant Now, so the
 * results do not depend on the machine's clock.
 */
using Image2PDFPro.Core.Services;

namespace Image2PDFPro.Core.Tests.Services;

public sealed class AppUpdateServiceTests
{
    /// <summary>
    /// Fixed reference instant for IsDue; the theory's day offsets are relative to it.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2026, 12, 13, 12, 0, 0, TimeSpan.Zero);

    [Fact]
    public void Parses_a_public_manifest_and_refuses_others()
    {
        Assert.Equal(new Version(3, 2, 1, 0), AppUpdateService.ParseRelease("""{"schemaVersion":1,"product":"upscalex","channel":"public","version":"3.2.1"}"""));
        // A non-public channel and a two-part version are both rejected as invalid data, while a
        // manifest lacking its fields throws KeyNotFoundException instead.
        Assert.Throws<InvalidDataException>(() => AppUpdateService.ParseRelease("""{"schemaVersion":1,"product":"upscalex","channel":"beta","version":"3.2.1"}"""));
        Assert.Throws<InvalidDataException>(() => AppUpdateService.ParseRelease("""{"schemaVersion":1,"product":"upscalex","channel":"public","version":"3.2"}"""));
        Assert.Throws<KeyNotFoundException>(() => AppUpdateService.ParseRelease("""{"schemaVersion":1}"""));
    }

    /// <summary>
    /// Traced cases: no history is due; a success 14 days back is not; a success 15 days back is
    /// due even with an attempt 2 days back; an attempt half a day back holds the check back; an
    /// attempt dated one day after Now does not.
    /// </summary>
    [Theory]
    [InlineData(null, null, true)]
    [InlineData(-14.0, null, false)]
    [InlineData(-15.0, -2.0, true)]
    [InlineData(1.0, -0.5, false)]
    [InlineData(null, 1.0, true)]
    public void A_check_is_due_unless_a_recent_success_or_attempt_holds_it_back(double? successDays, double? attemptDays, bool due)
    {
        var state = new UpdateCheckState
        {
            Success = successDays is { } s ? Now.AddDays(s) : null,
            Attempt = attemptDays is { } a ? Now.AddDays(a) : null
        };

        Assert.Equal(due, AppUpdateService.IsDue(state, Now));
    }

    [Fact]
    public void Shows_two_parts_only_from_version_3_with_a_zero_build()
    {
        Assert.Equal("3.2", AppUpdateService.DisplayVersion(new Version(3, 2, 0, 0)));
        Assert.Equal("2.1.0", AppUpdateService.DisplayVersion(new Version(2, 1, 0, 0)));
        Assert.Equal("3.2.1", AppUpdateService.DisplayVersion(new Version(3, 2, 1)));
    }
}

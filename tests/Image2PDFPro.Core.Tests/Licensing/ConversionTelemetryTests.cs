using System.Text.Json;
using Image2PDFPro.Core.Analytics;
using Image2PDFPro.Core.Licensing;

namespace Image2PDFPro.Core.Tests.Licensing;

public sealed class ConversionTelemetryTests
{
    [Fact]
    public async Task Queues_each_consented_event_once_and_drops_the_queue_when_consent_ends()
    {
        using var files = new TestFiles();
        // Every request throws, so the empty Requests check at the end proves that nothing was
        // sent.
        var handler = new LicensingStubHandler((_, _) => throw new InvalidOperationException("No event may be sent without a key."));
        using var telemetry = new ConversionTelemetry(new LicensingOptions(), files.Root, handler);
        ConversionTelemetry.State Saved() => JsonSerializer.Deserialize<ConversionTelemetry.State>(File.ReadAllText(files.Path("optional-analytics.json")))!;

        // Before consent the event is dropped, and no state file is written.
        await telemetry.RecordAsync("first_open");
        Assert.False(telemetry.Enabled);
        Assert.False(File.Exists(files.Path("optional-analytics.json")));

        await telemetry.SetConsentAsync(true);
        // Only the first first_open is queued, keeping the mode "guest"; none of the later calls
        // adds a pending entry.
        await telemetry.RecordAsync("first_open", "guest");
        await telemetry.RecordAsync("first_open", "account");
        await telemetry.RecordAsync("file_opened");
        await telemetry.RecordAsync("login_success", "everyone");
        Assert.True(telemetry.Enabled);
        var pending = Assert.Single(Saved().Pending);
        Assert.Equal(("first_open", "guest", ConversionTelemetry.Release), (pending.Key, pending.Value.Mode, pending.Value.Version));

        // Withdrawing consent empties the saved queue and turns Enabled off.
        await telemetry.SetConsentAsync(false);
        Assert.Empty(Saved().Pending);
        Assert.False(telemetry.Enabled);
        Assert.Empty(handler.Requests);
    }

    [Fact]
    public void An_unreadable_state_counts_as_no_consent()
    {
        using var files = new TestFiles();
        // Truncated JSON must load as no consent instead of throwing.
        files.Text("optional-analytics.json", "{\"Consent\":");
        using var telemetry = new ConversionTelemetry(new LicensingOptions(), files.Root);
        Assert.False(telemetry.Enabled);
    }
}

namespace Image2PDFPro.Core.Services;

/// <summary>
/// The update check's bookkeeping, saved as JSON by AppUpdateService: the last successful fetch,
/// the last attempt and the release version last announced.
/// </summary>
public sealed class UpdateCheckState
{
    public DateTimeOffset? Success { get; set; }

    public DateTimeOffset? Attempt { get; set; }

    public string? Notified { get; set; }
}

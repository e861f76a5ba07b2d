/*
 * Holds user preferences with their starting values; the folder defaults are resolved from the
 * environment when each instance is built.
 */
namespace Image2PDFPro.Core.Models;

public sealed class AppSettings
{
    public bool IncludeSubfolders { get; set; }

    public string DefaultOutputFolder { get; set; }
        = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);

    public bool RememberLastOutputFolder { get; set; } = true;

    public bool StartWithEmptyProject { get; set; } = true;

    public bool ConfirmBeforeOverwriting { get; set; } = true;

    public ImageQuality DefaultQuality { get; set; } = ImageQuality.High;

    /// <summary>
    /// These three have no initializer, so they start at their enum's zero value.
    /// </summary>
    public PageSizeMode DefaultPageSize { get; set; }

    public MarginMode DefaultMargins { get; set; }

    public ImagePlacement DefaultPlacement { get; set; }

    public AppTheme Theme { get; set; } = AppTheme.Dark;

    public bool MemoryOptimization { get; set; } = true;

    public string TemporaryFilesLocation { get; set; } = Path.GetTempPath();

    public List<string> LastProjectFiles { get; set; } = [];

    public string? LastSelectedTagId { get; set; }
}

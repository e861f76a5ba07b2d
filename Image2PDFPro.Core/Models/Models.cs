/*
 * Defines plain data types for turning images into a PDF or exported image files: source image
 * metadata, a per-image item with an adjustable rotation, option sets with defaults for both
 * outputs, and records for progress, per-file failures and final results.
 */
namespace Image2PDFPro.Core.Models;

public sealed record ImageMetadata(string FilePath, int PixelWidth, int PixelHeight, double DpiX,
    double DpiY, string Format, long FileSizeBytes);

public sealed class ImageDocumentItem
{
    public required string FilePath { get; init; }
    public required ImageMetadata Metadata { get; init; }
    /// <summary>
    /// RotationDegrees is the only mutable member of an item and starts at 0.
    /// </summary>
    public int RotationDegrees { get; set; }
}

public sealed class PdfConversionOptions
{
    public PageSizeMode PageSize { get; set; }
    public PageOrientation Orientation { get; set; }
    public ImageQuality Quality { get; set; } = ImageQuality.High;
    public int OutputDpi { get; set; } = 96;
    /// <summary>
    /// The custom page defaults of 210 by 297 mm match A4 portrait.
    /// </summary>
    public double CustomPageWidthMm { get; set; } = 210;
    public double CustomPageHeightMm { get; set; } = 297;
    public double CustomMarginMm { get; set; } = 10;
    public double CustomImageWidthMm { get; set; } = 150;
    public double CustomImageHeightMm { get; set; } = 200;
    public ImagePlacement Placement { get; set; }
    public MarginMode Margins { get; set; }
    public bool ReplaceExisting { get; set; }
    /// <summary>
    /// Path.GetTempPath() runs when each instance is created, so every options object gets its own
    /// copy of the temp path string.
    /// </summary>
    public string TemporaryDirectory { get; set; } = Path.GetTempPath();
    public bool MemoryOptimization { get; set; } = true;
    public AiUpscaleMode UpscaleMode { get; set; } = AiUpscaleMode.Off;
    public TagPreset TagPreset { get; set; }

}

/// <summary>
/// ItemProgress and Stage are optional, so progress can be reported with only indexes, page count
/// and file name.
/// </summary>
public sealed record ConversionProgress(int SourceIndex, int SourceCount, int CompletedPages,
    string CurrentFile, double ItemProgress = 0, string? Stage = null);

public sealed record ConversionFailure(string FilePath, string UserMessage, Exception Exception);

public sealed record ConversionResult(string OutputPath, int PageCount, long FileSizeBytes,
    int SkippedCount, TimeSpan Elapsed);

public sealed class ImageExportOptions
{
    public ImageQuality Quality { get; set; } = ImageQuality.High;
    public int OutputDpi { get; set; } = 96;
    public string TemporaryDirectory { get; set; } = Path.GetTempPath();
    public bool MemoryOptimization { get; set; } = true;
    public AiUpscaleMode UpscaleMode { get; set; } = AiUpscaleMode.Off;
    public TagPreset TagPreset { get; set; }
    public string? OutputBaseName { get; set; }
}

public sealed record ImageExportResult(string OutputDirectory, IReadOnlyList<string> OutputFiles,
    int SkippedCount, TimeSpan Elapsed);

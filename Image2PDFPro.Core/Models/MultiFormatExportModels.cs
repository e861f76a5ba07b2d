/*
 * Records which output formats a multi-format export should produce, its progress reports and its
 * per-format results.
 */
namespace Image2PDFPro.Core.Models;

public sealed record OutputFormatSelection(bool Pdf, bool Jpg, bool Png)
{
    public bool Any => Pdf || Jpg || Png;

    /// <summary>
    /// Counts the selected formats, so Pdf and Png selected gives 2.
    /// </summary>
    public int Count => (Pdf ? 1 : 0) + (Jpg ? 1 : 0) + (Png ? 1 : 0);
}

public sealed record MultiFormatExportProgress(double Percentage, string Status, string CurrentFile);

public sealed record MultiFormatExportResult(
    string OutputDirectory,
    ConversionResult? Pdf,
    ImageExportResult? Jpg,
    ImageExportResult? Png)
{
    public bool HasPdf => Pdf is not null;

    /// <summary>
    /// A format that was not produced has a null result and counts as 0 files.
    /// </summary>
    public int JpgCount => Jpg?.OutputFiles.Count ?? 0;

    public int PngCount => Png?.OutputFiles.Count ?? 0;
}

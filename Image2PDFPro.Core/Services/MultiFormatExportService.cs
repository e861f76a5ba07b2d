using Image2PDFPro.Core.Interfaces;
using Image2PDFPro.Core.Models;

namespace Image2PDFPro.Core.Services;

/// <summary>
/// One export run: the PDF, then the JPG files, then the PNG files, each only when chosen, into
/// one output folder under one base name. A failure or cancellation in one format stops the run,
/// and what earlier formats wrote stays on disk.
/// </summary>
public sealed class MultiFormatExportService
{
    private readonly IPdfConversionService _pdf;
    private readonly IImageExportService _images;

    public MultiFormatExportService(IAppLogger logger)
        : this(new PdfConversionService(logger), new ImageExportService(logger))
    {
    }

    public MultiFormatExportService(IPdfConversionService pdf, IImageExportService images)
    {
        _pdf = pdf;
        _images = images;
    }

    public static string PdfPath(string outputDirectory, string baseName) => Path.Combine(outputDirectory, baseName + ".pdf");

    public async Task<MultiFormatExportResult> ExportAsync(
        IReadOnlyList<ImageDocumentItem> images,
        string outputDirectory,
        string baseName,
        OutputFormatSelection formats,
        PdfConversionOptions pdfOptions,
        ImageExportOptions imageOptions,
        IProgress<MultiFormatExportProgress>? progress,
        Func<ConversionFailure, CancellationToken, Task<bool>>? shouldSkipFailure,
        CancellationToken cancellationToken)
    {
        if (!formats.Any) throw new InvalidOperationException("Choose at least one output format.");
        imageOptions.OutputBaseName = baseName;
        var finished = 0;
        // Each chosen format is an equal share of the overall percentage; within a format the
        // images are equal shares, and the current image's own progress fills its share.
        IProgress<ConversionProgress> Part(string status) => new ImageExportService.InlineProgress<ConversionProgress>(step =>
        {
            var share = (step.SourceIndex - 1 + Math.Clamp(step.ItemProgress, 0, 100) / 100) / step.SourceCount;
            progress?.Report(new MultiFormatExportProgress((finished + share) * 100 / formats.Count, $"{status} {step.SourceIndex} of {step.SourceCount}", step.CurrentFile));
        });

        ConversionResult? pdf = null;
        ImageExportResult? jpg = null, png = null;
        if (formats.Pdf)
        {
            pdf = await _pdf.ConvertAsync(images, PdfPath(outputDirectory, baseName), pdfOptions, Part("Creating PDF: image"), shouldSkipFailure, cancellationToken).ConfigureAwait(false);
            finished++;
        }
        if (formats.Jpg)
        {
            jpg = await _images.ExportAsync(images, outputDirectory, RasterExportFormat.Jpg, imageOptions, Part("Exporting JPG"), shouldSkipFailure, cancellationToken).ConfigureAwait(false);
            finished++;
        }
        if (formats.Png)
        {
            png = await _images.ExportAsync(images, outputDirectory, RasterExportFormat.Png, imageOptions, Part("Exporting PNG"), shouldSkipFailure, cancellationToken).ConfigureAwait(false);
            finished++;
        }
        progress?.Report(new MultiFormatExportProgress(100, "Export complete", string.Empty));
        return new MultiFormatExportResult(Path.GetFullPath(outputDirectory), pdf, jpg, png);
    }
}

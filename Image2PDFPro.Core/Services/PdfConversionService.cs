using System.Diagnostics;
using Image2PDFPro.Core.Infrastructure;
using Image2PDFPro.Core.Interfaces;
using Image2PDFPro.Core.Models;
using ImageMagick;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace Image2PDFPro.Core.Services;

public sealed class PdfConversionService : IPdfConversionService
{
    private const double PointsPerMm = 72 / 25.4;
    private readonly AiUpscaleService _upscaleService;
    private readonly IAppLogger _logger;

    public PdfConversionService(IAppLogger logger)
    {
        _logger = logger;
        _upscaleService = new AiUpscaleService(null, autoSelectBestDevice: true);
    }

    /// <summary>
    /// Writes the images in order, one page each, into one PDF. Skip, failure and cancellation
    /// follow ImageExportService; the document is saved to a hidden partial file beside the
    /// target and moved to its final name only when complete.
    /// </summary>
    public async Task<ConversionResult> ConvertAsync(
        IReadOnlyList<ImageDocumentItem> images,
        string outputPath,
        PdfConversionOptions options,
        IProgress<ConversionProgress>? progress,
        Func<ConversionFailure, CancellationToken, Task<bool>>? shouldSkipFailure,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(outputPath);
        if (images.Count == 0) throw new InvalidOperationException("Add at least one image before converting.");
        var target = Path.GetFullPath(outputPath);
        var destination = Path.GetDirectoryName(target)!;
        Directory.CreateDirectory(destination);
        var tempRoot = ImageExportService.EnsureTempDirectory(options.TemporaryDirectory, options.MemoryOptimization);
        var temporary = Path.Combine(destination, $".{Path.GetFileName(target)}.{Guid.NewGuid():N}.partial");
        var skipped = 0;
        var stopwatch = Stopwatch.StartNew();
        _logger.Information($"PDF conversion started. PageSize={options.PageSize}, Placement={options.Placement}, Upscale={options.UpscaleMode}, Sources={images.Count}, Output={target}");
        try
        {
            var (finalPath, pageCount) = await Task.Run(async () =>
            {
                using var document = new PdfDocument();
                for (var index = 0; index < images.Count; index++)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var item = images[index];
                    progress?.Report(new ConversionProgress(index + 1, images.Count, document.PageCount, Path.GetFileName(item.FilePath), 0));
                    try
                    {
                        var upscaleProgress = new ImageExportService.InlineProgress<AiUpscaleProgress>(upscale => progress?.Report(new ConversionProgress(index + 1, images.Count, document.PageCount, Path.GetFileName(item.FilePath), upscale.Percentage, upscale.Message)));
                        var (image, scale) = await ImageExportService.LoadImageAsync(_upscaleService, item, options.UpscaleMode, tempRoot, upscaleProgress, cancellationToken).ConfigureAwait(false);
                        using (image) AddPage(document, image, scale, item.Metadata, options, cancellationToken);
                        _logger.Information($"Added {Path.GetFileName(item.FilePath)} to the PDF ({index + 1}/{images.Count})");
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception exception) when (ImageExportService.IsImageFailure(exception))
                    {
                        _logger.Error($"Unable to add {Path.GetFileName(item.FilePath)} to the PDF", exception);
                        var failure = new ConversionFailure(item.FilePath, $"Unable to process: {Path.GetFileName(item.FilePath)}", exception);
                        if (shouldSkipFailure is not null && await shouldSkipFailure(failure, cancellationToken).ConfigureAwait(false)) skipped++;
                        else throw new ImageConversionException(failure.UserMessage, item.FilePath, exception);
                    }
                }
                // As in the image export, a run where every image was skipped is a failure.
                var pages = document.PageCount;
                if (pages == 0) throw new InvalidOperationException("No valid images were available to convert.");
                document.Save(temporary);
                cancellationToken.ThrowIfCancellationRequested();
                // Without ReplaceExisting the move does not overwrite, and an existing file keeps
                // its name while the PDF takes a free one.
                var final = options.ReplaceExisting ? target : FileNameService.CreateAvailableName(target);
                File.Move(temporary, final, options.ReplaceExisting);
                return (final, pages);
            }, cancellationToken).ConfigureAwait(false);
            _logger.Information($"PDF conversion completed. Pages={pageCount}, Skipped={skipped}, ElapsedMs={stopwatch.ElapsedMilliseconds}");
            return new ConversionResult(finalPath, pageCount, new FileInfo(finalPath).Length, skipped, stopwatch.Elapsed);
        }
        catch (OperationCanceledException)
        {
            _logger.Information("PDF conversion cancelled.");
            throw;
        }
        catch (Exception exception)
        {
            _logger.Error("PDF conversion failed.", exception);
            throw;
        }
        finally { ImageExportService.TryDelete(temporary); }
    }

    private static void AddPage(PdfDocument document, MagickImage image, int scale, ImageMetadata metadata, PdfConversionOptions options, CancellationToken token)
    {
        // The image's own print size in points, from its pixels before upscaling and its DPI.
        var naturalWidth = image.Width / (double)scale * 72 / metadata.DpiX;
        var naturalHeight = image.Height / (double)scale * 72 / metadata.DpiY;
        var (pageWidth, pageHeight) = options.PageSize switch
        {
            PageSizeMode.OriginalImageSize => (naturalWidth, naturalHeight),
            PageSizeMode.A4 => (210 * PointsPerMm, 297 * PointsPerMm),
            PageSizeMode.A3 => (297 * PointsPerMm, 420 * PointsPerMm),
            PageSizeMode.A5 => (148 * PointsPerMm, 210 * PointsPerMm),
            PageSizeMode.Letter => (612d, 792d),
            PageSizeMode.Legal => (612d, 1008d),
            _ => (options.CustomPageWidthMm * PointsPerMm, options.CustomPageHeightMm * PointsPerMm)
        };
        // The original-size page is the image itself; every other page is turned to the chosen
        // orientation, or with Auto to the image's shape (a square image stays portrait).
        if (options.PageSize != PageSizeMode.OriginalImageSize)
        {
            var landscape = options.Orientation switch
            {
                PageOrientation.Landscape => true, PageOrientation.Portrait => false, _ => image.Width > image.Height
            };
            if (landscape != pageWidth > pageHeight) (pageWidth, pageHeight) = (pageHeight, pageWidth);
        }
        // Small and Medium margins are 5 and 10 mm on every side.
        var margin = options.Margins switch
        {
            MarginMode.None => 0, MarginMode.Small => 5, MarginMode.Medium => 10, _ => options.CustomMarginMm
        } * PointsPerMm;
        var area = new XRect(margin, margin, pageWidth - 2 * margin, pageHeight - 2 * margin);
        var (drawWidth, drawHeight) = options.Placement switch
        {
            ImagePlacement.FitToPage => Scaled(Math.Min(area.Width / naturalWidth, area.Height / naturalHeight)),
            ImagePlacement.FillPage => Scaled(Math.Max(area.Width / naturalWidth, area.Height / naturalHeight)),
            ImagePlacement.OriginalSize => (naturalWidth, naturalHeight),
            _ => (options.CustomImageWidthMm * PointsPerMm, options.CustomImageHeightMm * PointsPerMm)
        };
        (double, double) Scaled(double factor) => (naturalWidth * factor, naturalHeight * factor);

        // The image is embedded at no more pixels than OutputDpi needs for its size on the page;
        // a smaller image is not enlarged.
        var dpi = OutputDpiCatalog.Normalize(options.OutputDpi);
        var resample = Math.Max(drawWidth / 72 * dpi / image.Width, drawHeight / 72 * dpi / image.Height);
        if (resample < 1) image.Resize((uint)Math.Ceiling(image.Width * resample), (uint)Math.Ceiling(image.Height * resample));
        // JPEG at the export's quality, or PNG when the image has transparency, with the tag
        // drawn on. An alpha channel that is opaque throughout, as the upscaler's PNG has, counts
        // as none.
        var format = image.HasAlpha && !image.IsOpaque ? RasterExportFormat.Png : RasterExportFormat.Jpg;
        ImageExportService.PrepareExportImage(image, format, new ImageExportOptions { Quality = options.Quality, OutputDpi = options.OutputDpi, TagPreset = options.TagPreset });
        token.ThrowIfCancellationRequested();
        using var stream = new MemoryStream();
        image.Write(stream);
        stream.Position = 0;
        using var picture = XImage.FromStream(stream);

        var page = document.AddPage();
        page.Width = XUnit.FromPoint(pageWidth);
        page.Height = XUnit.FromPoint(pageHeight);
        using var graphics = XGraphics.FromPdfPage(page);
        // Centred in the area inside the margins; what overflows it (FillPage, or a large original
        // or custom size) is clipped there.
        graphics.IntersectClip(area);
        graphics.DrawImage(picture, area.X + (area.Width - drawWidth) / 2, area.Y + (area.Height - drawHeight) / 2, drawWidth, drawHeight);
    }
}

/*
 * Exports a batch of images as JPEG or PNG files, one output per source, in list order on a
 * background task. Each image is loaded and oriented, optionally sent through the AI upscaler via
 * a normalized temporary PNG, then flattened, tagged, stripped and given the chosen density and
 * quality. It is written to a hidden partial file in the destination and only moved to its final
 * name after a successful write. PNG output is then rewritten so that it carries exactly one pHYs
 * chunk. Per-image failures go to a caller callback that can skip them, while any other exception
 * aborts the whole batch. EnsureTempDirectory changes process-wide Magick.NET settings.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using Image2PDFPro.Core.Infrastructure;
using Image2PDFPro.Core.Interfaces;
using Image2PDFPro.Core.Models;
using Image2PDFPro.Core.Tags;
using ImageMagick;

namespace Image2PDFPro.Core.Services;

public sealed class ImageExportService : IImageExportService
{
    private readonly AiUpscaleService _upscaleService;
    private readonly IAppLogger _logger;

    public ImageExportService(IAppLogger logger)
    {
        _logger = logger;
        // One upscaler instance is shared by every export this service runs.
        _upscaleService = new AiUpscaleService(null, autoSelectBestDevice: true);
    }

    public async Task<ImageExportResult> ExportAsync(
        IReadOnlyList<ImageDocumentItem> images,
        string outputDirectory,
        RasterExportFormat format,
        ImageExportOptions options,
        IProgress<ConversionProgress>? progress,
        Func<ConversionFailure, CancellationToken, Task<bool>>? shouldSkipFailure,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(outputDirectory);
        // An empty list is rejected before the destination directory is created.
        if (images.Count == 0) throw new InvalidOperationException("Add at least one image before exporting.");
        var destination = Path.GetFullPath(outputDirectory);
        Directory.CreateDirectory(destination);
        // This also sets the Magick.NET temp directory and memory limit for the whole process, not
        // just for this export.
        var tempRoot = EnsureTempDirectory(options.TemporaryDirectory, options.MemoryOptimization);
        var outputs = new List<string>(images.Count);
        var skipped = 0;
        var stopwatch = Stopwatch.StartNew();
        _logger.Information($"Image export started. Format={format}, Upscale={options.UpscaleMode}, Sources={images.Count}, Output={destination}");
        try
        {
            await Task.Run(async () =>
            {
                for (var index = 0; index < images.Count; index++)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var item = images[index];
                    // Each image first reports 0 percent. The third value counts only the files
                    // finished so far, so skipped images never raise it.
                    progress?.Report(new ConversionProgress(index + 1, images.Count, outputs.Count, Path.GetFileName(item.FilePath), 0));
                    var target = CreateTargetPath(destination, item.FilePath, format, options.TagPreset is not null, options.UpscaleMode, options.OutputBaseName, index, images.Count);
                    // The hidden name is built from a dot prefix and a GUID and lives in the
                    // destination, so the later File.Move stays within one directory. A
                    // half-written file never carries the final name.
                    var temporary = Path.Combine(destination, $".{Path.GetFileName(target)}.{Guid.NewGuid():N}.partial");
                    try
                    {
                        var upscaleProgress = new InlineProgress<AiUpscaleProgress>(upscale => progress?.Report(new ConversionProgress(index + 1, images.Count, outputs.Count, Path.GetFileName(item.FilePath), upscale.Percentage, upscale.Message)));
                        await RenderImageAsync(item, temporary, format, options, tempRoot, upscaleProgress, cancellationToken).ConfigureAwait(false);
                        // Checked again before the move so a cancelled run does not publish the
                        // file. The finally block then deletes the partial file.
                        cancellationToken.ThrowIfCancellationRequested();
                        // Move does not overwrite, so a file that appeared at the target in the
                        // meantime raises IOException, which goes through the skip-or-fail path.
                        File.Move(temporary, target);
                        outputs.Add(target);
                        _logger.Information($"Exported {Path.GetFileName(item.FilePath)} as {Path.GetFileName(target)} ({index + 1}/{images.Count})");
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception exception) when (IsImageFailure(exception))
                    {
                        _logger.Error($"Unable to export {Path.GetFileName(item.FilePath)}", exception);
                        var failure = new ConversionFailure(item.FilePath, $"Unable to process: {Path.GetFileName(item.FilePath)}", exception);
                        // Without a callback, or when it returns false, the first image failure
                        // ends the batch as an ImageConversionException.
                        if (shouldSkipFailure is not null && await shouldSkipFailure(failure, cancellationToken).ConfigureAwait(false)) skipped++;
                        else throw new ImageConversionException(failure.UserMessage, item.FilePath, exception);
                    }
                    finally { TryDelete(temporary); }
                }
            }, cancellationToken).ConfigureAwait(false);
            // Reached when every image was skipped.
            if (outputs.Count == 0) throw new InvalidOperationException("No valid images were available to export.");
            _logger.Information($"Image export completed. Format={format}, Files={outputs.Count}, Skipped={skipped}, ElapsedMs={stopwatch.ElapsedMilliseconds}");
            return new ImageExportResult(destination, outputs, skipped, stopwatch.Elapsed);
        }
        catch (OperationCanceledException)
        {
            _logger.Information("Image export cancelled.");
            throw;
        }
        catch (Exception exception)
        {
            _logger.Error("Image export failed.", exception);
            throw;
        }
    }

    private async Task RenderImageAsync(ImageDocumentItem item, string outputPath, RasterExportFormat format, ImageExportOptions options, string tempRoot, IProgress<AiUpscaleProgress> upscaleProgress, CancellationToken token)
    {
        // The returned scale is not needed for export.
        var (image, _) = await LoadImageAsync(_upscaleService, item, options.UpscaleMode, tempRoot, upscaleProgress, token).ConfigureAwait(false);
        using (image)
        {
            PrepareExportImage(image, format, options);
            token.ThrowIfCancellationRequested();
            WriteExportImage(image, outputPath, format, options.OutputDpi);
        }
    }

    /// <summary>
    /// Loads the oriented image, upscaled when the mode is not Off, and returns the scale it was
    /// enlarged by.
    /// </summary>
    internal static async Task<(MagickImage Image, int Scale)> LoadImageAsync(AiUpscaleService upscaleService, ImageDocumentItem item, AiUpscaleMode upscaleMode, string tempRoot, IProgress<AiUpscaleProgress> upscaleProgress, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // With upscaling off, the image is loaded directly and reported as scale 1.
        if (upscaleMode is AiUpscaleMode.Off) return (LoadOrientedImage(item), 1);

        var normalizedPath = Path.Combine(tempRoot, $"image2pdf-ai-input-{Guid.NewGuid():N}.png");
        AiUpscaleResult? upscaleResult = null;
        try
        {
            WriteUpscaleInput(item, normalizedPath);
            token.ThrowIfCancellationRequested();
            // The upscaler reads the normalized PNG rather than the original source, so every
            // input format reaches it in one form.
            upscaleResult = await upscaleService.UpscaleAsync(normalizedPath, (int)upscaleMode, tempRoot, upscaleProgress, token).ConfigureAwait(false);
            token.ThrowIfCancellationRequested();
            // The result file is decoded into memory before the finally block removes the
            // temporary input and result.
            return (new MagickImage(upscaleResult.TemporaryFilePath), upscaleResult.Scale);
        }
        finally
        {
            TryDelete(normalizedPath);
            AiUpscaleService.RemoveResult(upscaleResult);
        }
    }

    /// <summary>
    /// The failures of one image that the skip-or-fail path handles; anything else ends the batch.
    /// </summary>
    internal static bool IsImageFailure(Exception exception) =>
        exception is MagickException or IOException or UnauthorizedAccessException or NotSupportedException or OutOfMemoryException or AiEngineUnavailableException or AiUnsupportedImageException;

    /// <summary>
    /// Writes the oriented source as the opaque, metadata-free sRGB PNG32 the upscaler takes.
    /// </summary>
    internal static void WriteUpscaleInput(ImageDocumentItem item, string path)
    {
        using var image = LoadOrientedImage(item);
        // Transparent areas are flattened onto white before alpha is removed.
        image.BackgroundColor = MagickColors.White;
        image.Alpha(AlphaOption.Remove);
        image.Strip();
        image.ColorSpace = ColorSpace.sRGB;
        image.Format = MagickFormat.Png32;
        image.Write(path);
    }

    internal static MagickImage LoadOrientedImage(ImageDocumentItem item)
    {
        var image = new MagickImage(item.FilePath);
        // EXIF orientation is applied first, then the user's rotation on top of it.
        image.AutoOrient();
        // This brings any integer into 0..359, so -90 becomes 270 and 450 becomes 90.
        var rotation = ((item.RotationDegrees % 360) + 360) % 360;
        if (rotation != 0) image.Rotate(rotation);
        return image;
    }

    internal static void PrepareExportImage(MagickImage image, RasterExportFormat format, ImageExportOptions options)
    {
        // JPEG has no alpha, so transparency is flattened onto white instead of turning black.
        if (format is RasterExportFormat.Jpg)
        {
            image.BackgroundColor = MagickColors.White;
            image.Alpha(AlphaOption.Remove);
        }
        // The tag overlay is drawn after flattening, so it lands on the final opaque pixels.
        if (options.TagPreset is not null) new TagOverlayRenderer().Apply(image, options.TagPreset);
        image.Strip();
        image.ColorSpace = ColorSpace.sRGB;
        if (format == RasterExportFormat.Png)
        {
            // Date and time chunks are excluded so PNG output carries no timestamps. Any earlier
            // exclude-chunks artifact is cleared before the define is set.
            image.RemoveArtifact("png:exclude-chunks");
            image.Settings.SetDefine(MagickFormat.Png32, "exclude-chunks", "date,time");
        }
        image.Format = format is RasterExportFormat.Jpg ? MagickFormat.Jpeg : MagickFormat.Png32;
        // Metadata stripping also removes image/print resolution. Preserve
        // the selected export/print DPI explicitly in the encoded files.
        var outputDpi = OutputDpiCatalog.Normalize(options.OutputDpi);
        // PNG density is stored per centimetre, so 300 DPI becomes about 118.11 px/cm. JPEG keeps
        // pixels per inch.
        image.Density = format == RasterExportFormat.Png
            ? new Density(outputDpi / 2.54, outputDpi / 2.54, DensityUnit.PixelsPerCentimeter)
            : new Density(outputDpi, outputDpi, DensityUnit.PixelsPerInch);
        // The density is copied into the settings as well as the image.
        image.Settings.Density = image.Density;
        // Any quality value other than the three named ones encodes at 68.
        if (format is RasterExportFormat.Jpg) image.Quality = options.Quality switch
        {
            ImageQuality.Maximum => 98, ImageQuality.High => 92, ImageQuality.Medium => 82, _ => 68
        };
    }

    private static void WriteExportImage(MagickImage image, string outputPath, RasterExportFormat format, int requestedDpi)
    {
        image.Write(outputPath, format == RasterExportFormat.Jpg ? MagickFormat.Jpeg : MagickFormat.Png32);
        // PNG output goes through a second pass, because the encoder's own density chunk is
        // replaced.
        if (format == RasterExportFormat.Png)
        {
            WritePngPhysicalDensity(outputPath, OutputDpiCatalog.Normalize(requestedDpi));
        }
    }

    /// <summary>
    /// Streams the PNG chunk by chunk into a ".dpi" sibling file. Every existing pHYs chunk is
    /// dropped, and one new chunk is inserted right after the first IHDR. The sibling then replaces
    /// the original. If anything throws, the finally block deletes the sibling and leaves the
    /// original untouched.
    /// </summary>
    private static void WritePngPhysicalDensity(string pngPath, int dpi)
    {
        const int streamBufferSize = 80 * 1024;
        ReadOnlySpan<byte> signature = [137, 80, 78, 71, 13, 10, 26, 10];
        Span<byte> header = stackalloc byte[8];
        Span<byte> chunkHeader = stackalloc byte[8];
        var temporaryPath = pngPath + ".dpi";
        var buffer = new byte[streamBufferSize];
        var densityWritten = false;
        try
        {
            using (var input = new FileStream(
                pngPath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                streamBufferSize,
                FileOptions.SequentialScan))
            using (var output = new FileStream(
                temporaryPath,
                FileMode.Create,
                FileAccess.Write,
                FileShare.None,
                streamBufferSize,
                FileOptions.SequentialScan))
            {
                // ReadExactly throws if the file is shorter than the 8-byte PNG signature.
                input.ReadExactly(header);
                if (!header.SequenceEqual(signature)) throw new InvalidDataException("The rendered PNG has an invalid signature.");
                output.Write(header);
                while (input.Position < input.Length)
                {
                    input.ReadExactly(chunkHeader);
                    // The length field counts only the chunk data; the 4-byte CRC follows it.
                    var length = BinaryPrimitives.ReadUInt32BigEndian(chunkHeader[..4]);
                    var remaining = input.Length - input.Position;
                    // The rest of the file must hold the data plus its CRC. For example, an IHDR
                    // of length 13 needs at least 17 bytes left.
                    if (length > int.MaxValue || remaining < length + 4L) throw new InvalidDataException("The rendered PNG contains an invalid chunk.");

                    // Remove an encoder's bitmap DPI so pHYs is the unambiguous print-size source.
                    if (chunkHeader.Slice(4, 4).SequenceEqual("pHYs"u8)) input.Seek(length + 4L, SeekOrigin.Current);
                    else
                    {
                        output.Write(chunkHeader);
                        CopyExactly(input, output, length + 4L, buffer);
                        // Only the first IHDR triggers the insert, so the output gets exactly one
                        // pHYs.
                        if (!densityWritten && chunkHeader.Slice(4, 4).SequenceEqual("IHDR"u8))
                        {
                            WritePhysicalDensityChunk(output, dpi);
                            densityWritten = true;
                        }
                    }
                }
                // A file with no IHDR fails here, and the original file is kept.
                if (!densityWritten) throw new InvalidDataException("The rendered PNG is missing its IHDR chunk.");
            }
            File.Move(temporaryPath, pngPath, overwrite: true);
        }
        finally { TryDelete(temporaryPath); }
    }

    private static void CopyExactly(Stream input, Stream output, long byteCount, byte[] buffer)
    {
        while (byteCount > 0)
        {
            // Read may return fewer bytes than requested, so this loops until the full count is
            // copied. A zero read before that point means the file was truncated.
            var count = (int)Math.Min(buffer.Length, byteCount);
            var read = input.Read(buffer, 0, count);
            if (read == 0) throw new EndOfStreamException();
            output.Write(buffer, 0, read);
            byteCount -= read;
        }
    }

    private static void WritePhysicalDensityChunk(Stream output, int dpi)
    {
        // The chunk is 21 bytes: 4 for the length, 4 for the type, 9 for the data and 4 for the
        // CRC.
        Span<byte> chunk = stackalloc byte[21];
        BinaryPrimitives.WriteUInt32BigEndian(chunk[..4], 9);
        "pHYs"u8.CopyTo(chunk.Slice(4, 4));
        // PNG stores pixels per metre, so 300 DPI gives 300 / 0.0254 = 11811.02, rounded to 11811.
        // The checked cast throws on overflow.
        var pixelsPerMeter = checked((uint)Math.Round(dpi / 0.0254, MidpointRounding.AwayFromZero));
        BinaryPrimitives.WriteUInt32BigEndian(chunk.Slice(8, 4), pixelsPerMeter);
        BinaryPrimitives.WriteUInt32BigEndian(chunk.Slice(12, 4), pixelsPerMeter);
        // Unit byte 1 means the values are per metre.
        chunk[16] = 1;
        // The CRC covers the type and data, 13 bytes, but not the length field.
        BinaryPrimitives.WriteUInt32BigEndian(chunk.Slice(17, 4), ComputePngCrc(chunk.Slice(4, 13)));
        output.Write(chunk);
    }

    private static uint ComputePngCrc(ReadOnlySpan<byte> data)
    {
        // This is the bit-by-bit reflected CRC-32 that PNG specifies: start at all ones and invert
        // at the end.
        var value = 0xffffffffu;
        foreach (var dataByte in data)
        {
            value ^= dataByte;
            for (var bit = 0; bit < 8; bit++) value = (value & 1) != 0 ? 0xedb88320u ^ (value >> 1) : value >> 1;
        }
        return ~value;
    }

    private static string CreateTargetPath(
        string directory,
        string sourcePath,
        RasterExportFormat format,
        bool tagged,
        AiUpscaleMode upscaleMode,
        string? outputBaseName,
        int index,
        int imageCount)
    {
        var extension = format == RasterExportFormat.Jpg ? ".jpg" : ".png";
        // For example, "scan.tif" exported to PNG with no tag and no upscale becomes "scan -
        // Exported.png".
        var suffix = upscaleMode == AiUpscaleMode.Off
            ? tagged ? " - Tagged" : " - Exported"
            : tagged ? " - Upscaled Tagged" : " - Upscaled";
        var baseName = string.IsNullOrWhiteSpace(outputBaseName)
            ? Path.GetFileNameWithoutExtension(sourcePath)
            : outputBaseName.Trim();
        // Numbers are added only when a custom base name is shared by several images, padded to at
        // least two digits. Base name "Report" with 12 images gives "Report - 01" for the first;
        // with 150 images it gives "Report - 001".
        if (!string.IsNullOrWhiteSpace(outputBaseName) && imageCount > 1)
        {
            var width = Math.Max(2, imageCount.ToString().Length);
            baseName += " - " + (index + 1).ToString($"D{width}");
        }
        return FileNameService.CreateAvailableName(Path.Combine(directory, baseName + suffix + extension));
    }

    /// <summary>
    /// Reports run synchronously on the calling thread, with no posting to a synchronization
    /// context.
    /// </summary>
    internal sealed class InlineProgress<T>(Action<T> report) : IProgress<T>
    {
        public void Report(T value) => report(value);
    }

    internal static string EnsureTempDirectory(string? value, bool memoryOptimization)
    {
        var tempRoot = string.IsNullOrWhiteSpace(value) ? Path.GetTempPath() : Path.GetFullPath(value);
        Directory.CreateDirectory(tempRoot);
        MagickNET.SetTempDirectory(tempRoot);
        // With memory optimization, Magick.NET may use only 25 percent of memory before falling
        // back to the temp directory.
        ResourceLimits.LimitMemory(new Percentage(memoryOptimization ? 25 : 100));
        return tempRoot;
    }

    internal static void TryDelete(string path)
    {
        // Deletion failures are ignored, so cleanup never hides the error that triggered it.
        try { if (File.Exists(path)) File.Delete(path); }
        catch { }
    }
}

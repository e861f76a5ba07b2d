/*
 * Drives the raster export service end to end on images written by TestFiles, then reopens the
 * outputs with Magick.NET to check their format, pixel size and density. The Export helper fixes
 * the output folder to out and passes no progress reporter. It forwards an optional skip callback,
 * which decides whether a failed source is skipped or ends the batch. The tests cover naming and
 * collisions, tagging, AI upscaling, broken sources and an empty batch.
 */
using Image2PDFPro.Core.Infrastructure;
using Image2PDFPro.Core.Models;
using Image2PDFPro.Core.Services;
using ImageMagick;

namespace Image2PDFPro.Core.Tests.Services;

public sealed class ImageExportServiceTests : IDisposable
{
    private readonly TestFiles _files = new();
    private readonly ImageExportService _service;

    /// <summary>
    /// The service logs into a logs folder inside the test's temporary root, so the logs are
    /// deleted with it.
    /// </summary>
    public ImageExportServiceTests() => _service = new ImageExportService(new FileAppLogger(_files.Path("logs")));

    public void Dispose() => _files.Dispose();

    /// <summary>
    /// The metadata holds zero dimensions, so the sizes checked below must come from the image
    /// files, not from this record.
    /// </summary>
    private static ImageDocumentItem Item(string path, int rotation = 0) =>
        new() { FilePath = path, Metadata = new ImageMetadata(path, 0, 0, 96, 96, "PNG", 0), RotationDegrees = rotation };

    private Task<ImageExportResult> Export(IReadOnlyList<ImageDocumentItem> items, RasterExportFormat format, ImageExportOptions options,
        Func<ConversionFailure, CancellationToken, Task<bool>>? skip = null) =>
        _service.ExportAsync(items, _files.Path("out"), format, options, null, skip, CancellationToken.None);

    [Fact]
    public async Task Exports_jpg_per_source_with_rotation_and_the_chosen_dpi()
    {
        // The 40 x 20 source rotated by 90 degrees must come out 20 x 40.
        var items = new[] { Item(_files.Image("a.png", 40, 20), rotation: 90), Item(_files.Image("b.jpg", 30, 30)) };

        var result = await Export(items, RasterExportFormat.Jpg, new ImageExportOptions { OutputDpi = 299 });

        Assert.Equal(["a - Exported.jpg", "b - Exported.jpg"], result.OutputFiles.Select(Path.GetFileName));
        using var first = new MagickImage(result.OutputFiles[0]);
        Assert.Equal(MagickFormat.Jpeg, first.Format);
        Assert.Equal((20u, 40u), (first.Width, first.Height));
        // The requested 299 DPI is expected to read back as 300 to one decimal place.
        Assert.Equal(300, first.Density.X, 1);
        // No file ending in .partial may be left in the output folder after a successful run.
        Assert.Empty(Directory.GetFiles(result.OutputDirectory, "*.partial"));
    }

    [Fact]
    public async Task Exports_png_under_a_base_name_with_an_index_and_never_overwrites()
    {
        var items = new[] { Item(_files.Image("a.png", 10, 10)), Item(_files.Image("b.png", 10, 10)) };
        Directory.CreateDirectory(_files.Path("out"));
        // This file already holds the first target name and must survive; the export takes the
        // next free name with a (2) suffix instead.
        File.WriteAllText(_files.Path("out/Batch - 01 - Exported.png"), "keep");

        var result = await Export(items, RasterExportFormat.Png, new ImageExportOptions { OutputBaseName = "Batch", OutputDpi = 150 });

        // Indexes are two digits starting at 01, and only the colliding name gets the suffix.
        Assert.Equal(["Batch - 01 - Exported (2).png", "Batch - 02 - Exported.png"], result.OutputFiles.Select(Path.GetFileName));
        Assert.Equal("keep", File.ReadAllText(_files.Path("out/Batch - 01 - Exported.png")));
        using var png = new MagickImage(result.OutputFiles[1]);
        Assert.Equal(MagickFormat.Png, png.Format);
        // The density is converted to pixels per inch before it is compared with 150, since it may
        // be read back in other units.
        Assert.Equal(150, png.Density.ChangeUnits(DensityUnit.PixelsPerInch).X, 0);
    }

    [Fact]
    public async Task Applies_the_tag_preset_and_names_the_file_tagged()
    {
        // A red 8-pixel classic border with no divider and no text makes a red outline the tag's
        // only visible mark.
        var tag = new TagPreset { ShowBorder = true, BorderStyle = TagBorderStyle.ClassicSingle, BorderColor = "#FF0000", BorderThickness = 8, ShowDividerLine = false, TextEnabled = false };

        var result = await Export([Item(_files.Image("a.png", 200, 200, "#000000"))], RasterExportFormat.Png, new ImageExportOptions { TagPreset = tag });

        Assert.EndsWith("a - Tagged.png", result.OutputFiles[0]);
        using var image = new MagickImage(result.OutputFiles[0]);
        // The black source contains no red, so any strongly red colour in the histogram shows the
        // border was drawn.
        Assert.Contains(image.Histogram().Keys, color => color.R > 200 && color.G < 60);
    }

    [Fact]
    public async Task Upscales_through_the_engine_by_the_asked_factor()
    {
        // X4 on a 30 x 20 source must yield 120 x 80; the temporary directory is set here so the
        // test can check afterwards that no engine files with the image2pdf-ai- prefix are left.
        var result = await Export([Item(_files.Image("a.png", 30, 20))], RasterExportFormat.Png, new ImageExportOptions { UpscaleMode = AiUpscaleMode.X4, TemporaryDirectory = _files.Path("temp") });

        Assert.EndsWith("a - Upscaled.png", result.OutputFiles[0]);
        using var image = new MagickImage(result.OutputFiles[0]);
        Assert.Equal((120u, 80u), (image.Width, image.Height));
        Assert.Empty(Directory.GetFiles(_files.Path("temp"), "image2pdf-ai-*"));
    }

    [Fact]
    public async Task A_broken_image_is_skipped_when_asked_and_stops_the_batch_otherwise()
    {
        var broken = _files.Text("broken.png", "not an image");
        var items = new[] { Item(broken), Item(_files.Image("good.png", 10, 10)) };
        ConversionFailure? seen = null;

        // The same items run three ways: with a callback that always skips, with no callback, and
        // with only the broken item, where skipping leaves nothing to export.
        var skipped = await Export(items, RasterExportFormat.Jpg, new ImageExportOptions(), (failure, _) => { seen = failure; return Task.FromResult(true); });
        var stopped = await Assert.ThrowsAsync<ImageConversionException>(() => Export(items, RasterExportFormat.Jpg, new ImageExportOptions()));
        var nothing = await Assert.ThrowsAsync<InvalidOperationException>(() => Export([Item(broken)], RasterExportFormat.Jpg, new ImageExportOptions(), (_, _) => Task.FromResult(true)));

        Assert.Equal((1, 1), (skipped.SkippedCount, skipped.OutputFiles.Count));
        Assert.Equal(broken, seen!.FilePath);
        Assert.Equal(broken, stopped.FilePath);
        // With every source skipped, the batch is refused with a message saying no valid images
        // remain.
        Assert.Contains("No valid images", nothing.Message);
        // Neither the skipped run nor the stopped run may leave partial files in out or its
        // subfolders.
        Assert.Empty(Directory.GetFiles(_files.Path("out"), "*.partial", SearchOption.AllDirectories));
    }

    [Fact]
    public async Task An_empty_batch_is_refused_before_any_folder_is_made()
    {
        // The empty list must be refused before the service creates the out folder.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Export([], RasterExportFormat.Png, new ImageExportOptions()));
        Assert.False(Directory.Exists(_files.Path("out")));
    }
}

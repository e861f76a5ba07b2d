/*
 * Converts generated images into a PDF with the conversion service and reads the result back with
 * PdfSharp. The tests check page sizes, image placement, embedding format and resolution. The
 * Convert helper always targets out/doc.pdf and forwards an optional skip callback, progress
 * reporter and cancellation token. Picture takes the first image XObject from a page's resources,
 * and the placement test parses the page's content stream for the matrix that draws the image.
 * Other tests cover broken images, cancellation, and whether an existing file is replaced or kept.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Image2PDFPro.Core.Infrastructure;
using Image2PDFPro.Core.Models;
using Image2PDFPro.Core.Services;
using ImageMagick;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace Image2PDFPro.Core.Tests.Services;

public sealed class PdfConversionServiceTests : IDisposable
{
    /// <summary>
    /// Points per millimetre: 72 points per inch divided by 25.4 mm, about 2.835.
    /// </summary>
    private const double Mm = 72 / 25.4;
    private readonly TestFiles _files = new();
    private readonly PdfConversionService _service;

    public PdfConversionServiceTests() => _service = new PdfConversionService(new FileAppLogger(_files.Path("logs")));

    public void Dispose() => _files.Dispose();

    private ImageDocumentItem Item(uint width, uint height, double dpi = 96, bool alpha = false)
    {
        // A GUID file name stops several items in one test from overwriting each other; the
        // eight-digit colour adds an alpha component, so that image is partly transparent.
        var path = _files.Image($"{Guid.NewGuid():N}.png", width, height, alpha ? "#2050A080" : "#2050A0");
        // The DPI is set only in this metadata record, not in the written PNG.
        return new() { FilePath = path, Metadata = new ImageMetadata(path, (int)width, (int)height, dpi, dpi, "PNG", 0) };
    }

    private Task<ConversionResult> Convert(IReadOnlyList<ImageDocumentItem> items, PdfConversionOptions options,
        Func<ConversionFailure, CancellationToken, Task<bool>>? skip = null, IProgress<ConversionProgress>? progress = null, CancellationToken token = default) =>
        _service.ConvertAsync(items, _files.Path("out/doc.pdf"), options, progress, skip, token);

    private static PdfDictionary Picture(PdfPage page)
    {
        // Expects the page to have an /XObject resource and returns its first entry, which on
        // these single-image pages is the embedded picture.
        var xObjects = page.Resources.Elements.GetDictionary("/XObject")!;
        return xObjects.Elements.GetDictionary(xObjects.Elements.Keys.First())!;
    }

    [Fact]
    public async Task Writes_one_page_per_image_in_order()
    {
        var items = new[] { Item(60, 40), Item(40, 60), Item(50, 50, alpha: true) };
        var reported = new List<int>();

        // SourceIndex is reported from 1, once per image, in input order.
        var result = await Convert(items, new PdfConversionOptions { PageSize = PageSizeMode.A4 }, progress: new SyncProgress<ConversionProgress>(p => reported.Add(p.SourceIndex)));

        Assert.Equal((3, 0), (result.PageCount, result.SkippedCount));
        Assert.Equal([1, 2, 3], reported);
        // Only the final PDF may be left in out, with no temporary file beside it.
        Assert.Equal([result.OutputPath], Directory.GetFiles(_files.Path("out")));
        Assert.Equal(new FileInfo(result.OutputPath).Length, result.FileSizeBytes);
        using var document = PdfReader.Open(result.OutputPath, PdfDocumentOpenMode.Import);
        // A4 is 595 x 842 points; the wide 60 x 40 image gets a landscape page, while the tall and
        // the square images stay portrait.
        Assert.Equal([(842, 595), (595, 842), (595, 842)], document.Pages.Cast<PdfPage>().Select(p => ((int)Math.Round(p.Width.Point), (int)Math.Round(p.Height.Point))));
        // Opaque images are embedded as JPEG; one with transparency as PNG data with a soft mask.
        Assert.Equal("/DCTDecode", Picture(document.Pages[0]).Elements.GetName("/Filter"));
        Assert.True(Picture(document.Pages[2]).Elements.ContainsKey("/SMask"));
    }

    /// <summary>
    /// Traced: 300 x 150 px at 150 DPI is 2 x 1 inches, so 144 x 72 points; Landscape turns Letter
    /// to 792 x 612; Auto gives the wide image a 1008 x 612 Legal page and keeps the square image's
    /// A5 page portrait; the custom 100 x 50 mm page is turned portrait to 50 x 100 mm.
    /// </summary>
    [Theory]
    [InlineData(PageSizeMode.OriginalImageSize, PageOrientation.Landscape, 300u, 150u, 144, 72)]
    [InlineData(PageSizeMode.Letter, PageOrientation.Landscape, 40u, 60u, 792, 612)]
    [InlineData(PageSizeMode.Legal, PageOrientation.Auto, 60u, 40u, 1008, 612)]
    [InlineData(PageSizeMode.A5, PageOrientation.Auto, 50u, 50u, 148 * Mm, 210 * Mm)]
    [InlineData(PageSizeMode.Custom, PageOrientation.Portrait, 60u, 40u, 50 * Mm, 100 * Mm)]
    public async Task Page_size_follows_the_mode_and_the_orientation(PageSizeMode size, PageOrientation orientation, uint width, uint height, double pageWidth, double pageHeight)
    {
        // The custom size is 100 mm wide and 50 mm high; only the Custom row's expected page uses
        // it.
        var options = new PdfConversionOptions { PageSize = size, Orientation = orientation, CustomPageWidthMm = 100, CustomPageHeightMm = 50 };

        var result = await Convert([Item(width, height, dpi: 150)], options);

        using var document = PdfReader.Open(result.OutputPath, PdfDocumentOpenMode.Import);
        // The 0.01-point tolerance absorbs rounding in the millimetre sizes converted through Mm.
        Assert.Equal(pageWidth, document.Pages[0].Width.Point, 0.01);
        Assert.Equal(pageHeight, document.Pages[0].Height.Point, 0.01);
    }

    /// <summary>
    /// Traced for the 200 x 100 mm page, whose centre is at 100, 50 mm: custom 10 mm margins leave
    /// 180 x 80 mm, so the square image fits at 80 mm; Small margins give 90, that is 5 mm each;
    /// FillPage with Medium margins gives 180, filling the width of a 180 x 80 area; OriginalSize
    /// is 400 px at 1016 DPI, which is 10 mm; Custom uses the 50 x 20 mm size.
    /// </summary>
    [Theory]
    [InlineData(ImagePlacement.FitToPage, MarginMode.Custom, 80, 80)]
    [InlineData(ImagePlacement.FitToPage, MarginMode.Small, 90, 90)]
    [InlineData(ImagePlacement.FillPage, MarginMode.Medium, 180, 180)]
    [InlineData(ImagePlacement.OriginalSize, MarginMode.None, 10, 10)]
    [InlineData(ImagePlacement.Custom, MarginMode.None, 50, 20)]
    public async Task Places_the_image_centred_at_its_size_and_embeds_it_at_the_output_dpi(ImagePlacement placement, MarginMode margins, double width, double height)
    {
        // A 10 mm square image (400 px at 1016 DPI) on a 200 x 100 mm page, embedded at 72 DPI.
        var options = new PdfConversionOptions
        {
            PageSize = PageSizeMode.Custom, Orientation = PageOrientation.Landscape, CustomPageWidthMm = 200, CustomPageHeightMm = 100, Placement = placement, Margins = margins,
            CustomMarginMm = 10, CustomImageWidthMm = 50, CustomImageHeightMm = 20, OutputDpi = 72
        };

        var result = await Convert([Item(400, 400, dpi: 1016)], options);

        using var document = PdfReader.Open(result.OutputPath, PdfDocumentOpenMode.Modify);
        var content = Encoding.ASCII.GetString(document.Pages[0].Contents.CreateSingleContent().Stream.UnfilteredValue);
        // The regex takes the scale and translation operands of the cm matrix before /I0 Do and
        // converts them from points to millimetres; the translation must place the image's centre
        // at 100, 50 mm.
        var matrix = Regex.Match(content, @"q (\S+) 0 0 (\S+) (\S+) (\S+) cm /I0 Do").Groups.Values.Skip(1).Select(g => double.Parse(g.Value, CultureInfo.InvariantCulture) / Mm).ToArray();
        Assert.Equal([width, height, 100 - width / 2, 50 - height / 2], matrix, (a, b) => Math.Abs(a - b) < 0.01);
        // Expected embedded width: the larger placed side in inches at 72 DPI, capped at the 400
        // source pixels; for example, 80 mm gives about 227 px, and 180 mm gives about 510, which
        // is capped to 400.
        var pixels = Math.Min(400, Math.Max(width, height) / 25.4 * 72);
        Assert.InRange(Picture(document.Pages[0]).Elements.GetInteger("/Width"), pixels - 1, pixels + 1);
    }

    [Fact]
    public async Task Upscaled_pages_keep_the_source_print_size()
    {
        // X2 doubles the 72 x 36 pixels, but the page keeps the source print size: 72 px at 72 DPI
        // is one inch, that is 72 points.
        var options = new PdfConversionOptions { PageSize = PageSizeMode.OriginalImageSize, UpscaleMode = AiUpscaleMode.X2, OutputDpi = 150 };

        var result = await Convert([Item(72, 36, dpi: 72)], options);

        using var document = PdfReader.Open(result.OutputPath, PdfDocumentOpenMode.Import);
        Assert.Equal((72d, 36d), (document.Pages[0].Width.Point, document.Pages[0].Height.Point));
        // The upscaler's PNG has an alpha channel that is opaque throughout, so it is still JPEG.
        Assert.Equal((144, "/DCTDecode"), (Picture(document.Pages[0]).Elements.GetInteger("/Width"), Picture(document.Pages[0]).Elements.GetName("/Filter")));
    }

    [Fact]
    public async Task A_broken_image_is_skipped_when_the_callback_says_so_and_stops_the_run_otherwise()
    {
        // The metadata describes a valid 1 x 1 PNG, so the failure comes from reading the file's
        // content.
        var broken = new ImageDocumentItem { FilePath = _files.Text("broken.png", "not an image"), Metadata = new ImageMetadata("broken.png", 1, 1, 96, 96, "PNG", 0) };
        var items = new[] { Item(20, 20), broken, Item(20, 20) };
        var failures = new List<string>();

        var skipped = await Convert(items, new PdfConversionOptions(), (failure, _) => { failures.Add(failure.FilePath); return Task.FromResult(true); });
        // The skipped run's PDF is deleted so that the final check can demand an empty out folder
        // after the stopped and the all-skipped runs.
        File.Delete(skipped.OutputPath);
        var stopped = await Assert.ThrowsAsync<ImageConversionException>(() => Convert(items, new PdfConversionOptions()));
        // With its only image skipped no page remains, and the run throws
        // InvalidOperationException instead of writing a file.
        var nothing = await Assert.ThrowsAsync<InvalidOperationException>(() => Convert([broken], new PdfConversionOptions(), (_, _) => Task.FromResult(true)));

        Assert.Equal((2, 1), (skipped.PageCount, skipped.SkippedCount));
        Assert.Equal([broken.FilePath], failures);
        Assert.Equal(broken.FilePath, stopped.FilePath);
        Assert.Empty(Directory.GetFiles(_files.Path("out"), "*", SearchOption.AllDirectories));
    }

    [Fact]
    public async Task Cancelling_leaves_no_file()
    {
        using var cancellation = new CancellationTokenSource();

        // The first progress report cancels the token during the run; ThrowsAnyAsync also accepts
        // subtypes such as TaskCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Convert([Item(20, 20), Item(20, 20)], new PdfConversionOptions(), progress: new SyncProgress<ConversionProgress>(_ => cancellation.Cancel()), token: cancellation.Token));

        Assert.Empty(Directory.GetFiles(_files.Path("out"), "*", SearchOption.AllDirectories));
    }

    [Fact]
    public async Task An_existing_file_is_replaced_only_when_asked()
    {
        Directory.CreateDirectory(_files.Path("out"));
        File.WriteAllText(_files.Path("out/doc.pdf"), "old");

        // With ReplaceExisting off, the new PDF takes the next free name doc (2).pdf and the old
        // file stays; with it on, doc.pdf is overwritten, which leaves two files in all.
        var kept = await Convert([Item(20, 20)], new PdfConversionOptions { ReplaceExisting = false });
        var replaced = await Convert([Item(20, 20)], new PdfConversionOptions { ReplaceExisting = true });

        Assert.Equal(_files.Path("out/doc (2).pdf"), kept.OutputPath);
        Assert.Equal(_files.Path("out/doc.pdf"), replaced.OutputPath);
        // The start of the file must now be PDF data rather than the old text.
        Assert.StartsWith("%PDF", File.ReadAllText(replaced.OutputPath));
        Assert.Equal(2, Directory.GetFiles(_files.Path("out")).Length);
    }
}

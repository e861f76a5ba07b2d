/*
 * Runs one multi-format export that writes a PDF, plus a JPG and a PNG for each image, under the
 * base name Run. It then checks the counts, the file names and the progress reports. Progress goes
 * through SyncProgress, so the report list is complete when the await returns.
 */
using Image2PDFPro.Core.Infrastructure;
using Image2PDFPro.Core.Models;
using Image2PDFPro.Core.Services;

namespace Image2PDFPro.Core.Tests.Services;

public sealed class MultiFormatExportServiceTests : IDisposable
{
    private readonly TestFiles _files = new();

    public void Dispose() => _files.Dispose();

    [Fact]
    public async Task Writes_pdf_jpg_and_png_under_one_base_name_with_overall_progress()
    {
        var items = new[] { "a.png", "b.jpg" }.Select(name => _files.Image(name, 30, 20))
            .Select(path => new ImageDocumentItem { FilePath = path, Metadata = new ImageMetadata(path, 30, 20, 96, 96, "PNG", 0) }).ToArray();
        var reports = new List<MultiFormatExportProgress>();
        var service = new MultiFormatExportService(new FileAppLogger(_files.Path("logs")));

        var result = await service.ExportAsync(items, _files.Path("out"), "Run", new OutputFormatSelection(true, true, true), new PdfConversionOptions(),
            new ImageExportOptions(), new SyncProgress<MultiFormatExportProgress>(reports.Add), null, CancellationToken.None);

        Assert.Equal((2, 2, 2), (result.Pdf!.PageCount, result.JpgCount, result.PngCount));
        // The expected PDF path comes from the service's own PdfPath helper, here the out folder
        // joined with Run.pdf.
        Assert.Equal(MultiFormatExportService.PdfPath(_files.Path("out"), "Run"), result.Pdf.OutputPath);
        Assert.Equal(["Run - 01 - Exported.jpg", "Run - 01 - Exported.png", "Run - 02 - Exported.jpg", "Run - 02 - Exported.png", "Run.pdf"],
            Directory.GetFiles(_files.Path("out")).Select(Path.GetFileName).Order());
        // Each format is a third of the run: the PNG part starts at two thirds, and the run ends at 100.
        Assert.Equal(reports.Select(r => r.Percentage).Order(), reports.Select(r => r.Percentage));
        Assert.Equal(200d / 3, reports.First(r => r.Status.StartsWith("Exporting PNG")).Percentage, 0.001);
        Assert.Equal(100, reports[^1].Percentage);
    }
}

/*
 * Checks three image helpers. The metadata reader returns size, DPI and format, and uses 96 DPI
 * when the file stores none. The thumbnail maker rotates and shrinks images to fit.
 * SupportedImages filters paths by extension and walks folders, optionally recursively.
 */
using Image2PDFPro.Core.Services;
using ImageMagick;

namespace Image2PDFPro.Core.Tests.Services;

public sealed class ImageInfoServicesTests : IDisposable
{
    private readonly TestFiles _files = new();

    public void Dispose() => _files.Dispose();

    [Fact]
    public async Task Metadata_reads_size_and_dpi_and_falls_back_to_96()
    {
        var service = new ImageMetadataService();

        var withDpi = await service.ReadAsync(_files.Image("a.jpg", 40, 30, dpi: 300));
        var without = await service.ReadAsync(_files.Image("b.png", 5, 6));
        var png = await service.ReadAsync(_files.Image("c.png", 5, 6, dpi: 150));

        Assert.Equal((40, 30, 300d, "JPEG"), (withDpi.PixelWidth, withDpi.PixelHeight, withDpi.DpiX, withDpi.Format));
        Assert.Equal(96, without.DpiY);
        Assert.Equal(150, png.DpiX, 0);
        // A .gif name is refused as unsupported, while a missing file throws
        // FileNotFoundException, so the two cases stay apart.
        await Assert.ThrowsAsync<NotSupportedException>(() => service.ReadAsync(_files.Text("a.gif", "x")));
        await Assert.ThrowsAsync<FileNotFoundException>(() => service.ReadAsync(_files.Path("gone.png")));
    }

    [Fact]
    public async Task Thumbnail_is_rotated_and_shrunk_to_fit_but_never_enlarged()
    {
        var service = new ThumbnailService();
        var path = _files.Image("a.png", 400, 200);

        // Rotating the 400 x 200 image by -90 degrees gives 200 x 400, which is halved to fit the
        // 100 x 100 box as 50 x 100; the returned bytes decode as JPEG.
        using var rotated = new MagickImage(await service.CreateAsync(path, -90, 100, 100));
        // A 20 x 10 image already fits the 100 x 100 box and keeps its size.
        using var small = new MagickImage(await service.CreateAsync(_files.Image("s.png", 20, 10), 0, 100, 100));

        Assert.Equal((50u, 100u, MagickFormat.Jpeg), (rotated.Width, rotated.Height, rotated.Format));
        Assert.Equal((20u, 10u), (small.Width, small.Height));
    }

    [Fact]
    public void Supported_images_match_extensions_without_case_and_enumerate_folders()
    {
        Directory.CreateDirectory(_files.Path("sub"));
        var top = _files.Image("B.PNG", 2, 2);
        var nested = _files.Image("sub/a.jpg", 2, 2);
        _files.Text("notes.txt", "x");

        // Duplicates are dropped without regard to case, keeping the first spelling, and the .gif
        // and extensionless names are filtered out.
        Assert.Equal(["a.JPG", "b.webp"], SupportedImages.DistinctSupportedPaths(["a.JPG", "A.jpg", "b.webp", "c.gif", "noext"]));
        Assert.Equal([top], SupportedImages.EnumerateFolder(_files.Root, recursive: false));
        // Recursive enumeration adds the nested JPG after the top-level PNG; the text file is
        // never listed.
        Assert.Equal([top, nested], SupportedImages.EnumerateFolder(_files.Root, recursive: true));
    }
}

using Image2PDFPro.Core.Interfaces;
using Image2PDFPro.Core.Models;
using ImageMagick;

namespace Image2PDFPro.Core.Services;

public sealed class ImageMetadataService : IImageMetadataService
{
    public Task<ImageMetadata> ReadAsync(string filePath, CancellationToken cancellationToken = default)
    {
        return Task.Run(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!SupportedImages.IsSupported(filePath))
                throw new NotSupportedException("This image format is not supported.");
            var file = new FileInfo(filePath);
            if (!file.Exists) throw new FileNotFoundException("The image file no longer exists.", filePath);
            // Read geometry without Magick's full-image pixel-format/channel
            // statistics. Those statistics decode the complete bitmap and are
            // unnecessary for PDF sizing/placement.
            var info = new MagickImageInfo(filePath);
            // A missing density, or one outside 10..2400 or not finite, falls back to 96 DPI. PNG
            // stores its density per centimetre, so it is converted to pixels per inch first.
            var density = info.Density?.ChangeUnits(DensityUnit.PixelsPerInch);
            var dpiX = NormalizeDpi(density?.X ?? 96);
            var dpiY = NormalizeDpi(density?.Y ?? 96);
            // The checked casts throw OverflowException if the width or height exceeds
            // int.MaxValue.
            return new ImageMetadata(
                filePath,
                checked((int)info.Width),
                checked((int)info.Height),
                dpiX,
                dpiY,
                info.Format.ToString().ToUpperInvariant(),
                file.Length);
        }, cancellationToken);
    }

    private static double NormalizeDpi(double value) =>
        double.IsFinite(value) && value is >= 10 and <= 2400 ? value : 96;
}

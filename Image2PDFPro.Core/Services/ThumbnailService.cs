/*
 * Builds a small JPEG preview with the same orientation and rotation rules as export, shrunk to
 * fit the given bounds.
 */
using Image2PDFPro.Core.Interfaces;
using ImageMagick;

namespace Image2PDFPro.Core.Services;

public sealed class ThumbnailService : IThumbnailService
{
    public Task<byte[]> CreateAsync(string filePath, int rotationDegrees, int maxWidth, int maxHeight, CancellationToken cancellationToken = default)
    {
        return Task.Run(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            using var image = new MagickImage(filePath);
            image.AutoOrient();
            if (NormalizeRotation(rotationDegrees) != 0) image.Rotate(NormalizeRotation(rotationDegrees));
            image.BackgroundColor = MagickColors.White;
            // Flattened onto white because the preview is encoded as JPEG.
            image.Alpha(AlphaOption.Remove);
            var geometry = new MagickGeometry((uint)maxWidth, (uint)maxHeight)
            {
                IgnoreAspectRatio = false,
                Greater = true
            };
            image.Resize(geometry);
            image.Strip();
            image.Format = MagickFormat.Jpeg;
            image.Quality = 82;
            cancellationToken.ThrowIfCancellationRequested();
            return image.ToByteArray();
        }, cancellationToken);
    }

    /// <summary>
    /// This brings any integer into 0..359, so -90 becomes 270.
    /// </summary>
    private static double NormalizeRotation(int value) => ((value % 360) + 360) % 360;
}

using System.Windows.Media.Imaging;
using Image2PDFPro.Core.Models;
using ImageMagick;

namespace Image2PDFPro.UI.ViewModels;

/// <summary>
/// One image in the project list; the rotation is kept on the Core item, which the export reads.
/// </summary>
public sealed class ImageItemViewModel(ImageDocumentItem item, BitmapSource? thumbnail)
{
    public ImageDocumentItem Item { get; } = item;

    public string FilePath => Item.FilePath;

    public string FileName => Path.GetFileName(Item.FilePath);

    public int RotationDegrees => Item.RotationDegrees;

    public BitmapSource? Thumbnail { get; } = thumbnail;

    /// <summary>
    /// WPF cannot decode every format the Core writes (WebP among them), so the bytes are decoded
    /// by Magick.NET and handed over as PNG. The bitmap is frozen so any thread may use it.
    /// </summary>
    public static BitmapSource ToBitmap(byte[] bytes)
    {
        using var image = new MagickImage(bytes);
        image.Format = MagickFormat.Png;
        using var stream = new MemoryStream(image.ToByteArray());
        var bitmap = new BitmapImage();
        bitmap.BeginInit();
        // OnLoad reads the whole stream now, so it can be disposed after EndInit.
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        bitmap.StreamSource = stream;
        bitmap.EndInit();
        bitmap.Freeze();
        return bitmap;
    }
}

namespace Image2PDFPro.Core.Models;

/// <summary>
/// Raised when an image fails and the failure is not skipped; FilePath names the source image.
/// </summary>
public sealed class ImageConversionException(string message, string filePath, Exception inner) : Exception(message, inner)
{
    public string FilePath { get; } = filePath;
}

/*
 * Contract for reading an image file's metadata asynchronously, with optional cancellation.
 */
using Image2PDFPro.Core.Models;
namespace Image2PDFPro.Core.Interfaces;
public interface IImageMetadataService{Task<ImageMetadata> ReadAsync(string filePath,CancellationToken cancellationToken=default);}

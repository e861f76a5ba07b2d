/*
 * Contract returning image bytes for a file at a rotation, bounded by maximum width and height.
 */
namespace Image2PDFPro.Core.Interfaces;
public interface IThumbnailService{Task<byte[]> CreateAsync(string filePath,int rotationDegrees,int maxWidth,int maxHeight,CancellationToken cancellationToken=default);}

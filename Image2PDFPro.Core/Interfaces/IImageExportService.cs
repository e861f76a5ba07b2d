/*
 * Contract for writing images as JPG or PNG files into a directory, with optional progress and an
 * async callback given each failure.
 */
using Image2PDFPro.Core.Models;
namespace Image2PDFPro.Core.Interfaces;
public interface IImageExportService{Task<ImageExportResult> ExportAsync(IReadOnlyList<ImageDocumentItem> images,string outputDirectory,RasterExportFormat format,ImageExportOptions options,IProgress<ConversionProgress>? progress,Func<ConversionFailure,CancellationToken,Task<bool>>? shouldSkipFailure,CancellationToken cancellationToken);}

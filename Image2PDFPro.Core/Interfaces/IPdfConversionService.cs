/*
 * Contract for building one PDF from images, with options, optional progress and an async callback
 * that receives each failure.
 */
using Image2PDFPro.Core.Models;
namespace Image2PDFPro.Core.Interfaces;
public interface IPdfConversionService{Task<ConversionResult> ConvertAsync(IReadOnlyList<ImageDocumentItem> images,string outputPath,PdfConversionOptions options,IProgress<ConversionProgress>? progress,Func<ConversionFailure,CancellationToken,Task<bool>>? shouldSkipFailure,CancellationToken cancellationToken);}

/*
 * Enumerations shared by the PDF and image-export settings: page size and orientation, image
 * placement and quality, theme, raster format, margins, upscale factor, and the tag overlay's
 * position, alignment, logo slot, border style and border text placement.
 */
namespace Image2PDFPro.Core.Models;

public enum PageSizeMode { OriginalImageSize, A4, A3, A5, Letter, Legal, Custom }
public enum PageOrientation { Auto, Portrait, Landscape }
public enum ImagePlacement { FitToPage, FillPage, OriginalSize, Custom }
public enum ImageQuality { Maximum, High, Medium, Compressed }
public enum AppTheme { Light, Dark, System }
public enum RasterExportFormat { Jpg, Png }
public enum MarginMode { None, Small, Medium, Custom }
/// <summary>
/// Each value equals its scale factor, so Off is 1 and casting X4 to int gives 4;
/// default(AiUpscaleMode) is 0, which is not a named member.
/// </summary>
public enum AiUpscaleMode { Off = 1, X2 = 2, X4 = 4, X6 = 6, X8 = 8 }
public enum TagPosition { TopLeft, TopCenter, TopRight, BottomLeft, BottomCenter, BottomRight }
public enum TagTextAlignment { Left, Center, Right }
public enum TagLogoSlot { Primary, Secondary }
public enum TagBorderStyle
{
    ClassicSingle,
    ElegantDouble,
    TripleFrame,
    ModernCorners,
    ArtDeco,
    FilmStrip,
    GalleryMat,
    BlueprintGrid,
    DiamondCorners,
    BracketFrame,
    MinimalInset,
    RibbonEdges,
    TechCircuit,
    Heritage,
    StudioMarks
}

public enum TagBorderTextPosition { TopHorizontal, BottomHorizontal, LeftVertical, RightVertical }

namespace Image2PDFPro.UI.Views;

/// <summary>
/// The answer of MissingTagAssetWindow: pick the logo file again, or drop it from the preset.
/// </summary>
public enum MissingTagAssetChoice
{
    LocateFile,
    RemoveAsset
}

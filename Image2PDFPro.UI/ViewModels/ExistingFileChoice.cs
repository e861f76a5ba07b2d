namespace Image2PDFPro.UI.ViewModels;

/// <summary>
/// The answer when the PDF to be written already exists: replace it, write under a free name, or
/// go back without exporting.
/// </summary>
public enum ExistingFileChoice { Replace, CreateNew, Cancel }

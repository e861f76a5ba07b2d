/*
 * Holds an output folder path paired with a base name, as one immutable value.
 */
namespace Image2PDFPro.UI.ViewModels;

public sealed record OutputDestination(
    string FolderPath,
    string BaseName);

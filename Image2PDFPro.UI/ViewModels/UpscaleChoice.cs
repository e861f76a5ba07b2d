/*
 * Pairs a display label with an upscale mode, marked enabled unless stated otherwise.
 */
using Image2PDFPro.Core.Models;

namespace Image2PDFPro.UI.ViewModels;

public sealed record UpscaleChoice(string Label, AiUpscaleMode Mode, bool IsEnabled = true)
{
    /// <summary>
    /// Replaces the record's default member listing, so anything that calls ToString shows only the
    /// label.
    /// </summary>
    public override string ToString() => Label;
}

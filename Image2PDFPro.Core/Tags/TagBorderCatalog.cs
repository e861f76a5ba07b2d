/*
 * Pairs each border style and each text position with a fixed display label, in the order a picker
 * lists them. Both record types override ToString to return only the label, so a list control
 * bound to these lists shows that text. Find maps a stored enum value back to its entry so a
 * picker can preselect it.
 */
using Image2PDFPro.Core.Models;

namespace Image2PDFPro.Core.Tags;

public sealed record TagBorderChoice(TagBorderStyle Style, string Name)
{
    /// <summary>
    /// Returning only Name replaces the record's default text, which would print every property.
    /// </summary>
    public override string ToString() => Name;
}

public sealed record TagBorderTextPositionChoice(TagBorderTextPosition Position, string Name)
{
    public override string ToString() => Name;
}

public static class TagBorderCatalog
{
    /// <summary>
    /// The list order is the numbered order shown to the user.
    /// </summary>
    public static IReadOnlyList<TagBorderChoice> Choices { get; } =
    [
        new(TagBorderStyle.ClassicSingle, "01 • Classic Single"),
        new(TagBorderStyle.ElegantDouble, "02 • Elegant Double"),
        new(TagBorderStyle.TripleFrame, "03 • Triple Frame"),
        new(TagBorderStyle.ModernCorners, "04 • Modern Corners"),
        new(TagBorderStyle.ArtDeco, "05 • Art Deco"),
        new(TagBorderStyle.FilmStrip, "06 • Film Strip"),
        new(TagBorderStyle.GalleryMat, "07 • Gallery Mat"),
        new(TagBorderStyle.BlueprintGrid, "08 • Blueprint Grid"),
        new(TagBorderStyle.DiamondCorners, "09 • Diamond Corners"),
        new(TagBorderStyle.BracketFrame, "10 • Bracket Frame"),
        new(TagBorderStyle.MinimalInset, "11 • Minimal Inset"),
        new(TagBorderStyle.RibbonEdges, "12 • Ribbon Edges"),
        new(TagBorderStyle.TechCircuit, "13 • Tech Circuit"),
        new(TagBorderStyle.Heritage, "14 • Heritage"),
        new(TagBorderStyle.StudioMarks, "15 • Studio Marks")
    ];
    public static IReadOnlyList<TagBorderTextPositionChoice> TextPositions { get; } =
    [
        new(TagBorderTextPosition.TopHorizontal, "Top • Horizontal"),
        new(TagBorderTextPosition.BottomHorizontal, "Bottom • Horizontal"),
        new(TagBorderTextPosition.LeftVertical, "Left • Vertical"),
        new(TagBorderTextPosition.RightVertical, "Right • Vertical")
    ];
    /// <summary>
    /// Both Find overloads scan with First, so a value with no entry throws
    /// InvalidOperationException instead of returning null; for example,
    /// Find(TagBorderStyle.Heritage) returns the entry labelled "14 • Heritage".
    /// </summary>
    public static TagBorderChoice Find(TagBorderStyle style) => Choices.First(choice => choice.Style == style);
    public static TagBorderTextPositionChoice Find(TagBorderTextPosition position) => TextPositions.First(choice => choice.Position == position);
}

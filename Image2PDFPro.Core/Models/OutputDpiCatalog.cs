namespace Image2PDFPro.Core.Models;

/// <summary>
/// The output resolutions a user can choose; any other requested value is mapped onto the nearest
/// of them, and a tie goes to the lower one.
/// </summary>
public static class OutputDpiCatalog
{
    public static IReadOnlyList<int> Values { get; } = [72, 96, 150, 200, 300, 600];

    public static int Normalize(int requested) =>
        Values.MinBy(value => Math.Abs((long)value - requested));
}

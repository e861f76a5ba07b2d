using ImageMagick;

namespace Image2PDFPro.Core.Tests;

/// <summary>
/// A temporary folder per test, with images made by Magick.NET.
/// </summary>
public sealed class TestFiles : IDisposable
{
    public string Root { get; } = Directory.CreateTempSubdirectory("image2pdf-tests-").FullName;

    public string Path(string name) => System.IO.Path.Combine(Root, name);

    public string Image(string name, uint width, uint height, string color = "#2050A0", double dpi = 0)
    {
        using var image = new MagickImage(new MagickColor(color), width, height);
        if (dpi > 0) image.Density = new Density(dpi, dpi, DensityUnit.PixelsPerInch);
        image.Write(Path(name));
        return Path(name);
    }

    public string Text(string name, string content)
    {
        File.WriteAllText(Path(name), content);
        return Path(name);
    }

    public void Dispose()
    {
        try { Directory.Delete(Root, true); }
        catch { }
    }
}

/// <summary>
/// Reports on the caller's thread, so a test reads every report as soon as the run returns.
/// </summary>
internal sealed class SyncProgress<T>(Action<T> report) : IProgress<T>
{
    public void Report(T value) => report(value);
}

// Stand-in for the AI upscaling engine, an outside program that is not available here. It takes
// the engine's command line (-i input -o output -s scale -g device), scales the input by the asked
// factor with Magick.NET instead of a neural network, prints its progress as "NN.NN%" lines on
// standard error, and exits with 2 for an input it cannot read, 1 for a bad command line.
using ImageMagick;

var options = new Dictionary<string, string>();
for (var index = 0; index + 1 < args.Length; index += 2) options[args[index]] = args[index + 1];
if (!options.TryGetValue("-i", out var input) || !options.TryGetValue("-o", out var output) ||
    !options.TryGetValue("-s", out var scaleText) || !int.TryParse(scaleText, out var scale) || scale is not (2 or 4 or 6 or 8))
{
    Console.Error.WriteLine("usage: upscaler -i input.png -o output.png -s 2|4|6|8 [-g auto|device]");
    return 1;
}

MagickImage image;
try { image = new MagickImage(input); }
catch (MagickException exception)
{
    Console.Error.WriteLine($"decode image {input} failed: {exception.Message}");
    return 2;
}

using (image)
{
    Console.Error.WriteLine("0.00%");
    image.FilterType = FilterType.Lanczos;
    image.Resize(image.Width * (uint)scale, image.Height * (uint)scale);
    Console.Error.WriteLine("50.00%");
    image.Write(output, MagickFormat.Png32);
    Console.Error.WriteLine("100.00%");
}
return 0;

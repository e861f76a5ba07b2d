/*
 * Builds the tag font list once, on first use, from a built-in Arial entry plus the entries in
 * fonts/catalog.json under the application base directory. It also turns a font id and a bold flag
 * into either a font file path or the family name "Arial". Every catalog path must pass
 * ResolveSafePath, which rejects paths outside the base directory. A rejected path or bad JSON
 * ends loading early: the list then keeps only the entries added so far, unsorted.
 */
using System.IO;
using System.Text.Json;

namespace Image2PDFPro.Core.Tags;
public sealed record TagFontChoice(string Id, string DisplayName, string Category, string? RegularFile, string? BoldFile)
{
    /// <summary>
    /// Unknown codes, including the "DISPLAY" default given at load, map to "Display".
    /// </summary>
    public string CategoryLabel => Category switch
    {
        "SANS_SERIF" => "Sans / Arial-like",
        "SERIF" => "Serif",
        "HANDWRITING" => "Cursive / Handwriting",
        "MONOSPACE" => "Monospace",
        _ => "Display"
    };
    public override string ToString() => $"{DisplayName} — {CategoryLabel}";
}

public static class TagFontCatalog
{
    public const string DefaultFontId = "arial";
    /// <summary>
    /// Lazy runs LoadChoices only on the first read of Choices and reuses the result.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<TagFontChoice>> CachedChoices = new(LoadChoices);
    public static IReadOnlyList<TagFontChoice> Choices => CachedChoices.Value;

    /// <summary>
    /// The id match ignores case, and a null or unknown id falls back to Choices[0], where loading
    /// places the built-in Arial entry.
    /// </summary>
    public static TagFontChoice Find(string? id)
        => Choices.FirstOrDefault(font => font.Id.Equals(id, StringComparison.OrdinalIgnoreCase)) ?? Choices[0];

    public static string ResolveFont(string? id, bool bold)
    {
        var font = Find(id);
        // When bold is requested but no bold file is set, the regular file is used.
        var configured = bold ? font.BoldFile ?? font.RegularFile : font.RegularFile;
        // The built-in Arial entry has no files, so it always resolves to the family name.
        if (string.IsNullOrWhiteSpace(configured)) return "Arial";
        // Loaded paths already passed this check during loading, so the call does not throw for
        // them.
        var path = ResolveSafePath(AppContext.BaseDirectory, configured);
        return File.Exists(path) ? path : "Arial";
    }

    private static IReadOnlyList<TagFontChoice> LoadChoices()
    {
        var choices = new List<TagFontChoice>
        {
            new(DefaultFontId, "Arial (System)", "SANS_SERIF", null, null)
        };

        var path = Path.Combine(AppContext.BaseDirectory, "fonts", "catalog.json");
        if (!File.Exists(path)) return choices;

        try
        {
            var json = File.ReadAllText(path);
            var entries = JsonSerializer.Deserialize<List<CatalogEntry>>(json, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            }) ?? [];

            foreach (var entry in entries)
            {
                if (string.IsNullOrWhiteSpace(entry.Id) || string.IsNullOrWhiteSpace(entry.DisplayName) || string.IsNullOrWhiteSpace(entry.RegularFile)) continue;
                // These calls only validate the paths; a throw skips the rest of the entries and
                // goes to the catch.
                _ = ResolveSafePath(AppContext.BaseDirectory, entry.RegularFile);
                if (!string.IsNullOrWhiteSpace(entry.BoldFile)) _ = ResolveSafePath(AppContext.BaseDirectory, entry.BoldFile);
                // The original relative paths are stored, and ResolveFont resolves them again.
                choices.Add(new TagFontChoice(entry.Id.Trim(), entry.DisplayName.Trim(), entry.Category?.Trim() ?? "DISPLAY", entry.RegularFile, entry.BoldFile));
            }
        }
        catch
        {
            // Broken bundled font metadata must not stop the desktop shell from launching.
            return choices;
        }

        // The default id sorts first, and the rest sort by display name, ignoring case.
        return choices
            .OrderBy(font => font.Id == DefaultFontId ? 0 : 1)
            .ThenBy(font => font.DisplayName, StringComparer.CurrentCultureIgnoreCase)
            .ToArray();
    }

    private static string ResolveSafePath(string root, string relativePath)
    {
        if (Path.IsPathRooted(relativePath)) throw new InvalidDataException("A bundled font path is invalid.");
        // The trailing separator keeps a sibling directory such as "app2" from matching the root
        // "app" as a prefix.
        var rootFull = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var candidate = Path.GetFullPath(Path.Combine(root, relativePath.Replace('/', Path.DirectorySeparatorChar)));
        if (!candidate.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("A bundled font path is unsafe.");
        return candidate;
    }

    private sealed class CatalogEntry
    {
        /// <summary>
        /// Empty defaults let missing JSON fields fail the whitespace checks.
        /// </summary>
        public string Id { get; set; } = string.Empty;
        public string DisplayName { get; set; } = string.Empty;
        public string? Category { get; set; }
        public string RegularFile { get; set; } = string.Empty;
        public string? BoldFile { get; set; }
    }
}

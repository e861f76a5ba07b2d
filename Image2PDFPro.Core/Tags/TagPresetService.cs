/*
 * Keeps tag presets on disk, one folder per preset under a root directory, each holding a
 * preset.json and up to two logo image files, and moves presets in and out through zip packages.
 * SaveAsync is the single write path: import, duplicate and both logo-removal methods all finish
 * by calling it. It fixes the ID and name, copies or deletes the logo files, then writes the JSON.
 * Export builds a manifest plus per-preset JSON and logo entries in a temporary zip that replaces
 * the target only when complete. Import checks and extracts the whole package into a temporary
 * folder before saving any preset, then renames presets whose names collide.
 */
using System.Collections.Generic;
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Serialization;
using ImageMagick;
using Image2PDFPro.Core.Interfaces;
using Image2PDFPro.Core.Models;

namespace Image2PDFPro.Core.Tags;

public sealed class TagPresetService
{
    /// <summary>
    /// Import accepts only this format string and versions from MinimumSupportedPackageVersion to
    /// PackageVersion. Export writes these values through the manifest's defaults.
    /// </summary>
    private const string PackageFormat = "Image2PDFPro.TagPackage";
    private const int PackageVersion = 3;
    private const int MinimumSupportedPackageVersion = 1;
    /// <summary>
    /// Import-only limit on the number of zip entries, directories included.
    /// </summary>
    private const int MaximumPackageEntries = 1600;
    private const int MaximumPresets = 500;
    /// <summary>
    /// Bounds both the package file on disk and the sum of the uncompressed entry lengths the
    /// archive declares.
    /// </summary>
    private const long MaximumPackageBytes = 256L * 1024 * 1024;
    /// <summary>
    /// Applied to manifest.json and to each preset.json inside a package.
    /// </summary>
    private const long MaximumJsonBytes = 1L * 1024 * 1024;
    /// <summary>
    /// Applied per logo on both export and import.
    /// </summary>
    private const long MaximumLogoBytes = 64L * 1024 * 1024;
    /// <summary>
    /// Shared by preset.json on disk and by package entries, so a change here alters both formats.
    /// Enums are written as names rather than numbers.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true, Converters = { new JsonStringEnumConverter() } };

    private readonly string _root;
    private readonly IAppLogger? _logger;

    public TagPresetService(IAppLogger? logger = null, string? root = null)
    {
        _logger = logger;
        // Creating the root up front lets LoadAll enumerate it without a missing-directory error.
        _root = root ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Image2PDF Pro", "Tags");
        Directory.CreateDirectory(_root);
    }

    public string RootDirectory => _root;

    /// <summary>
    /// Searches the root recursively, so a preset.json in any subfolder counts. Logo paths and
    /// StorageDirectory are rebuilt from the folder where each JSON was found. A preset that fails
    /// to parse is logged and skipped instead of failing the whole load.
    /// </summary>
    public IReadOnlyList<TagPreset> LoadAll()
    {
        var presets = new List<TagPreset>();
        foreach (var jsonPath in Directory.EnumerateFiles(_root, "preset.json", SearchOption.AllDirectories))
        {
            try
            {
                var preset = JsonSerializer.Deserialize<TagPreset>(File.ReadAllText(jsonPath), JsonOptions);
                // A preset with a blank Id or Name is dropped without logging.
                if (preset is null || string.IsNullOrWhiteSpace(preset.Id) || string.IsNullOrWhiteSpace(preset.Name)) continue;
                preset.StorageDirectory = Path.GetDirectoryName(jsonPath);
                preset.LogoPath = string.IsNullOrWhiteSpace(preset.LogoFileName) ? null : Path.Combine(preset.StorageDirectory!, preset.LogoFileName);
                preset.SecondaryLogoPath = string.IsNullOrWhiteSpace(preset.SecondaryLogoFileName) ? null : Path.Combine(preset.StorageDirectory!, preset.SecondaryLogoFileName);
                presets.Add(preset);
            }
            catch (Exception ex)
            {
                _logger?.Error($"Unable to load tag preset {Path.GetFileName(Path.GetDirectoryName(jsonPath))}", ex);
            }
        }
        // Sorted by name using the current culture, ignoring case.
        return presets.OrderBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase).ToArray();
    }

    /// <summary>
    /// Passes null for the secondary source, so the preset's current SecondaryLogoFileName decides
    /// what happens to the secondary logo.
    /// </summary>
    public Task<TagPreset> SaveAsync(TagPreset preset, string? sourceLogoPath = null, CancellationToken cancellationToken = default)
        => SaveAsync(preset, sourceLogoPath, null, cancellationToken);

    public async Task<TagPreset> SaveAsync(TagPreset preset, string? sourceLogoPath, string? sourceSecondaryLogoPath, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(preset);
        // Any parseable GUID form becomes 32 lowercase hex digits, e.g. "{0F8FAFC0-…}" becomes
        // "0f8fafc0…". A blank or non-GUID ID is replaced with a new one, which is how a new
        // preset gets its folder.
        preset.Id = NormalizeId(preset.Id);
        preset.Name = string.IsNullOrWhiteSpace(preset.Name) ? "Untitled Tag" : preset.Name.Trim();
        var directory = Path.Combine(_root, preset.Id);
        Directory.CreateDirectory(directory);

        (preset.LogoFileName, preset.LogoPath) = await SaveLogoAssetAsync(directory, "logo", preset.LogoFileName, sourceLogoPath, cancellationToken).ConfigureAwait(false);
        (preset.SecondaryLogoFileName, preset.SecondaryLogoPath) = await SaveLogoAssetAsync(directory, "logo2", preset.SecondaryLogoFileName, sourceSecondaryLogoPath, cancellationToken).ConfigureAwait(false);

        preset.StorageDirectory = directory;
        // Stamped on every save, imports included, so a timestamp read from a package is replaced.
        preset.UpdatedUtc = DateTimeOffset.UtcNow;
        var jsonPath = Path.Combine(directory, "preset.json");
        var jsonTemp = jsonPath + ".tmp";
        // Writing to a .tmp file and then moving it over the target means preset.json is never
        // left half-written.
        await File.WriteAllTextAsync(jsonTemp, JsonSerializer.Serialize(preset, JsonOptions), cancellationToken).ConfigureAwait(false);
        File.Move(jsonTemp, jsonPath, true);
        return preset;
    }


    /// <summary>
    /// Returns the number of presets exported. Fails when there are no presets or more than
    /// MaximumPresets, so every package it writes passes the import count check.
    /// </summary>
    public async Task<int> ExportAllAsync(string packagePath, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(packagePath);
        var presets = LoadAll();
        if (presets.Count == 0) throw new InvalidOperationException("Create at least one tag preset before exporting.");
        if (presets.Count > MaximumPresets) throw new InvalidOperationException($"A tag package can contain at most {MaximumPresets} presets.");

        var destination = Path.GetFullPath(packagePath);
        Directory.CreateDirectory(Path.GetDirectoryName(destination) ?? throw new DirectoryNotFoundException("Choose a valid package folder."));
        // The partial file sits beside the destination under a dot-prefixed random name, so the
        // final move only has to rename it within one folder.
        var temporary = Path.Combine(Path.GetDirectoryName(destination)!, $".{Path.GetFileName(destination)}.{Guid.NewGuid():N}.partial");
        try
        {
            // The archive must be disposed before the move, because disposing writes the zip's
            // central directory.
            using (var archive = ZipFile.Open(temporary, ZipArchiveMode.Create))
            {
                var manifest = new TagPackageManifest
                {
                    PresetIds = presets.Select(p => p.Id).ToList(),
                };
                await WriteJsonEntryAsync(archive, "manifest.json", manifest, cancellationToken).ConfigureAwait(false);
                foreach (var preset in presets)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // Throws for any stored ID that is not exactly 32 hex digits, which aborts the
                    // export.
                    var folder = ValidatePresetId(preset.Id);
                    await WriteJsonEntryAsync(archive, $"presets/{folder}/preset.json", preset, cancellationToken).ConfigureAwait(false);
                    await WriteLogoEntryAsync(archive, folder, preset, TagLogoSlot.Primary, cancellationToken).ConfigureAwait(false);
                    await WriteLogoEntryAsync(archive, folder, preset, TagLogoSlot.Secondary, cancellationToken).ConfigureAwait(false);
                }
            }
            // Checked again after the archive closes, so a cancelled export never replaces the
            // destination.
            cancellationToken.ThrowIfCancellationRequested();
            File.Move(temporary, destination, true);
            _logger?.Information($"Tag package exported. Presets={presets.Count}, Output={Path.GetFileName(destination)}");
            return presets.Count;
        }
        catch (Exception ex)
        {
            _logger?.Error("Tag package export failed.", ex);
            throw;
        }
        finally
        {
            // After a successful move the partial file no longer exists, so this only removes
            // leftovers from a failed or cancelled export.
            TryDelete(temporary);
        }
    }

    /// <summary>
    /// The package is checked and every logo extracted before anything is saved, so a rejected
    /// package changes no preset. Once saving starts, presets already saved stay saved if a later
    /// one fails.
    /// </summary>
    public async Task<TagPackageImportResult> ImportAsync(string packagePath, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(packagePath);
        var packageFile = Path.GetFullPath(packagePath);
        if (!File.Exists(packageFile)) throw new FileNotFoundException("Tag package was not found.", packageFile);
        // This is the compressed size. The expanded size is checked separately per entry.
        if (new FileInfo(packageFile).Length > MaximumPackageBytes) throw new InvalidDataException("The tag package is too large.");

        var temporaryRoot = Path.Combine(Path.GetTempPath(), "Image2PDFPro-TagImport", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(temporaryRoot);
        try
        {
            var pending = await ReadAndValidatePackageAsync(packageFile, temporaryRoot, cancellationToken).ConfigureAwait(false);
            var existingPresets = LoadAll();
            // IDs match case-insensitively.
            var existingById = existingPresets.ToDictionary(p => p.Id, StringComparer.OrdinalIgnoreCase);
            var usedNames = existingPresets.Select(p => p.Name).ToHashSet(StringComparer.CurrentCultureIgnoreCase);
            int imported = 0, updated = 0, renamed = 0;

            foreach (var pendingItem in pending)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var isUpdate = existingById.TryGetValue(pendingItem.Preset.Id, out var existing);
                // An update frees the name of the preset it replaces. Example: local preset A is
                // named "Invoice" and the package brings A as "Invoice": the name is removed,
                // found free, re-added, and no rename is counted.
                if (isUpdate && existing is not null) usedNames.Remove(existing.Name);
                if (usedNames.Contains(pendingItem.Preset.Name))
                {
                    // Example: "Invoice" is held by a different preset, so the import becomes
                    // "Invoice Imported", or "Invoice Imported 2" if that is also taken.
                    pendingItem.Preset.Name = UniqueImportedName(pendingItem.Preset.Name, usedNames);
                    renamed++;
                }
                // Adding the final name here makes later presets in the same package collide with
                // it too.
                usedNames.Add(pendingItem.Preset.Name);
                // When the package preset has no logo, both the file name and the path are null,
                // so SaveLogoAssetAsync deletes any logo the existing local preset had.
                await SaveAsync(pendingItem.Preset, pendingItem.LogoPath, pendingItem.SecondaryLogoPath, cancellationToken).ConfigureAwait(false);
                if (isUpdate) updated++; else imported++;
            }

            var result = new TagPackageImportResult(imported, updated, renamed);
            _logger?.Information($"Tag package imported. Imported={imported}, Updated={updated}, Renamed={renamed}");
            return result;
        }
        catch (Exception ex)
        {
            _logger?.Error("Tag package import failed.", ex);
            throw;
        }
        finally
        {
            // Removes the extracted logos whether the import succeeded or not.
            TryDeleteDirectory(temporaryRoot);
        }
    }

    /// <summary>
    /// Clearing the copy's logo fields makes SaveAsync copy the images into the new folder instead
    /// of referring to the source folder. A source logo file that no longer exists is dropped from
    /// the copy without an error.
    /// </summary>
    public async Task<TagPreset> DuplicateAsync(TagPreset source, CancellationToken cancellationToken = default)
    {
        var usedNames = LoadAll().Select(p => p.Name).ToHashSet(StringComparer.CurrentCultureIgnoreCase);
        var copy = source.Clone();
        copy.Id = Guid.NewGuid().ToString("N");
        // Example: "Invoice" becomes "Invoice Copy", then "Invoice Copy 2" and "Invoice Copy 3" if
        // those names are taken.
        copy.Name = UniqueCopyName(source.Name, usedNames);
        copy.LogoFileName = null;
        copy.LogoPath = null;
        copy.SecondaryLogoFileName = null;
        copy.SecondaryLogoPath = null;
        copy.StorageDirectory = null;
        return await SaveAsync(copy,
            File.Exists(source.LogoPath) ? source.LogoPath : null,
            File.Exists(source.SecondaryLogoPath) ? source.SecondaryLogoPath : null,
            cancellationToken).ConfigureAwait(false);
    }

    public Task DeleteAsync(TagPreset preset, CancellationToken cancellationToken = default)
        => Task.Run(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            // NormalizeId always returns a GUID string. If preset.Id is not a GUID it returns a
            // new random one, so no folder exists and nothing is deleted.
            var directory = Path.GetFullPath(Path.Combine(_root, NormalizeId(preset.Id)));
            // The resolved folder must lie strictly under the root. The trailing separator stops a
            // match on a sibling folder whose name merely starts with the root path.
            if (!directory.StartsWith(Path.GetFullPath(_root) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Invalid tag preset path.");
            if (Directory.Exists(directory)) Directory.Delete(directory, true);
        }, cancellationToken);

    public async Task RemoveLogoAsync(TagPreset preset, CancellationToken cancellationToken = default)
    {
        // Delete errors are ignored. The save that follows also deletes any remaining "logo.*"
        // file, because both the source and the file name are null.
        if (!string.IsNullOrWhiteSpace(preset.LogoPath)) TryDelete(preset.LogoPath);
        preset.LogoFileName = null;
        preset.LogoPath = null;
        await SaveAsync(preset, null, cancellationToken).ConfigureAwait(false);
    }

    public async Task RemoveSecondaryLogoAsync(TagPreset preset, CancellationToken cancellationToken = default)
    {
        if (!string.IsNullOrWhiteSpace(preset.SecondaryLogoPath)) TryDelete(preset.SecondaryLogoPath);
        preset.SecondaryLogoFileName = null;
        preset.SecondaryLogoPath = null;
        // Passes null for the primary source but keeps LogoFileName, so the primary logo stays as
        // it is.
        await SaveAsync(preset, null, null, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Checks run in this order: entry count, every path and the total expanded size, the manifest,
    /// the ID list, then each preset and its logos. Every logo is extracted under temporaryRoot.
    /// </summary>
    private static async Task<List<PendingImport>> ReadAndValidatePackageAsync(string path, string temporaryRoot, CancellationToken token)
    {
        using var archive = ZipFile.OpenRead(path);
        if (archive.Entries.Count > MaximumPackageEntries) throw new InvalidDataException("The tag package contains too many files.");
        long expandedLength = 0;
        foreach (var entry in archive.Entries)
        {
            if (!IsSafeArchivePath(entry.FullName)) throw new InvalidDataException("The tag package contains an unsafe file path.");
            // Length is the uncompressed size the archive declares. Checked arithmetic throws on
            // overflow instead of wrapping to a small value.
            expandedLength = checked(expandedLength + entry.Length);
            if (expandedLength > MaximumPackageBytes) throw new InvalidDataException("The expanded tag package is too large.");
        }

        var manifest = await ReadJsonEntryAsync<TagPackageManifest>(FindSingleEntry(archive, "manifest.json"), MaximumJsonBytes, token).ConfigureAwait(false);
        if (manifest.Format != PackageFormat || manifest.Version < MinimumSupportedPackageVersion || manifest.Version > PackageVersion)
            throw new InvalidDataException("This tag package format is not supported.");
        // Rejects a missing or empty list and one longer than MaximumPresets.
        if (manifest.PresetIds is null || manifest.PresetIds.Count is 0 or > MaximumPresets)
            throw new InvalidDataException("The tag package has an invalid preset count.");
        // Each ID must be exactly 32 hex digits. The normalized lowercase form is then used to
        // look up the preset folders.
        var ids = manifest.PresetIds.Select(ValidatePresetId).ToArray();
        if (ids.Distinct(StringComparer.OrdinalIgnoreCase).Count() != ids.Length)
            throw new InvalidDataException("The tag package contains duplicate preset IDs.");

        var pending = new List<PendingImport>(ids.Length);
        foreach (var id in ids)
        {
            token.ThrowIfCancellationRequested();
            var preset = await ReadJsonEntryAsync<TagPreset>(FindSingleEntry(archive, $"presets/{id}/preset.json"), MaximumJsonBytes, token).ConfigureAwait(false);
            // The ID inside preset.json must equal its manifest ID after normalization.
            if (ValidatePresetId(preset.Id) != id) throw new InvalidDataException("A tag preset ID does not match its package entry.");
            if (string.IsNullOrWhiteSpace(preset.Name)) throw new InvalidDataException("A tag preset name is missing.");
            preset.Id = id;
            preset.Name = preset.Name.Trim();
            // Paths read from the package are discarded. SaveAsync recomputes them inside this
            // store.
            preset.LogoPath = null;
            preset.SecondaryLogoPath = null;
            preset.StorageDirectory = null;
            if (string.IsNullOrWhiteSpace(preset.LogoFileName)) preset.LogoFileName = null;
            if (string.IsNullOrWhiteSpace(preset.SecondaryLogoFileName)) preset.SecondaryLogoFileName = null;

            // Primary and secondary logos get different temporary names, so extracting both never
            // clashes.
            var extractedLogo = await ExtractLogoAsync(archive, id, preset.LogoFileName, "primary", temporaryRoot, token).ConfigureAwait(false);
            var extractedSecondary = await ExtractLogoAsync(archive, id, preset.SecondaryLogoFileName, "secondary", temporaryRoot, token).ConfigureAwait(false);
            pending.Add(new PendingImport(preset, extractedLogo, extractedSecondary));
        }
        return pending;
    }

    /// <summary>
    /// The result depends on three cases. With a source file, it is checked, copied as fileStem
    /// plus its lowercased extension, and other "fileStem.*" files are deleted: "C:\in\Brand.JPG"
    /// becomes "logo.jpg" and an old "logo.png" is removed. With only a current file name, that
    /// name is checked and kept, without checking that the file exists. With neither, every
    /// "fileStem.*" file is deleted and both values come back null.
    /// </summary>
    private static async Task<(string? FileName, string? AbsolutePath)> SaveLogoAssetAsync(string directory, string fileStem, string? currentFileName, string? sourcePath, CancellationToken token)
    {
        if (!string.IsNullOrWhiteSpace(sourcePath))
        {
            ValidateLogo(sourcePath);
            var extension = Path.GetExtension(sourcePath).ToLowerInvariant();
            var fileName = fileStem + extension;
            var destination = Path.Combine(directory, fileName);
            var temporary = destination + ".tmp";
            await using (var input = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, true))
            await using (var output = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None, 81920, true))
            {
                await input.CopyToAsync(output, token).ConfigureAwait(false);
            }
            File.Move(temporary, destination, true);
            foreach (var old in Directory.EnumerateFiles(directory, fileStem + ".*").Where(p => !p.Equals(destination, StringComparison.OrdinalIgnoreCase)))
                TryDelete(old);
            return (fileName, destination);
        }
        if (!string.IsNullOrWhiteSpace(currentFileName))
        {
            ValidateLogoFileName(currentFileName);
            return (currentFileName, Path.Combine(directory, currentFileName));
        }
        // The "logo.*" pattern needs the dot right after the stem, so "logo2.png" is not removed
        // when the primary slot is cleared.
        foreach (var old in Directory.EnumerateFiles(directory, fileStem + ".*")) TryDelete(old);
        return (null, null);
    }

    /// <summary>
    /// Does nothing when the slot has no file name. A name whose file is missing throws
    /// TagAssetMissingException with the preset and slot. Any failure here aborts the whole export.
    /// </summary>
    private static async Task WriteLogoEntryAsync(ZipArchive archive, string id, TagPreset preset, TagLogoSlot slot, CancellationToken token)
    {
        var fileName = slot == TagLogoSlot.Primary ? preset.LogoFileName : preset.SecondaryLogoFileName;
        var path = slot == TagLogoSlot.Primary ? preset.LogoPath : preset.SecondaryLogoPath;
        if (string.IsNullOrWhiteSpace(fileName)) return;
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) throw new TagAssetMissingException("Tag asset is missing.", preset, slot);
        ValidateLogoFileName(fileName);
        ValidateLogo(path);
        var entry = archive.CreateEntry($"presets/{id}/{fileName}", CompressionLevel.Optimal);
        await using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, true);
        if (input.Length > MaximumLogoBytes) throw new InvalidDataException("A tag logo is too large to export.");
        await using var output = entry.Open();
        await input.CopyToAsync(output, token).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns null when there is no logo for this slot. The name must have no folder part and an
    /// allowed extension. The entry must exist exactly once at presets/{id}/{fileName}. The
    /// extracted file is checked as an image before its path is returned.
    /// </summary>
    private static async Task<string?> ExtractLogoAsync(ZipArchive archive, string id, string? fileName, string slotName, string temporaryRoot, CancellationToken token)
    {
        if (string.IsNullOrWhiteSpace(fileName)) return null;
        ValidateLogoFileName(fileName);
        var entry = FindSingleEntry(archive, $"presets/{id}/{fileName}");
        if (entry.Length > MaximumLogoBytes) throw new InvalidDataException("A tag logo is too large to import.");
        var extractedLogo = Path.Combine(temporaryRoot, $"{id}-{slotName}{Path.GetExtension(fileName).ToLowerInvariant()}");
        await using (var input = entry.Open())
        await using (var output = new FileStream(extractedLogo, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, true))
        {
            await input.CopyToAsync(output, token).ConfigureAwait(false);
        }
        ValidateLogo(extractedLogo);
        return extractedLogo;
    }

    private static async Task WriteJsonEntryAsync<T>(ZipArchive archive, string name, T value, CancellationToken token)
    {
        var entry = archive.CreateEntry(name, CompressionLevel.Optimal);
        await using var stream = entry.Open();
        await JsonSerializer.SerializeAsync(stream, value, JsonOptions, token).ConfigureAwait(false);
    }

    /// <summary>
    /// The size check uses the entry's declared uncompressed length. A JSON literal null becomes an
    /// InvalidDataException instead of a null result.
    /// </summary>
    private static async Task<T> ReadJsonEntryAsync<T>(ZipArchiveEntry entry, long maximumBytes, CancellationToken token)
    {
        if (entry.Length > maximumBytes) throw new InvalidDataException("A tag package configuration file is too large.");
        await using var stream = entry.Open();
        var value = await JsonSerializer.DeserializeAsync<T>(stream, JsonOptions, token).ConfigureAwait(false);
        return value ?? throw new InvalidDataException("A tag package configuration file is invalid.");
    }

    private static ZipArchiveEntry FindSingleEntry(ZipArchive archive, string name)
    {
        // Names match exactly and case-sensitively. A zip can hold two entries with the same name,
        // so duplicates are rejected along with missing ones.
        var entries = archive.Entries.Where(e => e.FullName.Equals(name, StringComparison.Ordinal)).ToArray();
        if (entries.Length != 1) throw new InvalidDataException($"Required tag package file is missing or duplicated: {name}");
        return entries[0];
    }

    private static bool IsSafeArchivePath(string value)
    {
        // Rejects blank names, leading slashes, backslashes and colons, e.g. "/x", "a\b" and
        // "C:/x".
        if (string.IsNullOrWhiteSpace(value) || value.StartsWith('/') || value.Contains('\\') || value.Contains(':')) return false;
        // Rejects empty, "." and ".." segments. "presets/../x" and "a//b" fail, and so does a
        // directory entry such as "presets/" because of its empty last segment.
        return value.Split('/').All(segment => segment is not ("" or "." or ".."));
    }

    private static void ValidateLogo(string path)
    {
        if (!File.Exists(path)) throw new FileNotFoundException("Tag asset is missing.", path);
        ValidateLogoFileName(Path.GetFileName(path));
        // Constructing MagickImageInfo reads the image's basic details and throws when Magick.NET
        // cannot read the file, so a file that only has the right extension is refused.
        _ = new MagickImageInfo(path);
    }

    private static void ValidateLogoFileName(string value)
    {
        // A name with any folder part fails, e.g. "sub/logo.png" becomes "logo.png" after
        // GetFileName, which no longer matches.
        if (!Path.GetFileName(value).Equals(value, StringComparison.Ordinal)) throw new InvalidDataException("A tag logo filename is invalid.");
        var extension = Path.GetExtension(value);
        // Extensions match case-insensitively, so ".PNG" passes.
        if (!extension.Equals(".png", StringComparison.OrdinalIgnoreCase) && !extension.Equals(".jpg", StringComparison.OrdinalIgnoreCase) && !extension.Equals(".jpeg", StringComparison.OrdinalIgnoreCase))
            throw new NotSupportedException("Tag logos must be PNG, JPG, or JPEG files.");
    }

    private static string ValidatePresetId(string id)
    {
        // Only the 32-hex-digit form without hyphens or braces is accepted. The returned string is
        // lowercase.
        if (!Guid.TryParseExact(id, "N", out var guid)) throw new InvalidDataException("A tag package contains an invalid preset ID.");
        return guid.ToString("N");
    }

    private static string NormalizeId(string id) => Guid.TryParse(id, out var guid) ? guid.ToString("N") : Guid.NewGuid().ToString("N");

    private static string UniqueCopyName(string name, HashSet<string> existing)
    {
        var candidate = name + " Copy";
        // Numbering starts at 2, because the unnumbered name counts as the first copy.
        var number = 2;
        while (existing.Contains(candidate)) candidate = $"{name} Copy {number++}";
        return candidate;
    }

    private static string UniqueImportedName(string name, HashSet<string> existing)
    {
        var candidate = name + " Imported";
        // Same scheme as copies: "Name Imported", then "Name Imported 2", and so on.
        var number = 2;
        while (existing.Contains(candidate)) candidate = $"{name} Imported {number++}";
        return candidate;
    }

    /// <summary>
    /// The initializers supply the values export writes. Import reads the same type back and checks
    /// Format, Version and PresetIds.
    /// </summary>
    private sealed class TagPackageManifest
    {
        public string Format { get; set; } = PackageFormat;
        public int Version { get; set; } = PackageVersion;
        public DateTimeOffset CreatedUtc { get; set; } = DateTimeOffset.UtcNow;
        public List<string> PresetIds { get; set; } = new();
    }

    /// <summary>
    /// One checked preset plus the temporary paths of its extracted logos, or null for slots
    /// without a logo.
    /// </summary>
    private sealed record PendingImport(TagPreset Preset, string? LogoPath, string? SecondaryLogoPath);

    private static void TryDelete(string path)
    {
        // Best effort: errors are swallowed, so a leftover file never fails the caller.
        try { if (File.Exists(path)) File.Delete(path); }
        catch { }
    }

    private static void TryDeleteDirectory(string path)
    {
        // Best effort like TryDelete, used on the import temporary folder.
        try { if (Directory.Exists(path)) Directory.Delete(path, true); }
        catch { }
    }

}

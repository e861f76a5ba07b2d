/*
 * Exercises the tag preset store, rooted in a temporary tags folder. It saves presets with a
 * primary and a secondary logo and loads them back. It also duplicates presets, removes a logo and
 * deletes presets. All presets are moved through a zip package into a second, empty store.
 * SaveWithLogos writes two small images and saves a preset that carries both of them.
 */
using System.IO.Compression;
using Image2PDFPro.Core.Models;
using Image2PDFPro.Core.Tags;

namespace Image2PDFPro.Core.Tests.Tags;

public sealed class TagPresetServiceTests : IDisposable
{
    private readonly TestFiles _files = new();
    private readonly TagPresetService _store;

    public TagPresetServiceTests() => _store = new TagPresetService(root: _files.Path("tags"));

    public void Dispose() => _files.Dispose();

    private Task<TagPreset> SaveWithLogos(string name) =>
        _store.SaveAsync(new TagPreset { Name = name }, _files.Image("logo.png", 12, 12), _files.Image("logo2.jpg", 10, 10));

    [Fact]
    public async Task Saves_with_both_logos_and_loads_them_back_from_the_store()
    {
        // The spaces around the name must be trimmed on save.
        var saved = await SaveWithLogos("  Studio  ");

        var loaded = Assert.Single(_store.LoadAll());
        Assert.Equal((saved.Id, "Studio"), (loaded.Id, loaded.Name));
        Assert.True(File.Exists(loaded.LogoPath));
        Assert.True(File.Exists(loaded.SecondaryLogoPath));
        // The logo must be copied into the store, so the loaded path points inside its root rather
        // than at the source image.
        Assert.StartsWith(_store.RootDirectory, loaded.LogoPath);
    }

    [Fact]
    public async Task Duplicate_copies_the_logos_and_delete_and_remove_logo_change_only_their_preset()
    {
        var original = await SaveWithLogos("Studio");

        // The copy has its own logo files and a different name; removing its primary logo and
        // deleting the original must still leave its secondary logo in place.
        var copy = await _store.DuplicateAsync(original);
        await _store.RemoveLogoAsync(copy);
        await _store.DeleteAsync(original);

        var left = Assert.Single(_store.LoadAll());
        Assert.Equal(copy.Id, left.Id);
        Assert.NotEqual("Studio", left.Name);
        Assert.Null(left.LogoPath);
        Assert.True(File.Exists(left.SecondaryLogoPath));
        Assert.False(Directory.Exists(original.StorageDirectory));
    }

    [Fact]
    public async Task A_package_exported_from_one_store_imports_into_an_empty_one()
    {
        await SaveWithLogos("Studio");
        await _store.SaveAsync(new TagPreset { Name = "Plain" });
        var package = _files.Path("tags.zip");

        Assert.Equal(2, await _store.ExportAllAsync(package));
        var other = new TagPresetService(root: _files.Path("other"));
        var result = await other.ImportAsync(package);

        // The first import counts both presets in the first field; importing the same package
        // again moves both counts to the second field.
        Assert.Equal(new TagPackageImportResult(2, 0, 0), result);
        var studio = other.LoadAll().Single(p => p.Name == "Studio");
        Assert.True(File.Exists(studio.LogoPath));
        Assert.StartsWith(other.RootDirectory, studio.LogoPath);
        Assert.Equal(new TagPackageImportResult(0, 2, 0), await other.ImportAsync(package));
    }

    [Fact]
    public async Task A_bad_package_is_refused_and_leaves_the_store_untouched()
    {
        var package = _files.Path("bad.zip");
        // The package's only entry has a name that climbs out of the extraction folder with ../,
        // and the import must refuse it as invalid data.
        using (var archive = ZipFile.Open(package, ZipArchiveMode.Create))
        using (var writer = new StreamWriter(archive.CreateEntry("../escape.json").Open()))
            writer.Write("{}");

        await Assert.ThrowsAsync<InvalidDataException>(() => _store.ImportAsync(package));
        // Exporting from a store with no presets is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => _store.ExportAllAsync(_files.Path("empty.zip")));
        // After the refused import the store still lists no presets.
        Assert.Empty(_store.LoadAll());
    }
}

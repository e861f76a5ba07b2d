using Image2PDFPro.Core.Licensing;

namespace Image2PDFPro.Core.Tests.Licensing;

public sealed class LicenseCacheServiceTests
{
    [Fact]
    public void Saves_loads_and_clears_the_record()
    {
        using var files = new TestFiles();
        var cache = new LicenseCacheService(files.Root);
        var issued = new DateTimeOffset(2026, 1, 2, 3, 4, 5, TimeSpan.Zero);
        Assert.Null(cache.Load());

        cache.Save(new LicenseCacheRecord { Email = "user@example.com", Status = "Approved", LeaseIssuedUtc = issued, AccessExpiresUtc = issued.AddDays(7) });
        // A fresh service instance proves that the record was read back from disk.
        var loaded = new LicenseCacheService(files.Root).Load();

        Assert.Equal(("user@example.com", "Approved", issued, issued.AddDays(7)),
            (loaded!.Email, loaded.Status, loaded.LeaseIssuedUtc, loaded.AccessExpiresUtc));
        // The record is the only file written in the root.
        Assert.Equal(["license.json"], Directory.GetFiles(files.Root).Select(Path.GetFileName));
        cache.Clear();
        Assert.Null(cache.Load());
    }

    [Fact]
    public void A_malformed_file_loads_as_nothing()
    {
        using var files = new TestFiles();
        // A truncated file must give null rather than throw.
        files.Text("license.json", "{\"Email\": ");
        Assert.Null(new LicenseCacheService(files.Root).Load());
    }
}

using Image2PDFPro.Core.Infrastructure;
using Image2PDFPro.Core.Models;

namespace Image2PDFPro.Core.Tests.Infrastructure;

public sealed class InfrastructureTests : IDisposable
{
    private readonly TestFiles _files = new();

    public void Dispose() => _files.Dispose();

    [Fact]
    public void Settings_are_saved_and_loaded_and_a_missing_temp_folder_is_replaced()
    {
        var service = new SettingsService(_files.Root);
        // The temp folder is never created, so Load should swap it for the system temp path.
        service.Save(new AppSettings { Theme = AppTheme.Light, LastProjectFiles = ["a.png"], TemporaryFilesLocation = _files.Path("gone") });

        var loaded = service.Load();

        Assert.Equal((AppTheme.Light, "a.png"), (loaded.Theme, loaded.LastProjectFiles.Single()));
        // Trailing separators are trimmed, because GetTempPath ends with one and the loaded value
        // may not.
        Assert.Equal(Path.TrimEndingDirectorySeparator(Path.GetTempPath()), Path.TrimEndingDirectorySeparator(loaded.TemporaryFilesLocation));
    }

    [Fact]
    public void A_malformed_settings_file_gives_the_defaults()
    {
        File.WriteAllText(_files.Path("settings.json"), "{ not json");

        var loaded = new SettingsService(_files.Root).Load();

        // Dark theme with ConfirmBeforeOverwriting true is the default set expected from
        // unreadable JSON.
        Assert.Equal((AppTheme.Dark, true), (loaded.Theme, loaded.ConfirmBeforeOverwriting));
    }

    [Fact]
    public void A_taken_name_gets_the_next_free_number()
    {
        var path = _files.Text("out.pdf", "x");
        // With "out (2).pdf" also taken, the next free name is "out (3).pdf"; a name not yet used
        // comes back unchanged.
        _files.Text("out (2).pdf", "x");

        Assert.Equal(_files.Path("out (3).pdf"), FileNameService.CreateAvailableName(path));
        Assert.Equal(_files.Path("new.pdf"), FileNameService.CreateAvailableName(_files.Path("new.pdf")));
    }

    [Fact]
    public void The_logger_writes_an_error_without_an_exception_as_its_message()
    {
        var logger = new FileAppLogger(_files.Path("logs"));

        logger.Error("Nothing to add", null);
        logger.Error("Failed", new IOException("disk"));

        var text = File.ReadAllText(Directory.GetFiles(_files.Path("logs")).Single());
        Assert.Contains("[ERROR] Nothing to add", text);
        // Without an exception only the message follows the level tag; with one, " | Type:
        // message" is appended.
        Assert.Contains("Failed | IOException: disk", text);
    }
}

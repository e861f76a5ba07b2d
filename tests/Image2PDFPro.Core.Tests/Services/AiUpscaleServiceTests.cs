/*
 * Checks the upscaling service against its engine: a run reports progress and leaves a temporary
 * result file that RemoveResult deletes. A missing engine folder and an input that is not an image
 * must fail with different exception types. Each test works in its own temporary folder, which is
 * deleted when the class is disposed.
 */
using Image2PDFPro.Core.Services;

namespace Image2PDFPro.Core.Tests.Services;

public sealed class AiUpscaleServiceTests : IDisposable
{
    private readonly TestFiles _files = new();

    public void Dispose() => _files.Dispose();

    [Fact]
    public async Task Reports_the_engine_progress_and_removes_the_result()
    {
        var reports = new List<AiUpscaleProgress>();
        // A null engine path is expected to give a working engine, since this run must succeed.
        var service = new AiUpscaleService(null, autoSelectBestDevice: true);

        var result = await service.UpscaleAsync(_files.Image("in.png", 8, 8), 2, _files.Root, new SyncProgress<AiUpscaleProgress>(reports.Add), CancellationToken.None);

        Assert.True(File.Exists(result.TemporaryFilePath));
        // SyncProgress reports on the calling thread, so the last report, which must be 100, is
        // already in the list when the await returns.
        Assert.Equal(100, reports[^1].Percentage);
        AiUpscaleService.RemoveResult(result);
        Assert.False(File.Exists(result.TemporaryFilePath));
    }

    [Fact]
    public async Task A_missing_engine_and_an_unreadable_input_are_told_apart()
    {
        // A path to a folder that was never created stands for the missing engine.
        var missing = new AiUpscaleService(_files.Path("no-engine"), autoSelectBestDevice: true);
        var engine = new AiUpscaleService(null, autoSelectBestDevice: false);
        var input = _files.Image("in.png", 8, 8);

        await Assert.ThrowsAsync<AiEngineUnavailableException>(() => missing.UpscaleAsync(input, 2, _files.Root, null, CancellationToken.None));
        // A text file with a .png extension must fail as an unsupported image, not as a missing
        // engine.
        await Assert.ThrowsAsync<AiUnsupportedImageException>(() => engine.UpscaleAsync(_files.Text("bad.png", "x"), 2, _files.Root, null, CancellationToken.None));
    }
}

/*
 * Appends timestamped, level-tagged lines to a dated log file under a per-user local folder. One
 * lock serializes writes, and a failed append is swallowed so it never reaches callers.
 */
using Image2PDFPro.Core.Interfaces;

namespace Image2PDFPro.Core.Infrastructure;

public sealed class FileAppLogger : IAppLogger
{
    private readonly string _filePath;
    private readonly object _gate = new();
    public FileAppLogger(string? root = null)
    {
        root ??= Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Image2PDF Pro", "Logs");
        Directory.CreateDirectory(root);
        // The date in the file name is fixed at construction, so an instance that keeps running
        // past midnight keeps writing to the earlier day's file.
        _filePath = Path.Combine(root, $"image2pdf-{DateTime.Now:yyyyMMdd}.log");
    }
    public void Information(string message) => Write("INFO", message);
    public void Error(string message, Exception? exception) => Write("ERROR", exception is null ? message : $"{message} | {exception.GetType().Name}: {exception.Message}\n{exception}");
    private void Write(string level, string message) { lock (_gate) { try { File.AppendAllText(_filePath, $"{DateTimeOffset.Now:O} [{level}] {message}{Environment.NewLine}"); } catch { } } }
}

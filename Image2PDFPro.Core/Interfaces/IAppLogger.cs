/*
 * Logging contract for informational messages and for errors with an optional exception.
 */
namespace Image2PDFPro.Core.Interfaces;

public interface IAppLogger
{
    void Information(string message);
    void Error(string message, Exception? exception);
}

/*
 * Exposes host state a model reads, and callbacks to close itself, report progress or log
 * messages.
 */
namespace EarthModelStudio.ModelSdk;

public interface IModelContext
{
    string ModelId { get; }
    string ModelDirectory { get; }
    string DataDirectory { get; }
    string Language { get; }
    int MemoryBudgetMb { get; }
    void RequestClose();
    void ReportProgress(double value, string? message = null);
    void Log(string message);
}

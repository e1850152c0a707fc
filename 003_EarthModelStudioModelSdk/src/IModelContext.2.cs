namespace EarthModelStudio.ModelSdk;

public interface IModelContext
{
    string ModelId { get; }
    string ModelDirectory { get; }
    string DataDirectory { get; }
    string Language { get; }
    int MemoryBudgetMb { get; }

    void RequestClose();
    /// <summary>
    /// The progress value's range and the message's effect when null are left to the host.
    /// </summary>
    void ReportProgress(double value, string? message = null);
    void Log(string message);
}

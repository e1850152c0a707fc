using EarthModelStudio.Models;
using EarthModelStudio.ModelSdk;

namespace EarthModelStudio.Services;

/// <summary>启动器交给一个模型实例的宿主上下文。</summary>
public sealed class ModelContext : IModelContext
{
    private readonly Action _requestClose;
    private readonly Action<double, string>? _progress;

    public ModelContext(ModelPackage package, string language, int memoryBudgetMb,
        Action requestClose, Action<double, string>? progress)
    {
        ModelId = package.Id;
        ModelDirectory = package.Directory;
        DataDirectory = package.DataDirectory;
        Language = language;
        MemoryBudgetMb = memoryBudgetMb;
        _requestClose = requestClose;
        _progress = progress;
    }

    public string ModelId { get; }
    public string ModelDirectory { get; }
    public string DataDirectory { get; }
    public string Language { get; }
    public int MemoryBudgetMb { get; }

    /// <summary>
    /// Forwards to the host's callback; what closing means is left to the caller.
    /// </summary>
    public void RequestClose() => _requestClose();

    /// <summary>
    /// Progress is optional. A null message is passed on as an empty string.
    /// </summary>
    public void ReportProgress(double value, string? message = null) => _progress?.Invoke(value, message ?? "");

    /// <summary>
    /// Each line is prefixed with the model id, e.g. "[terrain] loaded".
    /// </summary>
    public void Log(string message) => Console.WriteLine($"[{ModelId}] {message}");
}

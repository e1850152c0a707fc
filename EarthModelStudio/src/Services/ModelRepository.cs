using EarthModelStudio.Models;

namespace EarthModelStudio.Services;

/// <summary>本地模型库（AppPaths.ModelRoot）。</summary>
public sealed class ModelRepository
{
    private readonly AppPaths _paths;

    public ModelRepository(AppPaths paths)
    {
        _paths = paths;
    }

    public event Action? Changed;

    public List<ModelPackage> Scan() => ModelScanner.Scan(_paths.ModelRoot);

    /// <summary>删除一个已安装模型的整个目录；不存在时什么也不做。</summary>
    public void Delete(string id)
    {
        // Empty ids and ids containing ".." or a path separator are ignored without error.
        if (string.IsNullOrWhiteSpace(id) || id.Contains("..") || id.IndexOfAny(new[] { '/', '\\' }) >= 0) return;
        var dir = Path.Combine(_paths.ModelRoot, id);
        if (Directory.Exists(dir)) Directory.Delete(dir, recursive: true);
    }

    public void NotifyChanged() => Changed?.Invoke();
}

using System.Reflection;
using System.Runtime.Loader;

namespace EarthModelStudio.Services;

/// <summary>
/// 模型程序集的可卸载加载上下文。启动器已有的程序集（ModelSdk、Avalonia …）交给默认上下文，
/// 保证模型里的 IModelFactory / Control 与启动器是同一类型；其余依赖从模型目录加载。
/// </summary>
public sealed class ModelLoadContext : AssemblyLoadContext
{
    private readonly string _directory;

    public ModelLoadContext(string directory)
        : base("model:" + Path.GetFileName(directory), isCollectible: true)
    {
        _directory = directory;
    }

    protected override Assembly? Load(AssemblyName assemblyName)
    {
        // Returning null defers to the default context, which also resolves every framework and
        // launcher assembly that is not loaded yet.
        if (Default.Assemblies.Any(a => AssemblyName.ReferenceMatchesDefinition(assemblyName, a.GetName())))
            return null;
        var candidate = Path.Combine(_directory, assemblyName.Name + ".dll");
        return File.Exists(candidate) ? LoadFromAssemblyPath(candidate) : null;
    }
}

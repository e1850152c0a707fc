/*
 * Declares a factory that reports its API version and creates model runtimes.
 */
namespace EarthModelStudio.ModelSdk;

public interface IModelFactory
{
    int ApiVersion { get; }
    IModelRuntime Create();
}

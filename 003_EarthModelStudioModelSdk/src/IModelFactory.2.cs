namespace EarthModelStudio.ModelSdk;

public interface IModelFactory
{
    /// <summary>
    /// Lets the host check a factory's interface version before it calls Create.
    /// </summary>
    int ApiVersion { get; }
    IModelRuntime Create();
}

namespace EarthModelStudio.ModelSdk;

/// <summary>
/// Prepare has an empty default body, so a runtime only overrides it when it needs the host
/// context.
/// </summary>
public interface IModelRuntime : IDisposable
{
    void Prepare(IModelContext context) { }
}

using System;

namespace EarthModelStudio.ModelSdk;

/// <summary>
/// Prepare has a default body, so implementers may omit it, but callers reach it only through
/// IModelRuntime.
/// </summary>
public interface IModelRuntime : IDisposable
{
    // Default no-op so runtimes that do not need host callbacks are unaffected.
    void Prepare(IModelContext context) { }
}

using System;
using Avalonia.Controls;

namespace EarthModelStudio.ModelSdk;

/// <summary>
/// Prepare has a default body, so implementers may omit it, but callers reach it only through
/// IModelRuntime.
/// </summary>
public interface IModelRuntime : IDisposable
{
    // Default no-op so runtimes that do not need host callbacks are unaffected.
    void Prepare(IModelContext context) { }

    /// <summary>
    /// Builds the model's view on the UI thread, after Prepare has run.
    /// </summary>
    Control CreateView(IModelContext context);
}

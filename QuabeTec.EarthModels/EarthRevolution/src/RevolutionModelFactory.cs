/*
 * Factory reporting API version 1 and creating runtimes for the model SDK.
 */
using System.Numerics;
using System.Text.Json;
using Avalonia.Controls;
using EarthModelStudio.ModelSdk;

namespace QuabeTec.EarthModels;

public sealed class RevolutionModelFactory : IModelFactory
{
    public int ApiVersion => 1;

    /// <summary>
    /// Each call builds a new, unshared runtime.
    /// </summary>
    public IModelRuntime Create() => new EarthModelRuntime();
}

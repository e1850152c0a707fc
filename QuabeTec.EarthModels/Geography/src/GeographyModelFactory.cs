/*
 * Plugin entry point that reports API version 1 and creates a new GeographyRuntime on each Create
 * call.
 */
using EarthModelStudio.ModelSdk;

namespace QuabeTec.EarthModels
{
    public sealed class GeographyModelFactory : IModelFactory
    {
        public int ApiVersion => 1;
        public IModelRuntime Create() => new GeographyRuntime();
    }
}

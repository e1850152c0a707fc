using EarthModelStudio.ModelSdk;

namespace QuabeTec.EarthModels
{
    /// <summary>Host entry point of the rotation model.</summary>
    public sealed class RotationModelFactory : IModelFactory
    {
        /// <summary>
        /// Interface version the host checks before use; stays 1 unless the implemented interface
        /// changes.
        /// </summary>
        public int ApiVersion => 1;

        /// <summary>
        /// Each call returns a new runtime; no instance is cached or shared.
        /// </summary>
        public IModelRuntime Create()
        {
            return new EarthModelRuntime();
        }
    }
}

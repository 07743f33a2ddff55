using System.Collections.Generic;
using com.obrotro.wing.config;
using com.obrotro.wing.core.mpssource;

namespace Obrotro.DeliveryServices.WingImpl.Providers
{
    /// <summary>
    /// Creates a transformer over a source provider; the WING pipeline calls it as it builds its providers.
    /// </summary>
    public interface ITransformerFactory
    {
        /// <summary>
        /// Each call builds a transformer over the given source. The transformer is IDisposable, so
        /// its holder disposes it.
        /// </summary>
        ITransformer CreateTransformer(StaticEnvironmentAdaptor staticEnv, IProvider source, Configuration configuration, Dictionary<string, object> parameters);
    }

    /// <summary>
    /// The pipeline's static environment, handed to the factories.
    /// </summary>
    public class StaticEnvironmentAdaptor
    {
    }
}

/*
 * Builds an FTAProvider transformer around the given source provider, which that transformer later
 * queries both for document resources and for player applications that can open them.
 */
using Obrotro.DeliveryServices.WingImpl.Providers;
using com.obrotro.wing.core.mpssource;

namespace com.obrotro.wing.core.ftaprovider
{
    public class FTAProviderFactory : ITransformerFactory
    {
        public ITransformer CreateTransformer(StaticEnvironmentAdaptor staticEnv, IProvider source, com.obrotro.wing.config.Configuration configuration, System.Collections.Generic.Dictionary<string, object> parameters)
        {
            return new FTAProvider(source);
        }
    }
}

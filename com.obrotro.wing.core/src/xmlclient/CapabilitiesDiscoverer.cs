using System.Collections.Generic;
using com.obrotro.authentication.tokens;
using com.obrotro.wing.core.mpssource;
using com.obrotro.wing.core.xmlclient.transactions.nfuse;

namespace com.obrotro.wing.core.xmlclient
{
    /// <summary>
    /// Finds out what an XML service can do.
    /// </summary>
    public static class CapabilitiesDiscoverer
    {
        /// <summary>
        /// The service's capabilities: asked of the service the first time and kept in service.Capabilities.
        /// </summary>
        /// <param name="env">the environment of the query the capabilities are needed for, if any</param>
        public static HashSet<MPSServiceCapabilityType> discoverCapabilities(MPSService service, IOConfig ioConfig, AccessToken token, Context env)
        {
            // Locking the service makes concurrent callers wait for one discovery rather than each
            // asking the service.
            lock (service)
            {
                if (!service.CapabilitiesDiscovered)
                {
                    var transaction = new CapabilitiesTransaction(ioConfig, service, token);
                    // If this throws, CapabilitiesDiscovered stays false and nothing has been
                    // added, so the next call asks again.
                    transaction.transact();
                    foreach (string id in transaction.CapabilityIds)
                    {
                        MPSServiceCapabilityType capability = MPSServiceCapabilityType.fromId(id);
                        if (capability != null)
                        {
                            service.Capabilities.Add(capability);
                        }
                    }
                    service.CapabilitiesDiscovered = true;
                }
                // The service's own set is returned, not a copy.
                return service.Capabilities;
            }
        }
    }
}

using System;

namespace com.obrotro.wing.types
{
    /// <summary>
    /// How a client connects to the server through a proxy.
    /// </summary>
    public abstract class ProxySpecification
    {
        /// <summary>The kind of proxy.</summary>
        public abstract ProxyType ProxyType { get; }
    }

    /// <summary>
    /// A proxy given by its type alone (no address): for example AUTO, which leaves the choice to the client.
    /// </summary>
    public sealed class SimpleProxySpecification : ProxySpecification
    {
        /// <summary>
        /// Not checked for null. A null type only fails later, when ToString calls
        /// proxyType.ToString().
        /// </summary>
        private readonly ProxyType proxyType;

        public SimpleProxySpecification(ProxyType proxyType)
        {
            this.proxyType = proxyType;
        }

        public override ProxyType ProxyType
        {
            get { return proxyType; }
        }

        public override String ToString()
        {
            return proxyType.ToString();
        }
    }
}

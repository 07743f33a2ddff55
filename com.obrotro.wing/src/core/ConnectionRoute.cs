using System;

namespace com.obrotro.wing.core
{
    /// <summary>
    /// How a connection to a server is routed (directly, or through a gateway).
    /// </summary>
    public interface ConnectionRoute
    {
        /// <summary>Gives the translators applied to the ICA and CGP addresses on this route (null for none).</summary>
        void GetAddressTranslators(out ConnectionRouteExtensions.AddressTranslator icaTranslator, out ConnectionRouteExtensions.AddressTranslator cgpTranslator);

        /// <summary>Whether the farm's alternative address is used rather than its stored one.</summary>
        Boolean UseAlternateAddress { get; }
    }

    /// <summary>
    /// Types that go with connection routes.
    /// </summary>
    public static class ConnectionRouteExtensions
    {
        /// <summary>Translates a server address as seen from the route's far end.</summary>
        public delegate HostAndPort AddressTranslator(HostAndPort address);
    }

    /// <summary>
    /// The client's link to its Secure Ticket Authority, which issues the tickets a gateway route needs.
    /// </summary>
    public interface IStaClient
    {
    }

    /// <summary>
    /// A host and port.
    /// </summary>
    public sealed class HostAndPort
    {
        /// <summary>
        /// Host and port are taken without any check, and only this constructor sets them, so an
        /// instance never changes after it is built.
        /// </summary>
        public HostAndPort(String host, int port)
        {
            Host = host;
            Port = port;
        }

        /// <summary>
        /// May be whatever the caller passed, including null.
        /// </summary>
        public String Host { get; private set; }

        public int Port { get; private set; }
    }
}

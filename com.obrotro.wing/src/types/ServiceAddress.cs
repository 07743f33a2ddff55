using System;
using System.Globalization;

namespace com.obrotro.wing.types
{
    /// <summary>
    /// A service's network address: a host (possibly unspecified) and a port (possibly unspecified), compared by value.
    /// </summary>
    public sealed class ServiceAddress
    {
        /// <summary>
        /// Port 0 means "unspecified", so an explicit port 0 cannot be told apart from none.
        /// </summary>
        private const int UnspecifiedPort = 0;

        /// <summary>An address of the given port with no host specified.</summary>
        public ServiceAddress(int port)
        {
            Port = port;
        }

        /// <summary>An address from "host" or "host:port" ("[v6 address]:port" for IPv6); defaultPort when the string names none.</summary>
        /// <exception cref="ArgumentException">if the port is not a number</exception>
        public ServiceAddress(String hostOrHostColonPort, int defaultPort)
        {
            // Must not be null: LastIndexOf is called on it directly.
            String host = hostOrHostColonPort;
            int port = defaultPort;
            int colon = host.LastIndexOf(':');
            // && binds tighter than ||. A port is split off only for one colon not at the start
            // ("host:443"), or for a bracketed host with a colon after "]" ("[::1]:443"). A bare
            // "::1" or "[::1]" stays whole and gets defaultPort.
            if (colon > 0 && host.IndexOf(':') == colon || host.StartsWith("[") && colon > host.IndexOf(']'))
            {
                // NumberStyles.None accepts digits only. "host:", "host:-1", "host: 80" and values
                // beyond int range all throw.
                if (!int.TryParse(host.Substring(colon + 1), NumberStyles.None, CultureInfo.InvariantCulture, out port))
                {
                    throw new ArgumentException("Invalid port in address " + hostOrHostColonPort);
                }
                // Brackets stay on an IPv6 host: "[::1]:443" gives Host "[::1]".
                host = host.Substring(0, colon);
            }
            Host = host;
            Port = port;
        }

        /// <summary>The host name or IP address, null when unspecified.</summary>
        public String Host { get; private set; }

        /// <summary>The port, 0 when unspecified.</summary>
        public int Port { get; private set; }

        /// <summary>Whether no host is specified.</summary>
        public bool HasUnspecifiedHost
        {
            get { return String.IsNullOrEmpty(Host); }
        }

        /// <summary>The address as "host:port" (or "host" when the port is unspecified).</summary>
        public String Address
        {
            // A null host concatenates as empty, so port 443 with no host gives ":443". With no
            // host and port 0 the result is null.
            get { return Port == UnspecifiedPort ? Host : Host + ":" + Port.ToString(CultureInfo.InvariantCulture); }
        }

        /// <summary>This address if its port is specified, else the same host with the given port.</summary>
        public ServiceAddress EnsurePortSpecified(int port)
        {
            // With no host the same object is returned even when its port is 0. Host is re-parsed,
            // which cannot split a port off again since none was left on it.
            return Port == UnspecifiedPort && !HasUnspecifiedHost ? new ServiceAddress(Host, port) : this;
        }

        public override bool Equals(Object obj)
        {
            ServiceAddress other = obj as ServiceAddress;
            return other != null && Port == other.Port && String.Equals(Host, other.Host, StringComparison.OrdinalIgnoreCase);
        }

        public override int GetHashCode()
        {
            // Host is lowercased to agree with the case-insensitive Equals: "HOST" and "host" give
            // the same hash.
            return (Host == null ? 0 : Host.ToLowerInvariant().GetHashCode()) ^ Port;
        }

        public override String ToString()
        {
            return Address;
        }
    }
}

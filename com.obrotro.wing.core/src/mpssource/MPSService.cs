using System;
using System.Collections.Generic;
using com.obrotro.wing.config;

namespace com.obrotro.wing.core.mpssource
{
    /// <summary>
    /// An XML service of a farm: how to reach it, and what it can do.
    /// </summary>
    public class MPSService
    {
        public MPSService(MPSConnectionConfig connectionConfig)
        {
            ConnectionConfig = connectionConfig;
            // Starts empty. An empty set with CapabilitiesDiscovered false means the capabilities
            // are not yet known, not that there are none.
            Capabilities = new HashSet<MPSServiceCapabilityType>();
        }

        public MPSConnectionConfig ConnectionConfig { get; private set; }

        /// <summary>The service's capabilities, as far as they are known (never null).</summary>
        public HashSet<MPSServiceCapabilityType> Capabilities { get; private set; }

        /// <summary>Whether the service has been asked for its capabilities.</summary>
        public bool CapabilitiesDiscovered { get; set; }
    }

    /// <summary>
    /// A capability an XML service may have. A type-safe enum.
    /// </summary>
    public sealed class MPSServiceCapabilityType
    {
        public static readonly MPSServiceCapabilityType INTEGRATED_AUTHENTICATION = new MPSServiceCapabilityType("integrated-authentication");
        public static readonly MPSServiceCapabilityType SID_ENUMERATION = new MPSServiceCapabilityType("sid-enumeration");
        public static readonly MPSServiceCapabilityType ID_CREDENTIALS_WITH_PASSWORD = new MPSServiceCapabilityType("id-credentials-with-password");
        public static readonly MPSServiceCapabilityType EXTENDED_WORKSPACE_CONTROL = new MPSServiceCapabilityType("extended-workspace-control");
        /// <summary>
        /// The id the service uses for the capability; ToString gives it back.
        /// </summary>
        private readonly string id;

        /// <summary>
        /// Private, so the four fields above are the only instances. Equals is not overridden, so
        /// sets and comparisons go by reference.
        /// </summary>
        private MPSServiceCapabilityType(string id)
        {
            this.id = id;
        }

        /// <summary>The capability of the id the service gives, or null for one this client does not know.</summary>
        public static MPSServiceCapabilityType fromId(string id)
        {
            foreach (var type in new[] { INTEGRATED_AUTHENTICATION, SID_ENUMERATION, ID_CREDENTIALS_WITH_PASSWORD, EXTENDED_WORKSPACE_CONTROL })
            {
                // Ids match without regard to case: "SID-Enumeration" gives SID_ENUMERATION.
                if (string.Equals(type.id, id, StringComparison.OrdinalIgnoreCase))
                {
                    return type;
                }
            }
            // An id this client does not know gives null rather than an exception, so callers can
            // skip it.
            return null;
        }

        public override string ToString()
        {
            return id;
        }
    }
}

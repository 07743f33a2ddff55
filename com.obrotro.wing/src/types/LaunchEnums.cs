using System;

namespace com.obrotro.wing.types
{
    /// <summary>
    /// Colour depth of a session. A type-safe enum.
    /// </summary>
    public sealed class ColorDepth
    {
        /// <summary>
        /// The second argument is what ToICAString returns for the DesiredColor entry. The first is
        /// only the display text from ToString.
        /// </summary>
        public static readonly ColorDepth COLOR_16 = new ColorDepth("16 colours", "1");
        public static readonly ColorDepth COLOR_256 = new ColorDepth("256 colours", "2");
        public static readonly ColorDepth COLOR_HIGH = new ColorDepth("High colour", "4");
        public static readonly ColorDepth COLOR_TRUE = new ColorDepth("True colour", "8");
        private readonly String name;
        private readonly String key;

        /// <summary>
        /// The constructor is private, so these four fields are the only instances. Equals is not
        /// overridden, so comparing with == or Equals compares identity.
        /// </summary>
        private ColorDepth(String name, String key)
        {
            this.name = name;
            this.key = key;
        }

        /// <summary>The value of the ICA file's DesiredColor entry.</summary>
        public String ToICAString()
        {
            return this.key;
        }

        public override String ToString()
        {
            return this.name;
        }
    }

    /// <summary>
    /// Encryption level of a session. A type-safe enum.
    /// </summary>
    public sealed class EncryptionLevel
    {
        /// <summary>
        /// Name is display text. Key is the value convertToSessionKey returns, so renaming a
        /// display name leaves session keys unchanged.
        /// </summary>
        public static readonly EncryptionLevel BASIC = new EncryptionLevel("Basic", "Encrypt");
        public static readonly EncryptionLevel RC5_128_LOGON = new EncryptionLevel("RC5 (128 bit - Login Only)", "EncRC5-0");
        public static readonly EncryptionLevel RC5_40 = new EncryptionLevel("RC5 (40 bit)", "EncRC5-40");
        public static readonly EncryptionLevel RC5_56 = new EncryptionLevel("RC5 (56 bit)", "EncRC5-56");
        public static readonly EncryptionLevel RC5_128 = new EncryptionLevel("RC5 (128 bit)", "EncRC5-128");
        private readonly String name;
        private readonly String key;

        /// <summary>
        /// Private, like the other type-safe enums here: the static fields are the only instances,
        /// so reference comparison is enough.
        /// </summary>
        private EncryptionLevel(String name, String key)
        {
            this.name = name;
            this.key = key;
        }

        /// <summary>The level as it stands in a session sharing key (the ICA encryption driver's name).</summary>
        public String convertToSessionKey()
        {
            return this.key;
        }

        public override String ToString()
        {
            return this.name;
        }
    }

    /// <summary>
    /// Audio quality of a session. A type-safe enum.
    /// </summary>
    public sealed class AudioQuality
    {
        /// <summary>
        /// The key does not grow with quality (HIGH is "0", LOW is "2"). Order levels by their
        /// fields, not by comparing keys.
        /// </summary>
        public static readonly AudioQuality HIGH = new AudioQuality("High", "0");
        public static readonly AudioQuality MEDIUM = new AudioQuality("Medium", "1");
        public static readonly AudioQuality LOW = new AudioQuality("Low", "2");
        private readonly String name;
        private readonly String key;

        private AudioQuality(String name, String key)
        {
            this.name = name;
            this.key = key;
        }

        /// <summary>The quality as it stands in a session sharing key (the ICA AudioBandwidthLimit value).</summary>
        public String convertToSessionKey()
        {
            return this.key;
        }

        public override String ToString()
        {
            return this.name;
        }
    }

    /// <summary>
    /// Bandwidth profile of a session. A type-safe enum.
    /// </summary>
    public sealed class BandwidthProfile
    {
        /// <summary>
        /// This type has no key: ToString is its only string form, so renaming a display name
        /// changes everything built from it.
        /// </summary>
        public static readonly BandwidthProfile HIGH = new BandwidthProfile("High");
        public static readonly BandwidthProfile MEDIUM_HIGH = new BandwidthProfile("Medium-High");
        public static readonly BandwidthProfile MEDIUM = new BandwidthProfile("Medium");
        public static readonly BandwidthProfile LOW = new BandwidthProfile("Low");
        private readonly String name;

        private BandwidthProfile(String name)
        {
            this.name = name;
        }

        public override String ToString()
        {
            return this.name;
        }
    }

    /// <summary>
    /// How an SSL connection reaches the server: through the relay or directly through the gateway. A type-safe enum.
    /// </summary>
    public sealed class SSLConnectionMode
    {
        /// <summary>
        /// ToString gives "GatewayDirect" exactly as written here, not the field name
        /// GATEWAY_DIRECT.
        /// </summary>
        public static readonly SSLConnectionMode RELAY = new SSLConnectionMode("Relay");
        public static readonly SSLConnectionMode GATEWAY_DIRECT = new SSLConnectionMode("GatewayDirect");
        private readonly String name;

        private SSLConnectionMode(String name)
        {
            this.name = name;
        }

        public override String ToString()
        {
            return this.name;
        }
    }

    /// <summary>
    /// Where Windows key combinations go (the ICA TransparentKeyPassthrough values). A type-safe enum.
    /// </summary>
    public sealed class KeyPassthroughOption
    {
        /// <summary>
        /// These names are the TransparentKeyPassthrough values, so their spelling must stay as
        /// written.
        /// </summary>
        public static readonly KeyPassthroughOption LOCAL = new KeyPassthroughOption("Local");
        public static readonly KeyPassthroughOption REMOTE = new KeyPassthroughOption("Remote");
        public static readonly KeyPassthroughOption FULL_SCREEN_ONLY = new KeyPassthroughOption("FullScreenOnly");
        private readonly String name;

        private KeyPassthroughOption(String name)
        {
            this.name = name;
        }

        public override String ToString()
        {
            return this.name;
        }
    }

    /// <summary>
    /// Whether font smoothing is remoted to the hosted windows. A type-safe enum.
    /// </summary>
    public sealed class ClearTypeRemoting
    {
        /// <summary>
        /// ToString gives "Off"/"On", not the field names DISABLED/ENABLED.
        /// </summary>
        public static readonly ClearTypeRemoting DISABLED = new ClearTypeRemoting("Off");
        public static readonly ClearTypeRemoting ENABLED = new ClearTypeRemoting("On");
        private readonly String name;

        private ClearTypeRemoting(String name)
        {
            this.name = name;
        }

        public override String ToString()
        {
            return this.name;
        }
    }

    /// <summary>
    /// Which of the UDP addresses a session prefers. A type-safe enum.
    /// </summary>
    public sealed class UdpAddressPreference
    {
        /// <summary>
        /// ToString gives the full entry name, for example "UdpDTLSAddress" for DTLS.
        /// </summary>
        public static readonly UdpAddressPreference SERVER = new UdpAddressPreference("UdpServerAddress");
        public static readonly UdpAddressPreference CGP = new UdpAddressPreference("UdpCGPAddress");
        public static readonly UdpAddressPreference DTLS = new UdpAddressPreference("UdpDTLSAddress");
        public static readonly UdpAddressPreference WEBSOCKET = new UdpAddressPreference("UdpWebSocketAddress");
        private readonly String name;

        private UdpAddressPreference(String name)
        {
            this.name = name;
        }

        public override String ToString()
        {
            return this.name;
        }
    }

    /// <summary>
    /// The client type a launch is made for. A type-safe enum.
    /// </summary>
    public sealed class ClientType
    {
        public static readonly ClientType WEB = new ClientType("Web");
        public static readonly ClientType SDK = new ClientType("SDK");
        private readonly String name;

        private ClientType(String name)
        {
            this.name = name;
        }

        public override String ToString()
        {
            return this.name;
        }
    }

    /// <summary>
    /// The proxy a client uses to reach the server (the ICA ProxyType values). A type-safe enum.
    /// </summary>
    public sealed class ProxyType
    {
        public static readonly ProxyType NONE = new ProxyType("None");
        public static readonly ProxyType AUTO = new ProxyType("Auto");
        private readonly String name;

        private ProxyType(String name)
        {
            this.name = name;
        }

        public override String ToString()
        {
            return this.name;
        }
    }

    /// <summary>
    /// The kind of resources a farm provides. A type-safe enum.
    /// </summary>
    public sealed class FarmType
    {
        public static readonly FarmType XenApp = new FarmType("XenApp");
        public static readonly FarmType XenDesktop = new FarmType("XenDesktop");
        private readonly String name;

        private FarmType(String name)
        {
            this.name = name;
        }

        public override String ToString()
        {
            return this.name;
        }
    }

    /// <summary>
    /// Why a desktop is unavailable: the XML service's error id. A type-safe enum.
    /// </summary>
    public sealed class DesktopUnavailableErrorType
    {
        /// <summary>
        /// These names are what fromErrorId matches against. Any instance added here must also be
        /// added to its array.
        /// </summary>
        public static readonly DesktopUnavailableErrorType NO_AVAILABLE_WORKSTATION = new DesktopUnavailableErrorType("no-available-workstation");
        public static readonly DesktopUnavailableErrorType CONNECTION_REFUSED = new DesktopUnavailableErrorType("connection-refused");
        public static readonly DesktopUnavailableErrorType RESOURCE_UNAVAILABLE = new DesktopUnavailableErrorType("resource-unavailable");
        private readonly String name;

        private DesktopUnavailableErrorType(String name)
        {
            this.name = name;
        }

        /// <summary>The type of an XML service error id, or null when the id is not a desktop's.</summary>
        public static DesktopUnavailableErrorType fromErrorId(String errorId)
        {
            // Matching ignores case, so "Connection-Refused" gives CONNECTION_REFUSED. A null or
            // unknown id matches none and returns null.
            foreach (var type in new[] { NO_AVAILABLE_WORKSTATION, CONNECTION_REFUSED, RESOURCE_UNAVAILABLE })
            {
                if (String.Equals(type.name, errorId, StringComparison.OrdinalIgnoreCase))
                {
                    return type;
                }
            }
            return null;
        }

        public override String ToString()
        {
            return this.name;
        }
    }
}

namespace com.obrotro.wing.config
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using Obrotro.DeliveryServices.CoreUtilities;
    using Obrotro.DeliveryServices.ServiceLocator;
    using Obrotro.DeliveryServices.Framework.FeatureToggle;

    using com.obrotro.wing.core;
    using com.obrotro.wing.types;

    /// <summary>Encapsulates a XML service endpoint configuration</summary>
    /// 
    public class MPSConnectionConfig
    {
        /// <summary>XML service endpoint address</summary>
        /// 
        private ServiceAddress xmlSvcAddress = new ServiceAddress(DEFAULT_XML_PORT);

        /// <summary>XML service endpoint transport</summary>
        /// 
        private XMLServiceTransport transport = XMLServiceTransport.HTTP;

        /// <summary>Flag which indicates whether to validate the responses from XML Queries</summary>
        /// 
        private bool xmlValidationEnabled;

        /// <summary>Shared secret used for xml response validation</summary>
        /// 
        private string xmlValidationSecret = "";

        /// <summary>
        /// The URL for the XenDesktop delivery controller
        /// This URL overrides the xmlSvcAddress value to provide a new way of addressing XenDesktop DC's
        /// </summary>
        /// 
        private string serviceURL;

        /// <summary>Path to web PN</summary>
        /// 
        private string webPNPath = DEFAULT_WEBPN_PATH;

        /// <summary>Path to integrated web PN</summary>
        /// 
        private string integratedWebPNPath = DEFAULT_INTEGRATED_WEBPN_PATH;

        /// <summary>Path to Admin script</summary>
        /// 
        private string adminPath = DEFAULT_ADMIN_PATH;

        // default paths to use web PN
        private const String DEFAULT_WEBPN_PATH = "/scripts/wpnbr.dll";
        /// <summary>
        /// The integrated path differs from the default PN path only by the CtxIntegrated folder.
        /// </summary>
        private const String DEFAULT_INTEGRATED_WEBPN_PATH = "/scripts/CtxIntegrated/wpnbr.dll";
        private const string DEFAULT_ADMIN_PATH = "/scripts/ctxadmin/ctxadmin.dll";

        // default port for XML Service
        private const int DEFAULT_XML_PORT = 80;
        /// <summary>
        /// Service URLs may carry a query string, but they must be absolute http or https URLs.
        /// </summary>
        private static readonly UrlValidator ServiceUrlValidator = new UrlValidator { AllowQueryString = true };

        /// <summary>
        /// Every public constructor chains here. Field initializers have already set port 80, HTTP
        /// transport and the default paths, so only SSLRelayPort is set here.
        /// </summary>
        private MPSConnectionConfig()
        {
            // Safe default to SecureGateway
            this.SSLRelayPort = 443;
        }

        /// <summary>Copy constructor</summary>
        /// <param name="toCopy">The configuration object to copy, must be non-null</param>
        /// <exception cref="System.ArgumentException">if toCopy is null</exception>
        public MPSConnectionConfig(MPSConnectionConfig toCopy) : this()
        {
            // A null source throws ArgumentException, not ArgumentNullException.
            if (toCopy == null)
            {
                throw new ArgumentException("Config to copy must be non-null");
            }

            this.xmlSvcAddress = toCopy.xmlSvcAddress;
            this.transport = toCopy.transport;
            this.SSLRelayPort = toCopy.SSLRelayPort;
            this.webPNPath = toCopy.webPNPath;
            this.integratedWebPNPath = toCopy.integratedWebPNPath;
            // This goes through the setter, which validates again. A value read from a built
            // config always passes.
            this.AdminPath = toCopy.AdminPath;
            this.ScopeGuid = toCopy.ScopeGuid;
            // The setter assigns xmlSvcAddress again, overwriting the value set above and applying
            // the default port rule.
            this.Address = toCopy.Address;
            this.serviceURL = toCopy.serviceURL;
            // The flag and the secret are copied as fields, so the secret check in the
            // XMLValidationSecret setter is bypassed.
            this.xmlValidationEnabled = toCopy.xmlValidationEnabled;
            this.xmlValidationSecret = toCopy.xmlValidationSecret;
        }

        /// <summary>Constructor</summary>
        /// <param name="address">the service host address, must be non-null and non-empty</param>
        /// <exception cref="System.ArgumentException">if address is null or empty</exception>
        public MPSConnectionConfig(String address) : this()
        {
            // Address still holds the initializer's address here, so its port (80) is the one
            // passed on to SetAddressFromString.
            SetAddressFromString(address);

            // default SG relay port
            this.SSLRelayPort = 443;
        }

        /// <summary>Constructor</summary>
        /// <param name="address">the service address, must be non-null</param>
        /// <exception cref="System.ArgumentException">if address is null</exception>
        public MPSConnectionConfig(ServiceAddress address) : this()
        {
            // The setter also throws when the address's host is unspecified, not only when it is
            // null.
            this.Address = address;
        }

        /// <summary>Gets and sets the address of the XML service endpoint</summary>
        /// <remarks>setter throws ArgumentException if address is null, ignores port if host address is unspecified</remarks>
        /// <value>non-null ServiceAddress</value> 
        public ServiceAddress Address
        {
            get { return this.xmlSvcAddress; }
            set
            {
                // This keeps xmlSvcAddress non-null at all times. Equals, GetHashCode and ToString
                // rely on that.
                if (value == null || value.HasUnspecifiedHost)
                {
                    throw new ArgumentException("The XML service address must be non-null");
                }
                // 80 is passed as the port to use when the address has none.
                this.xmlSvcAddress = value.EnsurePortSpecified(DEFAULT_XML_PORT);
            }
        }

        public static bool IsValidServiceUrl(string value)
        {
            // Null or empty is false, as are relative and non-http(s) URLs. A query string is
            // accepted.
            return !String.IsNullOrEmpty(value) && ServiceUrlValidator.Validate(value) == UrlValidatorResultCode.None;
        }

        /// <summary>Gets and sets the service URL of the XML service endpoint</summary>
        /// <value>non-null url as string</value> 
        public string ServiceUrl
        {
            get
            {
                return this.serviceURL;
            }
            set
            {
                // Null is refused, so ServiceUrl cannot be cleared once set. It is null only until
                // the first successful set.
                if (!IsValidServiceUrl(value))
                {
                    throw new ArgumentException("The XML service service URL must be a valid URL");
                }
                this.serviceURL = value;
            }
        }
        /// <summary>Sets the port in the host address of the XML service endpoint</summary>
        /// <value>non-null port</value> 
        public int Port
        {
            set
            {
                // Keeps the current host and goes through the Address setter, so the host check
                // still applies. The port value is not range-checked here.
                Address = new ServiceAddress(Address.Host, value);
            }
        }

        /// <summary>Gets and sets the flag that indicates whether responses from XML query are cryptographically validated</summary>
        /// <value>true if response should be validated</value> 
        public bool XMLValidationEnabled
        {
            get { return this.xmlValidationEnabled; }
            set { this.xmlValidationEnabled = value; }
        }

        /// <summary>Gets and sets the shared secret used for cryptographically validating responses from XML query</summary>
        /// <exception cref="System.ArgumentException">If value is null or empty</exception> 
        /// <remarks>Is only used if XMLValidationEnabled is true</remarks>
        /// <value>non-null, non-empty string</value> 
        public string XMLValidationSecret
        {
            get { return xmlValidationSecret; }
            set
            {
                // This check uses the flag as it stands at the time of the set. Set
                // XMLValidationEnabled first, or an empty secret is accepted and kept when
                // validation is turned on later.
                if (XMLValidationEnabled && String.IsNullOrEmpty(value))
                {
                    throw new ArgumentException("The XML service endpint validation shared secret should not be null or empty");
                }
                xmlValidationSecret = value;
            }
        }

        /// <summary>Sets the host address of the XML service endpoint using a port (optionally) specified in the host address string</summary>
        /// <exception cref="System.ArgumentException">If address is null or empty</exception> 
        /// <param name="address">The host address of the XML service endpoint in the format "host[:port]"</param>
        public void SetAddressFromString(String address)
        {
            if (String.IsNullOrEmpty(address))
            {
                throw new ArgumentException("The XML service host address must be non-null and non-empty");
            }

            // The current port is passed as the fallback, so a string without a port keeps the
            // port already configured.
            Address = new ServiceAddress(address, Address.Port);
        }

        /// <summary>Gets and sets the transport used to talk to the XML service endpoint</summary>
        /// <value>non-null XMLServiceTransport</value>
        public XMLServiceTransport Transport
        {
            get { return this.transport; }
            set
            {
                // The transport is a class, so null is possible and refused here. The field
                // therefore always holds one of the three static instances.
                if (value == null)
                {
                    throw new ArgumentException("The XML service transport must be non-null");
                }

                this.transport = value;
            }
        }

        /// <summary>Gets and sets the port used by the Obrotro SSl relay service on the local host</summary>
        /// <value>port, must be a valid port number</value> 
        public int SSLRelayPort { get; set; }

        /// <summary>Gets and sets the path used by the XML service endpoint to handle requests for the SG relay</summary>
        /// <value>non-null, non-empty relative URL</value> 
        public string PNPath
        {
            get { return this.webPNPath; }
            set
            {
                // Validation runs before assignment, so an invalid value leaves the old path in
                // place.
                ValidatePNPath(value);
                this.webPNPath = value;
            }
        }

        /// <summary>Gets and sets the path used by the XML service endpoint to handle requests for the SG and UI relays</summary>
        /// <value>non-null, non-empty relative URL</value> 
        public string IntegratedPNPath
        {
            get { return this.integratedWebPNPath; }
            set
            {
                ValidatePNPath(value);
                this.integratedWebPNPath = value;
            }
        }

        /// <summary>Gets and sets the path used by the XML service endpoint to handle Admin requests</summary>
        /// <value>non-null, non-empty relative URL</value> 
        public string AdminPath
        {
            get { return this.adminPath; }
            set
            {
                if (String.IsNullOrEmpty(value))
                {
                    throw new ArgumentException("The Admin Path must be non-null and non-empty");
                }

                // A path without a leading "/" is refused, e.g. "scripts/x.dll".
                if (!value.StartsWith("/"))
                {
                    throw new ArgumentException("The Admin Path must start with '/'");
                }

                this.adminPath = value;
            }
        }

        /// <summary>Gets and sets the XML Service ScopeGuid as retrieved from the farm registry</summary>
        /// <value>non-null, non-empty scope GUID</value> 
        public string ScopeGuid { get; set; }


        /// <summary>Indicates whether some other object is "equal to" this one</summary>
        /// <param name="obj">the object to compare to</param>
        /// <returns>true if the given object is derived from the XMLConfig class and has all attributes equal to this object, else false</returns>
        public override bool Equals(Object obj)
        {
            MPSConnectionConfig other = obj as MPSConnectionConfig;

            if (other == null)
            {
                return false;
            }

            // ScopeGuid, XMLValidationEnabled and XMLValidationSecret are not compared, so configs
            // that differ only in them are equal. Transport has no Equals override; comparing it
            // works because only the static instances exist.
            return this.xmlSvcAddress.Equals(other.xmlSvcAddress) &&
                   this.transport.Equals(other.transport) &&
                   this.SSLRelayPort == other.SSLRelayPort &&
                   this.webPNPath == other.webPNPath &&
                   this.integratedWebPNPath == other.integratedWebPNPath &&
                   this.AdminPath == other.AdminPath &&
                   this.serviceURL == other.serviceURL;
        }

        /// <summary>Returns a hash code value for the object</summary>
        public override int GetHashCode()
        {
            // Hashes the same fields Equals compares, so equal configs give equal hashes. The
            // paths are never null because their setters and defaults guarantee a value.
            return xmlSvcAddress.GetHashCode() ^
                transport.GetHashCode() ^
                SSLRelayPort ^
                webPNPath.GetHashCode() ^
                integratedWebPNPath.GetHashCode() ^
                AdminPath.GetHashCode() ^
                (serviceURL == null ? 0 : serviceURL.GetHashCode()); // serviceURL can be null due to legacy reasons
        }

        /// <summary>Returns a string representation of the object</summary>
        /// <returns>an XMLConfig string</returns>
        public override string ToString()
        {
            // ScopeGuid and the validation secret are left out of this string. A null serviceURL
            // prints as empty.
            return String.Format("MPSConnectionConfig( {0}:{1}, {2}, {3}, {4}, {5}, {6} )",
                this.transport, this.xmlSvcAddress, this.SSLRelayPort, this.webPNPath, this.integratedWebPNPath, this.AdminPath, this.serviceURL);
        }

        /// <summary>Throws an ArgumentException if the given PN path is null or empty or doesn't start with '/'</summary>
        /// <exception cref="System.ArgumentException">If the given PN path is null or empty or if the path doesn't start with '/'</exception> 
        /// <param name="path">PN (Program Neighbourhood) path</param>
        private static void ValidatePNPath(string path)
        {
            // Shared by PNPath and IntegratedPNPath so both apply the same rule.
            if (String.IsNullOrEmpty(path))
            {
                throw new ArgumentException("The PN Path must be non-null and non-empty");
            }

            if (!path.StartsWith("/"))
            {
                throw new ArgumentException("The PN Path must start '/'");
            }
        }

        public string GetFriendlyLocationString()
        {
            // Prefers the service URL. Otherwise it uses the address string, and "" when neither
            // is available, so the result is never null.
            return String.IsNullOrEmpty(this.serviceURL) ? (((this.xmlSvcAddress == null) ? null : this.xmlSvcAddress.Address) ?? "") : this.serviceURL;
        }

        public string GetHostName()
        {
            if (string.IsNullOrEmpty(serviceURL))
            {
                // URI object is not allowed to be NULL, we can't check if its valid or not,
                // Added to handle incorrectly registered applications,
                // issue tracker: DSPLUGINS-432
                return (xmlSvcAddress == null) ? null : xmlSvcAddress.Host;
            }

            Uri xdcURL = null;
            // A service URL that does not parse gives "" instead of null, so callers can tell it
            // apart from the address-based result.
            if (!Uri.TryCreate(this.serviceURL, UriKind.Absolute, out xdcURL))
            {
                return "";
            }

            return xdcURL.Host;
        }
    }
}
namespace com.obrotro.wing.config
{
    using System;
    using System.Collections.Generic;

    using com.obrotro.wing.types;

    /// <summary>
    /// An object which encapsulates information about a specific farm.
    /// </summary>
    public sealed class MPSFarmConfig
    {
        /// <summary>
        /// The Connections and ServiceUrls getters return these lists themselves. Items added
        /// through them skip the null checks in addConnection and addServiceUrl.
        /// </summary>
        private readonly List<MPSConnectionConfig> connections = new List<MPSConnectionConfig>();
        private readonly List<String> serviceUrls = new List<String>();

        /// <summary>Constructor</summary>
        /// <param name="name">the farm name, may not be null or empty</param>
        public MPSFarmConfig(String name)
        {
            // An empty name also throws ArgumentNullException.
            if (String.IsNullOrEmpty(name))
            {
                throw new ArgumentNullException("name");
            }

            this.Name = name;
            this.UseLoadBalancing = false;
            // A failed server is skipped for 1 hour. The all-failed reset is 10 seconds. Launch
            // and RADE tickets live 200 seconds.
            this.FailedServerBypassDuration = TimeSpan.FromHours(1);
            this.AllFailedBypassDuration = TimeSpan.FromSeconds(10);
            this.UseTicketing = true;
            this.TicketTimeToLive = TimeSpan.FromSeconds(200);
            this.RadeTicketTimeToLive = TimeSpan.FromSeconds(200);
            this.FTAEnabled = true;
            this.FarmType = FarmType.XenApp;
            // Properties not set here keep language defaults: RunPeriodicHealthCheck is false,
            // MaxFailedServersPerRequest is 0, and the string properties are null.
            this.LegacyWorkspaceControl = false;
        }

        /// <summary>Gets the name of the farm</summary>
        /// <value>a non-null, non-empty string</value>
        public String Name { get; private set; }

        /// <summary>Indicates that we are using the old legacy WEM machinery</summary>
        public bool LegacyWorkspaceControl { get; set; }

        /// <summary>Gets and sets whether to use load balancing for this farm</summary>
        public Boolean UseLoadBalancing { get; set; }

        /// <summary>Gets and sets the amount of time a given MPS should be bypassed</summary>
        public TimeSpan FailedServerBypassDuration { get; set; }

        /// <summary>Gets and sets the amount of time to wait before resetting the bypass queue when all MPSes have failed</summary>
        public TimeSpan AllFailedBypassDuration { get; set; }

        /// <summary>Gets and sets whether the connection manager should automatically check server availability</summary>
        public Boolean RunPeriodicHealthCheck { get; set; }

        /// <summary>Gets the connections for this farm</summary>
        public List<MPSConnectionConfig> Connections
        {
            get { return this.connections; }
        }

        /// <summary>Gets the list of service URLs (XDC config string) for this farm</summary>
        public List<String> ServiceUrls
        {
            get { return this.serviceUrls; }
        }

        /// <summary>Adds the specified connection config to this farm</summary>
        /// <exception cref="System.ArgumentNullException">If the specified connection config is null</exception>
        public void addConnection(MPSConnectionConfig connection)
        {
            if (connection == null)
            {
                throw new ArgumentNullException("connection");
            }

            this.connections.Add(connection);
        }

        /// <summary>Adds the specified service URL to this farm</summary>
        /// <exception cref="System.ArgumentNullException">If the specified service URL is null</exception>
        public void addServiceUrl(String serviceUrl)
        {
            // Only null is refused. Empty or malformed strings are stored, with none of the checks
            // MPSConnectionConfig.ServiceUrl applies.
            if (serviceUrl == null)
            {
                throw new ArgumentNullException("serviceUrl");
            }

            this.serviceUrls.Add(serviceUrl);
        }

        /// <summary>Gets or sets whether to use ticketing for this farm</summary>
        public Boolean UseTicketing { get; set; }

        /// <summary>Gets or sets the time-to-live for launch tickets issued by this farm</summary>
        public TimeSpan TicketTimeToLive { get; set; }

        /// <summary>Gets or sets the time-to-live for RADE tickets issued by this farm</summary>
        public TimeSpan RadeTicketTimeToLive { get; set; }

        /// <summary>Gets or sets whether this farm allows file type association requests</summary>
        public Boolean FTAEnabled { get; set; }

        /// <summary>Gets or sets the type of resource this farm provides</summary>
        public FarmType FarmType { get; set; }

        /// <summary>
        /// Gets or sets the maximum number of failed servers per request.
        /// </summary>
        public int MaxFailedServersPerRequest { get; set; }

        /// <summary>
        /// Gets or sets which PoPs are supported by the farm.
        /// </summary>
        public string RestrictPoPs { get; set; }

        /// <summary>
        /// Gets or sets the product owning the farm.
        /// </summary>
        public string Product { get; set; }

        /// <summary>
        /// Gets or sets the feed guid applied to the farm, if applicable.
        /// </summary>
        public string FeedGuid { get; set; }
    }
}
namespace com.obrotro.wing.config
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using com.obrotro.wing.core;

    /// <summary>An object which encapsulates information about how to route a connection to a server.</summary>
    /// <remarks>Currently, we support a direct connection to the server or a connection via the public gateway,
    /// and it is possible this may be expanded in the future.</remarks>
    public sealed class SGConnectionRoute : ConnectionRoute
    {
        private ConnectionRoute internalRoute;

        /// <summary>Constructor</summary>
        /// <param name="gatewayAddress">the gateway address to route via, may not be null</param>
        /// <param name="gatewayPort">the gateway port to route via (or null for the default value)</param>
        /// <param name="staClient">information about how to connect to the client's security ticketing agent, may not be null</param>
        /// <exception cref="ArgumentNullException">if the gateway address or staClient is null</exception>
        public SGConnectionRoute(String gatewayAddress, int? gatewayPort, IStaClient staClient)
        {
            // An empty address also throws ArgumentNullException.
            if (String.IsNullOrEmpty(gatewayAddress))
            {
                throw new ArgumentNullException("gatewayAddress");
            }

            if (staClient == null)
            {
                throw new ArgumentNullException("staClient");
            }

            this.GatewayAddress = gatewayAddress;
            // A null port becomes 443. Other values are stored without a range check.
            this.GatewayPort = gatewayPort ?? 443;
            this.StaClient = staClient;
            this.UseTwoTickets = false;
            this.UseSessionReliability = true;
            // Assigned through the setter, so InternalRoute is non-null from construction on. The
            // default is a direct route.
            this.InternalRoute = new SimpleConnectionRoute { UseAlternateAddress = false };
        }

        /// <summary>Constructor</summary>
        /// <param name="gateway">the gateway host and port to route via, may not be null</param>
        /// <param name="staClient">information about how to connect to the client's security ticketing agent, may not be null</param>
        /// <exception cref="ArgumentNullException">if gateway or staClient is null</exception>
        public SGConnectionRoute(HostAndPort gateway, IStaClient staClient)
            :
                this(gateway.Host, gateway.Port, staClient)
        {
        }

        /// <summary>Gets the gateway address to route via</summary>
        /// <value>a non-null, non-empty string</value>
        public String GatewayAddress { get; private set; }

        /// <summary>Gets the gateway port to route via</summary>
        /// <value>a postive integer</value>
        public int GatewayPort { get; private set; }

        /// <summary>Gets information about how to talk to the client's security ticketing agent</summary>
        /// <value>a non-null object</value>
        public IStaClient StaClient { get; private set; }

        /// <summary>Gets information about how to route the inner connection to the server.</summary>
        /// <remarks>By default this will be a direct connection, but it can be overridden to allow using double hop routing.
        /// Setter throws ArgumentNullException if value is null.
        /// </remarks>
        public ConnectionRoute InternalRoute
        {
            get { return this.internalRoute; }
            set
            {
                // Refusing null keeps Equals and GetHashCode able to call InternalRoute without a
                // check.
                if (value == null)
                {
                    throw new ArgumentNullException("value");
                }

                this.internalRoute = value;
            }
        }

        /// <summary>Gets and sets whether to enable session reliability for this route</summary>
        /// <value><code>true</code> if session reliability should be enabled, <code>false</code> otherwise</value>
        public Boolean UseSessionReliability { get; set; }

        /// <summary>Gets and sets whether to use two ticket authentication for this route</summary>
        public Boolean UseTwoTickets { get; set; }

        /// <summary>Overidden Object.Equals test for value equality.</summary>
        public override Boolean Equals(Object o)
        {
            SGConnectionRoute other = o as SGConnectionRoute;
            if (other == null)
            {
                return false;
            }

            // StaClient and InternalRoute are non-null by construction, so calling Equals on them
            // cannot throw.
            return this.GatewayAddress == other.GatewayAddress &&
                   this.GatewayPort == other.GatewayPort &&
                   this.StaClient.Equals(other.StaClient) &&
                   this.InternalRoute.Equals(other.InternalRoute) &&
                   this.UseSessionReliability == other.UseSessionReliability &&
                   this.UseTwoTickets == other.UseTwoTickets;
        }

        /// <summary>Overridden Object.GetHashCode implementation</summary>
        public override int GetHashCode()
        {
            // Each flag maps to a distinct constant for true and for false, so flipping either
            // flag changes the hash.
            return (this.UseSessionReliability ? 0x7D91AB3C : 0x09105BC7)
                   ^ (this.UseTwoTickets ? 0x53A71B30 : 0x1D13E34E)
                   ^ this.GatewayAddress.GetHashCode()
                   ^ this.GatewayPort
                   ^ this.StaClient.GetHashCode()
                   ^ this.InternalRoute.GetHashCode();
        }

        /// <inheritdoc />
        public void GetAddressTranslators(out ConnectionRouteExtensions.AddressTranslator icaTranslator, out ConnectionRouteExtensions.AddressTranslator cgpTranslator)
        {
            if (this.InternalRoute == null)
            {
                icaTranslator = null;
                cgpTranslator = null;
            }
            else
            {
                // The gateway route adds no translators of its own. Both come from the inner
                // route.
                this.InternalRoute.GetAddressTranslators(out icaTranslator, out cgpTranslator);
            }
        }

        ///<summary>Gets and sets whether to return farm's stored UE host (set to false), or its default/alternative UE host (set to true)</summary>
        public Boolean UseAlternateAddress
        {
            // Read-only here. To change it, replace InternalRoute with a route whose flag is set.
            get { return this.InternalRoute != null && this.InternalRoute.UseAlternateAddress; }
        }
    }

    /// <summary>
    /// A direct route: no gateway, and both address translators are always null.
    /// </summary>
    public class SimpleConnectionRoute : ConnectionRoute
    {
        public Boolean UseAlternateAddress { get; set; }

        public override Boolean Equals(Object o)
        {
            SimpleConnectionRoute other = o as SimpleConnectionRoute;
            if (other == null)
            {
                return false;
            }

            return this.UseAlternateAddress == other.UseAlternateAddress;
        }
       
        public override int GetHashCode()
        {
            // Only two hash values exist, matching the single field Equals compares.
            return this.UseAlternateAddress ? 0 : 1;
        }

        public void GetAddressTranslators(out ConnectionRouteExtensions.AddressTranslator icaTranslator, out ConnectionRouteExtensions.AddressTranslator cgpTranslator)
        {
            icaTranslator = null;
            cgpTranslator = null;
        }
    }
}
namespace com.obrotro.wing.config
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// An object detailing the configuration of a list of STAs and how to talk to these.
    /// </summary>
    public sealed class STAGroup
    {
        /// <summary>Constructor</summary>
        public STAGroup()
        {
            // Bypass defaults to 1 hour, and load balancing starts off.
            this.BypassDuration = TimeSpan.FromHours(1);
            this.StaURLs = new List<STAElement>();
        }

        /// <summary>Copy Constructor</summary>
        public STAGroup(STAGroup orig)
            : this()
        {
            this.UseLoadBalancing = orig.UseLoadBalancing;
            this.BypassDuration = orig.BypassDuration;
            // The list is new but holds the same STAElement instances, so changing an element's
            // properties shows in both groups. A null orig throws NullReferenceException.
            this.StaURLs = new List<STAElement>(orig.StaURLs);
        }

        /// <summary>Gets the list of STA URLs for this group</summary>
        /// <value>a non-null list</value>
        public List<STAElement> StaURLs { get; private set; }

        /// <summary>Gets and sets whether to use load balancing for these URLs</summary>
        public Boolean UseLoadBalancing { get; set; }

        /// <summary>Gets and sets the amount of type a given STA address should be bypassed</summary>
        public TimeSpan BypassDuration { get; set; }

        #region equals

        /// <summary>
        /// Indicates whether some other object is "equal to" this STAGroup, ordering is important.
        /// </summary>
        public override Boolean Equals(Object o)
        {
            STAGroup other = o as STAGroup;
            if (other == null)
            {
                return false;
            }

            // SequenceEqual compares elements with STAElement.Equals, in order, so [a, b] and [b,
            // a] are not equal.
            return this.UseLoadBalancing == other.UseLoadBalancing
                   && this.BypassDuration == other.BypassDuration
                   && this.StaURLs.SequenceEqual(other.StaURLs);
        }

        public override int GetHashCode()
        {
            int hash = 0;

            hash ^= UseLoadBalancing ? 0 : 1;
            hash ^= BypassDuration.GetHashCode();
            // Only the count of URLs is hashed. This is consistent with Equals, since equal lists
            // always have equal counts.
            hash ^= StaURLs.Count();

            return hash;
        }

        #endregion
    }

    /// <summary>
    /// An object detailing the configuration of a single STA
    /// </summary>
    public sealed class STAElement
    {
        /// <summary>Gets and sets the URL to this STA</summary>
        /// <value>a non-null string</value>
        public String StaUrl { get; set; }

        /// <summary>Gets and sets whether STA is validated</summary>
        public Boolean StaValidationEnabled { get; set; }

        /// <summary>Gets and sets the STA validation shared secret</summary>
        /// <value>a non-null string</value>
        public String StaValidationSecret { get; set; }

        /// <summary>Constructor</summary>
        public STAElement()
        {
            // Empty strings keep GetHashCode from dereferencing null. The public setters accept
            // null, after which GetHashCode throws.
            this.StaUrl = "";
            this.StaValidationEnabled = false;
            this.StaValidationSecret = "";
        }

        /// <summary>Constructor</summary>
        /// <param name="url">the URL, may not be null</param>
        public STAElement(String url) : this()
        {
            // The url is not checked, so null can be stored here.
            this.StaUrl = url;
        }

        /// <summary>Copy Constructor</summary>
        public STAElement(STAElement orig) : this()
        {
            this.StaUrl = orig.StaUrl;
            this.StaValidationEnabled = orig.StaValidationEnabled;
            this.StaValidationSecret = orig.StaValidationSecret;
        }

        #region equals

        /// <summary>
        /// Indicates whether some other object is "equal to" this STAElement, ordering is important.
        /// </summary>
        public override Boolean Equals(Object o)
        {
            STAElement other = o as STAElement;
            if (other == null)
            {
                return false;
            }

            // Unlike MPSConnectionConfig.Equals, this comparison includes the validation secret.
            // Strings are compared ordinally and case-sensitively.
            return this.StaUrl == other.StaUrl
                   && this.StaValidationEnabled == other.StaValidationEnabled
                   && this.StaValidationSecret == other.StaValidationSecret;
        }

        public override int GetHashCode()
        {
            int hash = 0;

            hash ^= StaValidationEnabled ? 0 : 1;
            hash ^= StaUrl.GetHashCode();
            hash ^= StaValidationSecret.GetHashCode();

            return hash;
        }

        #endregion
    }

    /// <summary>
    /// A type-safe implementation of enum -- useful for expressing values in .NET framework 2.0 where enums are not available.
    /// </summary>
    /// <remarks>Not extensible.</remarks>
    public sealed class XMLServiceTransport
    {
        /// <summary>
        /// The constructor is private, so these three are the only instances. Equals is not
        /// overridden, so reference equality applies.
        /// </summary>
        public static readonly XMLServiceTransport HTTP = new XMLServiceTransport("HTTP");
        public static readonly XMLServiceTransport HTTPS = new XMLServiceTransport("HTTPS");
        /// <summary>
        /// ToString gives "SSL", not the field name.
        /// </summary>
        public static readonly XMLServiceTransport SSL_RELAY = new XMLServiceTransport("SSL");
        private String type;

        private XMLServiceTransport(String type)
        {
            this.type = type;
        }

        /// <summary>Returns a string representation of the object</summary>
        /// <returns>the name of the transport</returns>
        public override String ToString()
        {
            return this.type;
        }
    }
}
namespace com.obrotro.wing.webpn
{
    using System;

    /// <summary>
    /// A type-safe implementation of enum -- useful for expressing values in .NET framework 2.0 where enums are not available.
    /// </summary>
    /// <remarks>Not extensible.</remarks>
    public sealed class AccessMethod
    {
        /// <summary>
        /// These three are the only instances. Reference equality applies, and ToString gives the
        /// display name.
        /// </summary>
        public static readonly AccessMethod DISPLAY = new AccessMethod("Display");
        public static readonly AccessMethod STREAM = new AccessMethod("Stream");
        public static readonly AccessMethod LOCATION = new AccessMethod("Location");
        private string name;

        private AccessMethod(string name)
        {
            this.name = name;
        }

        /// <summary>Returns a string representation of the object</summary>
        public override string ToString()
        {
            return this.name;
        }
    }

    /// <summary>
    /// Encapsulation of search status for each farm and parse response.
    /// </summary>
    public class SearchStatus
    {
        /// <summary>
        /// Precedence runs OK 0, PARTIAL_PERSISTENT 1, PARTIAL_TEMP 2.
        /// </summary>
        public static readonly SearchStatus OK = new SearchStatus("OK", 0);
        public static readonly SearchStatus PARTIAL_PERSISTENT =
            new SearchStatus("Partial-Persistent", 1);

        public static readonly SearchStatus PARTIAL_TEMP = new SearchStatus("Partial-Temp", 2);

        private readonly string name;

        private readonly int precedence;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="name">Name of the object</param>
        /// <param name="precedence">Precedence number to compare with other objects </param>
        private SearchStatus(string name, int precedence)
        {
            this.name = name;
            this.precedence = precedence;
        }

        /// <summary>
        /// Get a flag indicating whether this object has a higher precedence than the input.
        /// </summary>
        /// <param name="toComp">Object to compare to</param>
        /// <returns>True if higher precedence</returns>
        /// <exception cref="ArgumentException">Thrown if the input is null</exception>
        public bool isHigherPrecedenceThan(SearchStatus toComp)
        {
            if (toComp == null)
            {
                throw new ArgumentException("Cannot compare to null");
            }

            // The test is strict: PARTIAL_TEMP beats OK, but a status never beats itself.
            return this.precedence > toComp.precedence;
        }

        public override string ToString()
        {
            return this.name;
        }
    }
}
namespace com.obrotro.wing.util
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Web;

    using Obrotro.DeliveryServices.CoreUtilities;
    using Obrotro.DeliveryServices.Diagnostics;
    using Obrotro.DeliveryServices.Framework.FeatureToggle;
    using Obrotro.DeliveryServices.ServiceLocator;
    using Obrotro.DeliveryServices.Web.Helpers;
    using Obrotro.DeliveryServices.WingImpl.Adaptors;

    /// <summary>Utilities for HDX Over UDP feature toggle</summary>
    public static class HdxOverUdpUtilities
    {
        /// <summary>HDX Over UDP feature toggle ID</summary>
        /// Should match with the feature toggle for FVT testing
        public static readonly string HdxOverUdpFeatureToggle = "Obrotro.DeliveryServices.HdxOverUdp";

        /// <summary>Returns user's feature toggle configuration of HDX Over UDP for current session</summary>
        public static bool IsFeatureEnabled()
        {
            var featureToggleService = ServiceLocation.GetInstanceOrDefault<IFeatureToggleState>();
            // With no IFeatureToggleState registered, the feature counts as off.
            return featureToggleService != null && featureToggleService.IsEnabled(HdxOverUdpFeatureToggle);
        }
    }

    /// <summary>Utilities for Zone Preferences</summary>
    public static class ZonesPreferenceUtils
    {
        /// <summary>Header name for storing list of preferred zones</summary>
        /// Value is separated with commas
        /// Format: HTTP_X_OBROTRO_ZONEPREFERENCE
        public const String ZonePreferenceHeaderName = "X-Obrotro-ZonePreference";

        /// <summary>Separator</summary>
        private const String ZoneSeparator = ",";

        /// <summary>Maximum number of zones supported</summary>
        private const int ZoneCountMax = 3;

        private static readonly Tracer Tracer = WingTraceHelper.Tracer;

        /// <summary>Returns preferred zones included in the current HTTP context</summary>
        public static String[] GetZonePreferencesFromCurrentHttpContext()
        {
            HttpContextBase context = HttpContextBaseUtilities.Current;
            // Outside a request, or without the header, this is null and the method returns an
            // empty array.
            string headerValue = context != null && context.Request != null ? context.Request.Headers[ZonePreferenceHeaderName] : null;

            Tracer.WriteVerbose("[GetZonePreferencesFromCurrentHttpContext] Header value: '{0}'", headerValue);

            if (String.IsNullOrEmpty(headerValue))
            {
                Tracer.WriteVerbose("[GetZonePreferencesFromCurrentHttpContext] Zones: []");
                // Returns an empty array, never null, so callers can enumerate without a check.
                return new string[0];
            }

            // Order is kept and duplicates stay. For example, " a, ,b,,c,d " gives [a, b, c]:
            // empties are dropped, and the fourth zone is cut by ZoneCountMax.
            var zones = headerValue
                .Split(new[] { ZoneSeparator }, StringSplitOptions.RemoveEmptyEntries)
                .Select(n => n.Trim())
                .Where(n => !string.IsNullOrWhiteSpace(n))
                .Take(ZoneCountMax)
                .ToArray();

            // Checked first so the joined string is built only when verbose tracing is on.
            if (Tracer.TraceVerbose)
            {
                Tracer.WriteVerbose("[GetZonePreferencesFromCurrentHttpContext] Zones: {0}", zones.ToArrayString());
            }
            return zones;
        }
    }

    /// <summary>Utilities for End-User experience monitoring metrics</summary>
    public class EuemMetrics
    {
        /// <summary>
        /// Timestamps count milliseconds from 1970-01-01 UTC.
        /// </summary>
        private static readonly DateTime EuemEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        public EuemMetrics()
        {
            // LPWD is started by every constructor, so a later StartMetricTiming for it throws.
            this.StartMetricTiming(LAUNCH_PAGE_DURATION, SystemTime.Now);
        }

        public EuemMetrics(DateTime metricsStart)
        {
            this.StartMetricTiming(LAUNCH_PAGE_DURATION, metricsStart);
        }

        // Time that the user waited for name resolution to complete
        // Note: this is a subset of launch page duration
        public static readonly String NAME_RESOLUTION_DURATION = "NRWD";
        public static readonly String TICKET_REQUEST_DURATION = "TRWD";
        public static readonly String LAUNCH_PAGE_DURATION = "LPWD";
        public static readonly String START_SCD_VALUE = "startSCD";
        public static readonly String START_IFDCD_VALUE = "startIFDCD";

        /// <summary>
        /// A timing holds either a start time, with Duration filled in by Ended, or a fixed
        /// duration with no start.
        /// </summary>
        private class Timing
        {
            private readonly DateTime? start;

            public Timing(DateTime start)
            {
                this.start = start;
            }

            /// <summary>
            /// No start is kept, so Ended would throw. EndMetricTiming refuses it earlier because
            /// Duration is already set.
            /// </summary>
            public Timing(TimeSpan duration)
            {
                this.Duration = duration;
            }

            public TimeSpan? Duration { get; private set; }

            public void Ended(DateTime end)
            {
                if (!start.HasValue)
                {
                    throw new InvalidOperationException("timing not started");
                }
                // An end before the start gives a negative duration. It is not checked.
                this.Duration = end - start;
            }
        }

        private readonly IDictionary<String, Timing> metricTimings = new Dictionary<String, Timing>();

        private readonly IDictionary<String, long> metricValues = new Dictionary<String, long>();

        public void SetMetricValue(String metricName, long value)
        {
            // Zero or negative removes the metric, so setting 0 erases an earlier value. A time at
            // or before 1970 is also dropped.
            if (value > 0)
            {
                this.metricValues[metricName] = value;
            }
            else
            {
                this.metricValues.Remove(metricName);
            }
        }

        public void SetMetricValue(String metricName, DateTime value)
        {
            // Kind is not checked, so a local time is treated as if it were UTC.
            this.SetMetricValue(metricName, ToEuemTimestamp(value));
        }

        public void StartMetricTiming(String metricName, DateTime startTime)
        {
            // Each name is used once. Started timings and fixed durations share one dictionary, so
            // a name cannot be both.
            if (this.metricTimings.ContainsKey(metricName))
            {
                throw new InvalidOperationException(string.Format("Start timing: {0} called multiple times", metricName));
            }
            this.metricTimings[metricName] = new Timing(startTime);
        }

        public void EndMetricTiming(String metricName, DateTime endTime)
        {
            Timing timing;
            if (!this.metricTimings.TryGetValue(metricName, out timing))
            {
                throw new InvalidOperationException(string.Format("End timing: {0} with no preceeding start", metricName));
            }
            // A timing can be ended only once.
            if (timing.Duration.HasValue)
            {
                throw new InvalidOperationException(string.Format("Timing: {0} already has duration", metricName));
            }

            timing.Ended(endTime);
        }

        public void SetMetricDuration(String metricName, TimeSpan duration)
        {
            if (this.metricTimings.ContainsKey(metricName))
            {
                throw new InvalidOperationException(string.Format("Timing: {0} already exists", metricName));
            }
            this.metricTimings[metricName] = new Timing(duration);
        }

        public IDictionary<String, TimeSpan> GetDurationMetrics()
        {
            // Timings started but not yet ended are left out.
            return this.metricTimings.Where(entry => entry.Value.Duration.HasValue).ToDictionary(entry => entry.Key, entry => entry.Value.Duration.Value);
        }

        public IDictionary<String, long> GetValueMetrics()
        {
            return this.metricValues.Where(entry => entry.Value > 0).ToDictionary(entry => entry.Key, entry => entry.Value);
        }

        public static long ToEuemTimestamp(DateTime dateTimeUtc)
        {
            // The fraction is truncated: 1970-01-01 00:00:01.0019 UTC gives 1001.
            return (long)(dateTimeUtc - EuemEpoch).TotalMilliseconds;
        }
    }

    /// <summary>Generic entry used to store control verification</summary>
    /// <typeparam name="TTag">Type of validity tag</typeparam>
    /// <typeparam name="TData">Type of data</typeparam>
    public sealed class Entry<TTag, TData>
    {
        public Entry(TTag validityTag, TData data)
        {
            this.ValidityTag = validityTag;
            this.Data = data;
        }

        public TTag ValidityTag { get; private set; }

        public TData Data { get; private set; }
    }
}

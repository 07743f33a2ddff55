using System;
using System.Collections.Generic;
using System.Globalization;
using com.obrotro.authentication;
using com.obrotro.authentication.tokens;
using com.obrotro.wing.types;

namespace com.obrotro.wing
{
    /**
     * WING-internal representation of application launch information for a WI resource.
     */
    public class AppLaunchInfo : CommonAppLaunchInfo
    {

        // System keys
        readonly HashSet<string> protectedAttributes = new HashSet<string>();
        /// <summary>
        /// Both app protection keys default to null, and their getters read null as false.
        /// </summary>
        protected static readonly String Key_AppProtectionScreenCapture = "AppProtectionScreenCapture";
        protected static readonly String Key_AppProtectionKeyLogging = "AppProtectionKeyLogging";

		protected static readonly String Key_clientPrinterPortMapping = "ClientPrinterPortMapping";
		protected static readonly String Key_clientPrinterSpooling = "ClientPrinterSpooling";
        /// <summary>
        /// Keys into the base parameters dictionary. Subclasses can use them, so changing a string
        /// changes every lookup made with it.
        /// </summary>
        protected static readonly String Key_serverAddress = "ServerAddress";
        protected static readonly String Key_includeClientName = "IncludeClientName";
        protected static readonly String Key_clientName = "ClientName";
        protected static readonly String Key_launchReference = "LaunchReference";
        protected static readonly String Key_accessToken = "AccessToken";
        protected static readonly String Key_overlayCredentials = "OverlayCredentials";
        protected static readonly String Key_colorDepth = "ColorDepth";
        protected static readonly String Key_publishedDisplaySize = "PublishedDisplaySize";
        protected static readonly String Key_displaySize = "DisplaySize";
        protected static readonly String Key_audioQuality = "AudioQuality";
        protected static readonly String Key_bandwidthProfile = "BandwidthProfile";
        protected static readonly String Key_sslEnabled = "SSLEnabled";
        protected static readonly String Key_sslConnectionMode = "SSLConnectionMode";
        protected static readonly String Key_sslAddress = "SSLAddress";
        protected static readonly String Key_encryptionLevel = "EncryptionLevel";
        protected static readonly String Key_networkProxy = "NetworkProxy";
        protected static readonly String Key_cgpEnabled = "CGPEnabled";
        protected static readonly String Key_cgpAddress = "CGPAddress";
        protected static readonly String Key_mpsConnection = "MPSConnection";
        protected static readonly String Key_internalServerAddress = "InternalServerAddress";
        protected static readonly String Key_comPortMapping = "COMPortMapping";
        protected static readonly String Key_specialFolderRedirection = "SpecialFolderRedirection";
        protected static readonly String Key_allowFontSmoothing = "AllowFontSmoothing";
        protected static readonly String Key_useSmartcardAuth = "UseSmartcardAuth";
        protected static readonly String Key_usePassthroughAuth = "UsePassthroughAuth";
        protected static readonly String Key_useSSPIAuth = "UseSSPIAuth";
        protected static readonly String Key_keyPassthroughOption = "KeyPassthroughOption";
        protected static readonly String Key_virtualCOMPortEnabled = "VirtualCOMPortEnabled";
        protected static readonly String Key_isDesktop = "IsDesktop";
        protected static readonly String Key_nameResolutionDuration = "NameResolutionDuration";
        protected static readonly String Key_ticketRequestDuration = "TicketRequestDuration";
        protected static readonly String Key_locale = "Locale";
        protected static readonly String Key_desktopRestartAllowed = "DesktopRestartAllowed";
        protected static readonly String Key_sessionSharingKey = "SessionSharingKey";
        protected static readonly String Key_webSocketPort = "WebSocketPort";
        protected static readonly String Key_ZoneUid = "ZoneUid";
        protected static readonly String Key_ZoneName = "ZoneName";
        protected static readonly String Key_RendezvousEnabled = "RendezvousEnabled";
        protected static readonly String Key_VdaAuthInfo = "VdaAuthInfo";
        protected static readonly String Key_udpAddressPreference = "UdpAddressPreference";
        protected static readonly String Key_udpServerAddress = "UdpServerAddress";
        protected static readonly String Key_udpCGPAddress = "UdpCGPAddress";
        protected static readonly String Key_udpDTLSAddress = "UdpDTLSAddress";
        protected static readonly String Key_udpWebSocketAddress = "UdpWebSocketAddress";

        /// <summary>
        /// Every key gets a value here. Getters that cast to bool or Int64 would throw on a missing
        /// or null entry, so those keys must never be left null.
        /// </summary>
        public AppLaunchInfo()
        {
            // Keys that setParameter refuses while IsProtected is true. The published display size
            // and the server addresses are not on the list, so they stay writable.
            protectedAttributes.Add(Key_colorDepth);
            protectedAttributes.Add(Key_encryptionLevel);
            protectedAttributes.Add(Key_audioQuality);
            protectedAttributes.Add(Key_accessToken);
            protectedAttributes.Add(Key_specialFolderRedirection);
            protectedAttributes.Add(Key_virtualCOMPortEnabled);
            protectedAttributes.Add(Key_comPortMapping);
            protectedAttributes.Add(Key_clientPrinterPortMapping);
            protectedAttributes.Add(Key_clientPrinterSpooling);
            protectedAttributes.Add(Key_displaySize);

            protectedAttributes.Add(Key_webSocketPort);

            // Defaults are written straight into the dictionary, so protection does not apply to
            // them. A guest token keeps AccessToken non-null before any caller sets one.
            parameters[Key_accessToken] = new GuestToken(); 
            parameters[Key_allowFontSmoothing] = null;
            parameters[Key_audioQuality] = null;
            parameters[Key_bandwidthProfile] = null;
            parameters[Key_cgpAddress] = null;
            // The bool keys need a bool default because their getters unbox to bool.
            parameters[Key_cgpEnabled] = false;
            parameters[Key_clientName] = "";
            parameters[Key_colorDepth] = ColorDepth.COLOR_TRUE;
            parameters[Key_comPortMapping] = null;
            parameters[Key_desktopRestartAllowed] = false;
            parameters[Key_displaySize] = AppDisplaySize.fromFullScreen();
            parameters[Key_encryptionLevel] = EncryptionLevel.BASIC;
            parameters[Key_includeClientName] = true;
            parameters[Key_internalServerAddress] = "";
            parameters[Key_isDesktop] = false;
            parameters[Key_keyPassthroughOption] = null;
            parameters[Key_launchReference] = null;
            // DefaultCulture is a static field, so it is set before any instance is constructed.
            parameters[Key_locale] = DefaultCulture;
            parameters[Key_mpsConnection] = null;
            // Must be the long -1L. A boxed int would fail the Int64 unboxing in the getter. A
            // value below zero means the duration is unrestricted.
            parameters[Key_nameResolutionDuration] = -1L;
            parameters[Key_networkProxy] = new SimpleProxySpecification(ProxyType.AUTO);
            parameters[Key_overlayCredentials] = true;
            parameters[Key_publishedDisplaySize] = AppDisplaySize.fromFullScreen();
            parameters[Key_serverAddress] = null;
            parameters[Key_sessionSharingKey] = null;
            // The property is bool?, but it starts as false, not null, so a new object does
            // express a preference.
            parameters[Key_specialFolderRedirection] = false;
            parameters[Key_sslAddress] = null;
            parameters[Key_sslConnectionMode] = null;
            parameters[Key_sslEnabled] = false;
            parameters[Key_ticketRequestDuration] = -1L;
            parameters[Key_usePassthroughAuth] = false;
            parameters[Key_useSmartcardAuth] = false;
            parameters[Key_useSSPIAuth] = false;
            // VirtualCOMPortEnabled starts as true even though null would mean no preference.
            parameters[Key_virtualCOMPortEnabled] = true; // default
			// Null here means no printing preference. ClientPrintingEnabled relies on that.
			parameters[Key_clientPrinterPortMapping] = null;
			parameters[Key_clientPrinterSpooling] = null;

            parameters[Key_webSocketPort] = null;

            parameters[Key_ZoneUid] = null;
            parameters[Key_ZoneName] = null;
            // Its getter unboxes to Boolean, so it must never be null.
            parameters[Key_RendezvousEnabled] = false;
            parameters[Key_VdaAuthInfo] = null;

            parameters[Key_udpAddressPreference] = null;
            parameters[Key_udpServerAddress] = null;
            parameters[Key_udpCGPAddress] = null;
            parameters[Key_udpDTLSAddress] = null;
            parameters[Key_udpWebSocketAddress] = null;

            // Null reads as false through the AppProtection getters.
            parameters[Key_AppProtectionScreenCapture] = null;
            parameters[Key_AppProtectionKeyLogging] = null;
        }


        public ServiceAddress ServerAddress
        {
            get { return (ServiceAddress)getParameter(Key_serverAddress); }
            set { setParameter(Key_serverAddress, value); }
        }

        public UdpAddressPreference UdpAddressPreference
        {
            get { return (UdpAddressPreference)getParameter(Key_udpAddressPreference); }
            set { this.setParameter(Key_udpAddressPreference, value); }
        }

        public ServiceAddress UdpServerAddress
        {
            get { return (ServiceAddress)getParameter(Key_udpServerAddress); }
            set { this.setParameter(Key_udpServerAddress, value); }
        }

        public ServiceAddress UdpCGPAddress
        {
            get { return (ServiceAddress)getParameter(Key_udpCGPAddress); }
            set { this.setParameter(Key_udpCGPAddress, value); }
        }

        public ServiceAddress UdpDTLSAddress
        {
            get { return (ServiceAddress)getParameter(Key_udpDTLSAddress); }
            set { this.setParameter(Key_udpDTLSAddress, value); }
        }

        public ServiceAddress UdpWebSocketAddress
        {
            get { return (ServiceAddress)getParameter(Key_udpWebSocketAddress); }
            set { this.setParameter(Key_udpWebSocketAddress, value); }
        }

        /// <summary>
        /// Flag indicating whether the client name should be included in the launched session.
        /// </summary>
        public bool IncludeClientName
        {
            get { return (bool)getParameter(Key_includeClientName); }
            set { setParameter(Key_includeClientName, value); }
        }


        /// <summary>
        /// Name to use for this client when launched.
        /// </summary>
        public String ClientName
        {
            get { return (String)getParameter(Key_clientName); }
            set { setParameter(Key_clientName, value); }
        }


        /// <summary>
        /// Reference to be passed on at launch time to allow server-side tracing.
        /// </summary>
        public String LaunchReference
        {
            get { return (String)getParameter(Key_launchReference); }
            set { setParameter(Key_launchReference, value); }
        }


        /// <summary>
        /// Access token used to authorize the user to launch this resource.
        /// </summary>
        public AccessToken AccessToken
        {
            get { return (AccessToken)getParameter(Key_accessToken); }
            set
            {
                // Refused so that generateSessionSharingKey can always read the token's identity.
                if (value == null)
                {
                    throw new ArgumentException("Access Token must be non-null");
                }
                setParameter(Key_accessToken, value);
            }
        }


        /// <summary>
        /// Indication of whether the launch ticket should replace the access token when
        /// we request a launch ticket.
        /// </summary>
        public bool OverlayCredentialsWithTicket
        {
            get { return (bool)getParameter(Key_overlayCredentials); }
            set { setParameter(Key_overlayCredentials, value); }
        }


        /// <summary>
        /// Desired color depth for this session.
        /// </summary>
        public ColorDepth ColorDepth
        {
            get { return (ColorDepth)getParameter(Key_colorDepth); }
            set
            {
                // This setter, like the other null checks below, keeps a value set in the
                // constructor from being replaced by null.
                if (value == null)
                {
                    throw new ArgumentException("Color depth must be non-null");
                }
                setParameter(Key_colorDepth, value);
            }
        }


        /// <summary>
        /// Application size to be announced by the client hosted app.
        /// </summary>
        public AppDisplaySize PublishedDisplaySize
        {
            get { return (AppDisplaySize)getParameter(Key_publishedDisplaySize); }
            set
            {
                if (value == null)
                {
                    throw new ArgumentException("Display size must be non-null");
                }
                setParameter(Key_publishedDisplaySize, value);
            }
        }


        /// <summary>
        /// Preferred size at which to host the application window.
        /// </summary>
        public AppDisplaySize DisplaySize
        {
            get { return (AppDisplaySize)getParameter(Key_displaySize); }
            set
            {
                if (value == null)
                {
                    // Of the non-null setters, only this one also writes a trace error before
                    // throwing.
                    Obrotro.DeliveryServices.WingImpl.Adaptors.WingTraceHelper.Tracer.WriteError("Attempted to set null display size!");
                    throw new ArgumentException("Display size must be non-null");
                }
                setParameter(Key_displaySize, value);
            }
        }



        /// <summary>
        /// Desired audio quality for this session
        /// </summary>
        public AudioQuality AudioQuality
        {
            get { return (AudioQuality)getParameter(Key_audioQuality); }
            set { setParameter(Key_audioQuality, value); }
        }


        /// <summary>
        /// Desired bandwidth profile for the session
        /// </summary>
        public BandwidthProfile BandwidthProfile
        {
            get { return (BandwidthProfile)getParameter(Key_bandwidthProfile); }
            set { setParameter(Key_bandwidthProfile, value); }
        }


        /// <summary>
        /// Flag indicating whether SSL should be used.
        /// </summary>
        public bool SSLEnabled
        {
            get { return (bool)getParameter(Key_sslEnabled); }
            set { setParameter(Key_sslEnabled, value); }
        }


        /// <summary>
        /// Optional override for the server address to use for SSL connections.
        /// </summary>
        public ServiceAddress SSLAddress
        {
            get { return (ServiceAddress)getParameter(Key_sslAddress); }
            set { setParameter(Key_sslAddress, value); }
        }


        /// <summary>
        /// Connection mode (relay or gateway-direct) to use with SSL.
        /// </summary>
        public SSLConnectionMode SSLConnectionMode
        {
            get { return (SSLConnectionMode)getParameter(Key_sslConnectionMode); }
            set { setParameter(Key_sslConnectionMode, value); }
        }


        /// <summary>
        /// Encryption level of the launch session
        /// </summary>
        public EncryptionLevel EncryptionLevel
        {
            get { return (EncryptionLevel)getParameter(Key_encryptionLevel); }
            set
            {
                if (value == null)
                {
                    throw new ArgumentException("Encryption level must be non-null");
                }
                setParameter(Key_encryptionLevel, value);
            }
        }


        /// <summary>
        /// Flag indicating whether virtual COM ports should be opened.
        /// null means no preference
        /// </summary>
        public bool? VirtualCOMPortEnabled
        {
            get { return (bool?)getParameter(Key_virtualCOMPortEnabled); }
            set { setParameter(Key_virtualCOMPortEnabled, value); }
        }


        /// <summary>
        /// Key passthrough behavior.
        /// </summary>
        public KeyPassthroughOption KeyPassthroughOption
        {
            get { return (KeyPassthroughOption)getParameter(Key_keyPassthroughOption); }
            set { setParameter(Key_keyPassthroughOption, value); }
        }


        /// <summary>
        /// Proxy to use when connecting to the server.
        /// </summary>
        public ProxySpecification NetworkProxy
        {
            get { return (ProxySpecification)getParameter(Key_networkProxy); }
            set
            {
                if (value == null)
                {
                    throw new ArgumentException("Network proxy must be non-null");
                }
                setParameter(Key_networkProxy, value);
            }
        }


        /// <summary>
        /// Flag indicating whether the CGP should be used.
        /// </summary>
        public bool CGPEnabled
        {
            get { return (bool)getParameter(Key_cgpEnabled); }
            set { setParameter(Key_cgpEnabled, value); }
        }


        /// <summary>
        /// Optional override for the server address to use for CGP connections.
        /// </summary>
        public ServiceAddress CGPAddress
        {
            get { return (ServiceAddress)getParameter(Key_cgpAddress); }
            set { setParameter(Key_cgpAddress, value); }
        }


        /// <summary>
        /// Internal server address for this session
        /// </summary>
        public String InternalServerAddress
        {
            get { return (String)getParameter(Key_internalServerAddress); }
            set
            {
                // The default is "", not null, so a null can come only from a caller, and it is
                // refused.
                if (value == null)
                {
                    throw new ArgumentException("Internal server address must be non-null");
                }
                setParameter(Key_internalServerAddress, value);
            }
        }


        /// <summary>
        /// Flag indicating whether LPT and COM port mapping should be performed
        /// during the session. null means no preference was expressed
        /// (up to the Launch Service to determine what the effective value should be).
        /// </summary>
        public bool? COMPortMappingEnabled
        {
            get { return (bool?)getParameter(Key_comPortMapping); }
            set { setParameter(Key_comPortMapping, value); }
        }

       
        /// <summary>
        /// Flag indicating whether special folder redirection should be used.
        /// null means no preference was expressed
        /// (up to the Launch Service to determine what the effective value should be).
        /// </summary>
        public bool? SpecialFolderRedirectionEnabled
        {
            get { return (bool?)getParameter(Key_specialFolderRedirection); }
            set { setParameter(Key_specialFolderRedirection, value); }
        }


        /// <summary>
        /// Flag indicating whether font smoothing in hosted windows should be enabled.
        /// </summary>
        public ClearTypeRemoting AllowFontSmoothing
        {
            get { return (ClearTypeRemoting)getParameter(Key_allowFontSmoothing); }
            set { setParameter(Key_allowFontSmoothing, value); }
        }


        /// <summary>
        /// Flag indicating whether smartcard authentication should be used to log on to the
        /// remote desktop.
        /// </summary>
        public bool UseSmartCardAuth
        {
            get { return (bool)getParameter(Key_useSmartcardAuth); }
            set { setParameter(Key_useSmartcardAuth, value); }
        }

        /// <summary>
        /// Flag indicating whether username/password should be used to log on to the
        /// remote desktop.
        /// </summary>
        public bool UsePassthroughAuth
        {
            get { return (bool)getParameter(Key_usePassthroughAuth); }
            set { setParameter(Key_usePassthroughAuth, value); }
        }

        /// <summary>
        /// Flag indicating whether SSPI authentication (Pass through with smartcard/FAS to authenticate with XenApp/PNA server) should be used 
        /// </summary>
        public bool UseSSPIAuth
        {
            get { return (bool)getParameter(Key_useSSPIAuth); }
            set { setParameter(Key_useSSPIAuth, value); }
        }

        /// <summary>
        /// Flag indicating whether the session is for a desktop.
        /// </summary>
        public bool IsDesktop
        {
            get { return (bool)getParameter(Key_isDesktop); }
            set { setParameter(Key_isDesktop, value); }
        }


        /// <summary>
        /// Flag indicating whether the desktop is allowed to restart.
        /// </summary>
        public bool IsDesktopRestartAllowed
        {
            get { return (bool)getParameter(Key_desktopRestartAllowed); }
            set { setParameter(Key_desktopRestartAllowed, value); }
        }

        /// <summary>
        /// Duration (milliseconds) to allow for DNS resolution to complete.
        /// If the value is &lt; 0 (i.e. -1) then there will be no restrictions on the duration.
        /// </summary>
        public Int64 NameResolutionDuration
        {
            get { return (Int64)getParameter(Key_nameResolutionDuration); }
            set { setParameter(Key_nameResolutionDuration, value); }
        }


        /// <summary>
        /// Duration (milliseconds) to allow for ticket requests to complete
        /// If the value is &lt; 0 (i.e. -1) then there will be no restrictions on the duration.
        /// </summary>
        public Int64 TicketRequestDuration
        {
            get { return (Int64)getParameter(Key_ticketRequestDuration); }
            set { setParameter(Key_ticketRequestDuration, value); }
        }


        /// <summary>
        /// Locale in which the session should be initiated, if the user has specified one.
        /// 
        /// If no locale is provided then the client will use the default from the subscription
        /// (or failing that, the default provided by the protocol).
        /// </summary>
        static readonly CultureInfo DefaultCulture = Utilities.CultureInfoUtilities.Parse("en") ??
            CultureInfo.CurrentUICulture;
        /// <summary>
        /// Defaults to DefaultCulture, which is "en" when it parses, else the current UI culture.
        /// The setter accepts null.
        /// </summary>
        public CultureInfo Locale
        {
            get { return (CultureInfo)getParameter(Key_locale); }
            set { setParameter(Key_locale, value); }
        }

        public String WebSocketPort
        {
            get { return (String)getParameter(Key_webSocketPort); }
            set { setParameter(Key_webSocketPort, value); }
        }

        /// <summary>
        /// Returns String Zone UID that is obtained from StoreFront 
        /// </summary>
        public String ZoneUid
        {
            get { return (String)getParameter(Key_ZoneUid); }
            set { setParameter(Key_ZoneUid, value); }
        }


        /// <summary>
        /// Returns String Zone Name that is obtained from StoreFront
        /// </summary>
        public String ZoneName
        {
            get { return (String)getParameter(Key_ZoneName); }
            set { setParameter(Key_ZoneName, value); }
        }


        /// <summary>
        /// Flag indicating whether Rendezvous protocol is used.
        /// </summary>
        public Boolean RendezvousEnabled
        {
            get { return (Boolean)getParameter(Key_RendezvousEnabled); }
            set { setParameter(Key_RendezvousEnabled, value); }
        }

        public String VdaAuthInfo
        {
            get { return (String)getParameter(Key_VdaAuthInfo); }
            set { setParameter(Key_VdaAuthInfo, value); }
        }

        /// <summary>
        /// Adds only a header. The parameter values come from the base class.
        /// </summary>
        public override String ToString()
        {
            return "AppLaunchInfo" + "\n" + "Derived from " + base.ToString();
        }

        /// <summary>
        /// Protection applies only to the listed keys and only while IsProtected is true. Unlisted
        /// keys are always written.
        /// </summary>
        protected internal override void setParameter(String key, Object value)
        {
            // For example, setting ColorDepth while protected throws InvalidOperationException,
            // but setting ServerAddress does not.
            if (IsProtected && protectedAttributes.Contains(key))
            {
                throw new InvalidOperationException(
                    "This value cannot be modified, as the object is protected. To set a value, call setProtected(false) first!");
            }
            parameters[key] = value;
        }

        /// <summary>
        /// Starts false. Set it to false again to change protected keys.
        /// </summary>
        public bool IsProtected
        {
            get;
            set;
        }

        public String SessionSharingKey
        {
            get { return (String)getParameter(Key_sessionSharingKey); }
            set { setParameter(Key_sessionSharingKey, value); }
        }
        
        /// <summary>
        /// Flag indicating whether Client Printing ports should be opened.
        /// null means no preference
        /// </summary>
        public bool? ClientPrinterPortMapping
        {
            get { return (bool?)getParameter(Key_clientPrinterPortMapping); }
            set { setParameter(Key_clientPrinterPortMapping, value); }
        }

		/// <summary>
		/// Flag indicating whether Client Printing should be spooled.
		/// null means no preference
		/// </summary>
		public bool? ClientPrinterSpooling
		{
			get { return (bool?)getParameter(Key_clientPrinterSpooling); }
			set { setParameter(Key_clientPrinterSpooling, value); }
		}

        /// <summary>
        /// Based on the two setting we expose from web client, we come up with how other components should render the printing feature.
        /// null means no preference
        /// </summary>
        public bool? ClientPrintingEnabled
        {
            get
            {
                bool? isPortMappingEnabled = ClientPrinterPortMapping; // LPT mapping (for printing)
                bool? isSpoolingEnabled = ClientPrinterSpooling; // Spooling

                // Both unset means no preference at all, which is different from false.
                if (!isPortMappingEnabled.HasValue && !isSpoolingEnabled.HasValue)
                {
                    // Nobody has requested anything -- this is what caller is interested in
                    return null;
                }

                // Either flag set to true gives true. Otherwise the result is false: for example,
                // false with null gives false, and true with null gives true.
                return (isPortMappingEnabled.HasValue && isPortMappingEnabled.Value) || (isSpoolingEnabled.HasValue && isSpoolingEnabled.Value);
            }
        }

        public Boolean AppProtectionScreenCapture
        {
            get
            {
                // Only the constructor's default stores null here, because the setter always
                // stores a bool.
                var obj = getParameter(Key_AppProtectionScreenCapture);
                if (obj == null)
                {
                    return false;
                }
                return (Boolean)obj;
            }
            set
            {
                setParameter(Key_AppProtectionScreenCapture, value);
            }
        }

        public Boolean AppProtectionKeyLogging
        {
            get
            {
                var obj = getParameter(Key_AppProtectionKeyLogging);
                if (obj == null)
                {
                    return false;
                }
                return (Boolean)obj;
            }
            set
            {
                setParameter(Key_AppProtectionKeyLogging, value);
            }
        }

        /// <summary>
        /// The Session sharing key is used by the launch service to determine whether or not we want to reconnect to 
        /// an existing session.  These keys need to be unique across different sessions and include as much 
        /// client, application side factors as possible
        /// </summary>
        /// <returns></returns>
        public String generateSessionSharingKey()
        {

            // AccessToken is never null, thanks to the constructor default and the setter check,
            // but its identity can be null. In that case the key uses Anonymous and Client.
            AccountIdentity accountRef = AccessToken.AccountIdentity;
            string authority;
            string userName;

            if (accountRef == null)
            {
                authority = "Anonymous";
                userName = "Client";
            }
            else
            {
                authority = accountRef.getAuthority("");
                userName = accountRef.getAccount("");
            }

            // Every field keeps its hyphen even when empty, so there are always eleven positions.
            // For example, with only authority D and user u set, the key is "---D-u------".
            String colorDepth = ColorDepth == null ? "" : this.ColorDepth.ToICAString();
            String encryptionLevel = EncryptionLevel == null ? "" : EncryptionLevel.convertToSessionKey();
            String audioQuality = AudioQuality == null ? "" : AudioQuality.convertToSessionKey();
            String publisherName = PublisherName ?? "";
            String useSpecialFolderRedirection = ICAConstants.boolToIcaConstant(this.SpecialFolderRedirectionEnabled, "");
            String useVirtualCOMPorts = ICAConstants.boolToIcaConstant(VirtualCOMPortEnabled, "");
            String useCOMMapping = ICAConstants.boolToIcaConstant(this.COMPortMappingEnabled, "");
			String useClientPrinterPortMapping = ICAConstants.boolToIcaConstant(this.ClientPrinterPortMapping, "");
			String useClientPrinterSpooling = ICAConstants.boolToIcaConstant(this.ClientPrinterSpooling, "");

            // Only these settings and the account decide whether two launches share a key. Display
            // size, addresses and the other parameters play no part.
            return colorDepth + "-" + encryptionLevel + "-" + audioQuality + "-" + authority + "-" + userName + "-" + publisherName + "-" +
                   useSpecialFolderRedirection + "-" + useVirtualCOMPorts + "-" + useCOMMapping + "-" + useClientPrinterPortMapping + "-" + useClientPrinterSpooling;
        }
    }
}

/*
 * Sends session-management requests to an XML service: desktop assignment, disconnecting and
 * logging off user sessions, and fetching launch references. Each concrete transaction takes its
 * inputs through the constructor or settable properties, builds a typed request in BuildRequest,
 * sends it through the shared base-class helpers together with the caller's access token, and then
 * reads or error-checks the typed reply. The abstract base class does the shared work. It checks
 * integrated-authentication capability, decides whether SIDs must go with the credentials, unpacks
 * reply messages, records any leasing status found on replies, and adds detail to error
 * information. Access conditions are set on the intermediate abstract class and converted into
 * each request's session context.
 */
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Web;

using com.obrotro.authentication.tokens;
using com.obrotro.wi.types;
using com.obrotro.wing.core.mpssource;
using com.obrotro.wing.core.xmlclient;
using com.obrotro.wing.core.xmlclient.types;
using com.obrotro.wing.core.xmlclient.util;
using com.obrotro.wing.util;
using com.obrotro.wing.types;
using com.obrotro.xml.rt;

using Obrotro.DeliveryServices.CoreUtilities;
using Obrotro.DeliveryServices.Framework.FeatureToggle;
using Obrotro.DeliveryServices.ServiceLocator;
using Obrotro.DeliveryServices.WingImpl.Adaptors;

using System;
using System.Linq;

using com.obrotro.wing.NFuseProtocol;

using WiTypes = com.obrotro.wi.types;

namespace com.obrotro.wing.core.xmlclient.transactions.nfuse
{
	/// <summary>
	/// Asks the service to assign the desktop named by NameToAssign and exposes the assigned host
	/// name afterwards. All inputs are properties that must be set before the transaction runs.
	/// </summary>
	public class DesktopAssignmentTransaction : NFuseAccessConditionTransaction
	{
		public DesktopAssignmentTransaction(IOConfig ioConfig, MPSService mpsService)
				: base(ioConfig, mpsService) { }

		/// <summary>
		/// Write-only inputs: callers set these, and only this class reads them, when the request
		/// is built. A null AccessToken leaves the request's Credentials unset.
		/// </summary>
		public AccessToken AccessToken { private get; set; }

		public string NameToAssign { private get; set; }

		public string DesktopDisplayName { private get; set; }

		public string ClientName { private get; set; }

		public string ClientAddress { private get; set; }

		public string ClientAddressType { private get; set; }

		public NameValuePair[] ClientCookies { private get; set; }

		/// <summary>
		/// Has an effect only when the app-protection feature toggle is also enabled. Then it adds
		/// a capability entry to the session context.
		/// </summary>
		public bool AppProtectionCapable { get; set; }
		
		/// <summary>
		/// Taken from the reply at the end of TransactImpl. It stays null until a transaction has
		/// run.
		/// </summary>
		public string DesktopHostName { get; private set; }

		public override void TransactImpl()
		{
			// Runs before the request is built, so an integrated-auth token sent to a service
			// without that capability fails before anything goes out.
			CheckIntegratedAuthCapability(AccessToken);
			TRequestDesktopAssignment request = BuildRequest();
			TResponseDesktopAssignment response = SendAndReceiveSingleNFuseMessage<TRequestDesktopAssignment, TResponseDesktopAssignment>(request, AccessToken);
			if (response.ErrorId != null)
			{
				// For these three error ids the handler also receives the account identity and the
				// target name. Any other error id gets the plain handling.
				if (response.ErrorId.Equals("no-available-workstation") || response.ErrorId.Equals("connection-refused") || response.ErrorId.Equals("resource-unavailable"))
				{
					// The display name wins when set. DesktopDisplayName "Office" with
					// NameToAssign "pool1" reports "Office"; NameToAssign is used only when the
					// display name is null.
					string assignmentTargetName = DesktopDisplayName ?? NameToAssign;    // include the generated desktop name if available
					handleResponseError(response, AccessToken.AccountIdentity, assignmentTargetName);
				}
				else
				{
					handleResponseError(response);
				}
			}
			// Copies the reply's host name into DesktopHostName for callers.
			DesktopHostName = response.DesktopHostName;
		}

		private TRequestDesktopAssignment BuildRequest()
		{
			TRequestDesktopAssignment request = new TRequestDesktopAssignment();

			// NameToAssign is the one mandatory input. Without it the request fails with an
			// internal error before credentials are computed or anything is sent.
			if (NameToAssign == null)
			{
				throw new InternalException(InternalException.ErrorId_InternalError);
			}

			request.Name = new TName { AppName = NameToAssign };
			// The client address is sent only when both the address and its type are set. Either
			// one alone is dropped.
			if (ClientAddress != null && ClientAddressType != null)
			{
				request.ClientAddress = new TClientAddress {
					addresstype = ClientAddressType,
					ClientAddress = ClientAddress
				};
			}
			if (ClientCookies != null)
			{
				// Each name/value pair becomes one client cookie element, with the pair's name as
				// the attribute and its value as the content.
				request.ClientCookie = ClientCookies.ConvertArray(cc => new TClientCookie {
					name = cc.Name,
					ClientCookie = cc.Value
				});
			}
			if (AccessToken != null)
			{
				// Whether SIDs must accompany the credentials depends on the token type and on the
				// service's discovered capabilities; see QueryServiceRequiresSids.
				bool requireSids = QueryServiceRequiresSids(AccessToken);
				request.Credentials = AccessTokenConverter.accessTokenToNFuseCredentials(AccessToken, requireSids, ScopeGuid);
			}

			request.ClientName = ClientName;

			// build session context
			request.SessionContext = AccessConditionsConverter.accessConditionsToNFuseSessionContext(AccessConditions);

			// The toggle service is optional. If GetInstanceOrDefault yields null, the entry is
			// never added. The toggle must be on and AppProtectionCapable true as well.
			var featureToggle = ServiceLocation.GetInstanceOrDefault<IFeatureToggleState>();
			if (featureToggle != null && featureToggle.IsEnabled("Obrotro.StoreFront.AppProtectionPolicy.Control") && AppProtectionCapable)
			{
				// Desktop Viewer is capable of Screen Capture Protection, need to pass this capability to XML service in order to trigger 
				// enforcement of app protection policies.
				if (request.SessionContext == null)
				{
					// Creates an empty context when the converter returned none, so the entry
					// below has somewhere to go.
					request.SessionContext = new TSessionContext();
				}

				var appProtectionPolicyCapable = new TSessionContextEntry { name = "Obrotro-AppProtection-Capable", SessionContextEntry = "True" };
				if (request.SessionContext.SessionContextEntry != null)
				{
					// Arrays have a fixed size, so the existing entries are copied to a list, the
					// capability entry is appended, and the array is replaced. For example, two
					// access-condition entries become three, with the capability entry last.
					var sessionContextEntries = request.SessionContext.SessionContextEntry.ToList();
					sessionContextEntries.Add(appProtectionPolicyCapable);
					request.SessionContext.SessionContextEntry = sessionContextEntries.ToArray();
				}
				else
				{
					request.SessionContext.SessionContextEntry = new[] { appProtectionPolicyCapable };
				}
			}

			return request;
		}
	}

	/// <summary>
	/// Asks the service to disconnect the user's sessions for the given server and client types and
	/// to invalidate the listed tickets. Every input except the ticket list is fixed at
	/// construction.
	/// </summary>
	public class DisconnectTransaction : NFuseAccessConditionTransaction
	{
		public DisconnectTransaction(
			IOConfig ioConfig, MPSService mpsService, AccessToken accessToken,
			string deviceId, string clientName,
			string clientType, string serverType)
				: base(ioConfig, mpsService)
		{
			this.accessToken = accessToken;
			this.deviceId = deviceId;
			this.clientName = clientName;
			this.clientType = clientType;
			this.serverType = serverType;
		}

		/// <summary>
		/// Optional ticket data. TicketCacheUtilities converts it into the request's tickets, and
		/// their tags are also traced.
		/// </summary>
		public List<TicketData> TicketsAndTagsToInvalidate { private get; set; }

		// Transaction
		public override void TransactImpl()
		{
            AOLogEventSource.Tracer.EntryTrace("Disconnect Transact");
			CheckIntegratedAuthCapability(accessToken);
			var request = BuildRequest();
			TResponseDisconnectUserSessions response = SendAndReceiveSingleNFuseMessage<TRequestDisconnectUserSessions, TResponseDisconnectUserSessions>(request, accessToken);
			ParseResponse(response);
		}

        /// <summary>
        /// Same steps as TransactImpl. Both paths share BuildRequest and ParseResponse and differ
        /// only in the send call.
        /// </summary>
        public override async Task TransactImplAsync()
        {
            AOLogEventSource.Tracer.EntryTrace("Disconnect Transact");
            CheckIntegratedAuthCapability(accessToken);
            var request = BuildRequest();
            TResponseDisconnectUserSessions response = await SendAndReceiveSingleNFuseMessageAsync<TRequestDisconnectUserSessions, TResponseDisconnectUserSessions>(request, accessToken);
            ParseResponse(response);
        }

		private TRequestDisconnectUserSessions BuildRequest() {
			TRequestDisconnectUserSessions request = new TRequestDisconnectUserSessions();

			// Server type and client type are mandatory, and each is sent as a one-element array.
			// A null value stops the request with an internal error before credentials are
			// computed or anything is sent.
			if(serverType == null) {
				throw new InternalException(InternalException.ErrorId_InternalError);
			}
			request.ServerType	= new[] {serverType};

			if(clientType == null) {
				throw new InternalException(InternalException.ErrorId_InternalError);
			}
			request.ClientType	= new[] {clientType};

			request.DeviceId	= deviceId;
			request.ClientName	= clientName;
			request.Tickets		= TicketCacheUtilities.ConvertToNFuseTickets(TicketsAndTagsToInvalidate);

			// build session context
			request.SessionContext	= AccessConditionsConverter.accessConditionsToNFuseSessionContext(AccessConditions);

            // The tag list is assembled only when tracing is on.
            if (!AOLogEventSource.IsToggledOff)
            {
                // With no tickets the traced tag string is empty. Tickets tagged "a" and "b" are
                // traced as "a, b".
                string ticketTag = request.Tickets == null ? string.Empty : string.Join(", ", request.Tickets.Ticket.Select(tkt => tkt.tag).ToArray());
                AOLogEventSource.Tracer.DisconnectRequest(deviceId, ticketTag);
            }

			// Disconnect requires a token, unlike desktop assignment. A null token throws an
			// internal error instead of sending a request without credentials.
			if(accessToken != null) {
				bool requireSids	= QueryServiceRequiresSids(accessToken);
				request.Credentials	= AccessTokenConverter.accessTokenToNFuseCredentials(accessToken, requireSids, ScopeGuid);
			} else {
				throw new InternalException(InternalException.ErrorId_InternalError);
			}
			return request;
		}

		private void ParseResponse(TResponseDisconnectUserSessions response)
		{
			// Either an error id or an MPSError field marks failure. After the reply is handed to
			// handleResponseError the method returns, so the success trace is written only for
			// replies with neither field.
			if (response.ErrorId != null || response.MPSError != null)
			{
				handleResponseError(response);
				return;
			}
            AOLogEventSource.Tracer.DisconnectResponse(ObrotroServer);
		}

		/// <summary>
		/// Captured at construction and read-only afterwards. BuildRequest rejects a null
		/// accessToken, serverType or clientType. deviceId and clientName may be null and are
		/// copied as they are.
		/// </summary>
		private readonly AccessToken		accessToken;
		private readonly string				deviceId;
		private readonly string				clientName;
		private readonly string				clientType;
		private readonly string				serverType;
	}

	/// <summary>
	/// Obtains a launch reference for a ticket tag, which must be set. The result is exposed
	/// through LaunchReference after TransactImpl.
	/// </summary>
	public class LaunchReferenceTransaction : NFuseAccessConditionTransaction
	{
		public LaunchReferenceTransaction(IOConfig ioConfig, MPSService mpsService)
			: base(ioConfig, mpsService) { }

		public AccessToken AccessToken			{ private get; set; }
		public string DeviceIdentifier			{ private get; set; }
		public string LaunchType				{ private get; set; }
		public string TicketTag					{ private get; set; }
		public int TimeToLive					{ private get; set; }
        public string SessionSharingKey         { private get; set; }
		public string LaunchReference { get; private set; }

		public override void TransactImpl()
		{
			var request		= BuildRequest();
			var response	= SendAndReceiveSingleNFuseMessage<TRequestLaunchRef, TResponseLaunchRef>(request, AccessToken);
			ParseResponse(response);
		}

		/// <summary>
		/// Failure is either an error id or an MPSError field. The reference is read from the reply
		/// after that check.
		/// </summary>
		private void ParseResponse(TResponseLaunchRef response) 
		{
			if (response.ErrorId != null || response.MPSError != null)
			{
				handleResponseError(response);
			}
			LaunchReference = response.LaunchRef;
		}

		private TRequestLaunchRef BuildRequest()
		{
			var request = new TRequestLaunchRef();

			// A ticket tag is mandatory. Null or empty fails with the dedicated no-ticket-tag
			// internal error rather than the generic one.
			if (!string.IsNullOrEmpty(TicketTag))
			{
				request.TicketTag = TicketTag;
			}
			else
			{
				throw new InternalException(InternalException.ErrorId_NoTicketTag);
			}

			request.LaunchRefType	= LaunchType;
			request.DeviceId		= DeviceIdentifier;

			// build session context
			request.SessionContext	= AccessConditionsConverter.accessConditionsToNFuseSessionContext(AccessConditions);

			// build the session sharing key (if the request requires it)
			request.SessionSharingKey = SessionSharingKey;

			// Zero, the int default, means no time-to-live is sent. Any other value, such as 60,
			// is copied to the request as it is.
			if(TimeToLive != 0)
			{
				request.TimetoLive		= TimeToLive;
			}

			if (AccessToken != null)
			{
				// The credential form depends on the launch type. "ICA" in any letter case, such
				// as "ica", gets full credentials from the converter. Any other type, including
				// null, gets an account-and-domain reference.
				request.Credentials	= Strings.EqualsIgnoreCase("ICA", LaunchType)
					? MakeIcaCredentialsReference(AccessToken)
					: makeRadeCredentialsReference();
			}

			return request;
		}

		/// <summary>
		/// Always throws, whatever version numbers are passed, so no fallback to a lower protocol
		/// version takes place.
		/// </summary>
		public void ProtocolFallBack(int versionMajor, int versionMinor)
		{
			throw new WireException("NFuseServerLowerVersion");
		}

		/// <summary>
		/// Builds a reference holding only the account name and the domain with its type. An
		/// AllUserToken gets null credentials and a warning. A token with no resolvable identity
		/// also yields null, which leaves the request without credentials.
		/// </summary>
		private TCredentials makeRadeCredentialsReference()
		{
			TCredentials credentials = null;
			if (AccessToken is AllUserToken)
			{
				WingTraceHelper.Tracer.WriteWarning("accessToken is AllUserToken - This should possibly be an error case, not yet known");
				credentials = null;
			}
			else
			{
				var identity = AccessTokenConverter.getRadeAccountIdentity(AccessToken);

				if (identity != null)
				{
					credentials = new TCredentials {
						UserName = identity.getAccount(),
						Domain = new TDomain {
							Domain = identity.getAuthority(),
							type = identity.getAuthorityType()
						}
					};
				}
			}

			return credentials;
		}

		/// <summary>
		/// Full credentials for the "ICA" launch type. The SID requirement is worked out the same
		/// way as in the other transactions' BuildRequest.
		/// </summary>
		private TCredentials MakeIcaCredentialsReference(AccessToken token)
		{
			var required = QueryServiceRequiresSids(AccessToken);
			return AccessTokenConverter.accessTokenToNFuseCredentials(token, required, false, ScopeGuid);
		}
	}

	/// <summary>
	/// Logs off the user's sessions for the given server and client types. It is built and checked
	/// like DisconnectTransaction, but it writes no trace and produces no result on success.
	/// </summary>
	public class LogoffTransaction : NFuseAccessConditionTransaction
	{
		public LogoffTransaction(
				IOConfig ioConfig, MPSService mpsService, AccessToken accessToken,
				string deviceId, string clientName,
				string clientType, string serverType)
						: base(ioConfig, mpsService)
		{
			this.accessToken	= accessToken;
			this.deviceId		= deviceId;
			this.clientName		= clientName;
			this.clientType		= clientType;
			this.serverType		= serverType;
		}

		public List<TicketData> TicketsAndTagsToInvalidate { private get; set; }

		// Transaction
		public override void TransactImpl()
		{
			CheckIntegratedAuthCapability(accessToken);
			TRequestLogoffUserSessions request = BuildRequest();
			TResponseLogoffUserSessions response =
                SendAndReceiveSingleNFuseMessage<TRequestLogoffUserSessions, TResponseLogoffUserSessions>(request, accessToken);

			ParseResponse(response);
		}

        public override async Task TransactImplAsync()
        {
            CheckIntegratedAuthCapability(accessToken);
            TRequestLogoffUserSessions request = BuildRequest();
            TResponseLogoffUserSessions response =
                await SendAndReceiveSingleNFuseMessageAsync<TRequestLogoffUserSessions, TResponseLogoffUserSessions>(request, accessToken);

            ParseResponse(response);
        }

		private TRequestLogoffUserSessions BuildRequest() {
			TRequestLogoffUserSessions request = new TRequestLogoffUserSessions();

			// Server type and client type must be set, as in disconnect. Each is wrapped in a
			// one-element array.
			if(serverType == null) {
				throw new InternalException(InternalException.ErrorId_InternalError);
			}
			request.ServerType	= new[] {serverType};

			if(clientType == null) {
				throw new InternalException(InternalException.ErrorId_InternalError);
			}
			request.ClientType	= new[] {clientType};

			request.Tickets		= TicketCacheUtilities.ConvertToNFuseTickets(TicketsAndTagsToInvalidate);
			request.DeviceId	= deviceId;
			request.ClientName	= clientName;

			// build session context
			request.SessionContext	= AccessConditionsConverter.accessConditionsToNFuseSessionContext(AccessConditions);

			// A token is required. Null fails with an internal error instead of sending a request
			// without credentials.
			if(accessToken != null) {
				bool requireSids	= QueryServiceRequiresSids(accessToken);
				request.Credentials	= AccessTokenConverter.accessTokenToNFuseCredentials(accessToken, requireSids, ScopeGuid);
			} else {
				throw new InternalException(InternalException.ErrorId_InternalError);
			}
			return request;
		}

		private void ParseResponse(TResponseLogoffUserSessions response)
		{
            // Nothing is recorded on success, so only the failure branch exists.
            if (response.ErrorId != null || response.MPSError != null)
            {
                handleResponseError(response);    
            }
		}

		/// <summary>
		/// Fixed at construction. accessToken, serverType and clientType must be non-null for
		/// BuildRequest to succeed.
		/// </summary>
		private readonly AccessToken		accessToken;
		private readonly string				deviceId;
		private readonly string				clientName;
		private readonly string				clientType;
		private readonly string				serverType;
	}

	/// <summary>
	/// Adds settable access conditions, which every derived transaction here converts into its
	/// request's session context. The getter is protected, so only subclasses read them.
	/// </summary>
	public abstract class NFuseAccessConditionTransaction : NFuseProtocolTransaction, AccessConditionTransaction {
		protected NFuseAccessConditionTransaction(IOConfig ioConfig, MPSService mpsService) : base(ioConfig, mpsService) { }
		public AccessConditions AccessConditions { protected get; set; }
	}

    public abstract class NFuseProtocolTransaction : ParsedTransaction, ILeasingStatusAwareTransaction
    {
        /// <summary>
        /// Fixed request path used by the constructor that takes explicit server settings. The
        /// service-based constructor passes the service's own paths instead.
        /// </summary>
        public static readonly string NfuseProtocolPath = "/scripts/wpnbr.dll";

        /// <summary>
        /// Unpacks the service's connection config into the base transaction. The host is passed
        /// twice, the second time together with the SSL relay port. The service object is kept for
        /// capability discovery.
        /// </summary>
        protected NFuseProtocolTransaction(IOConfig ioConfig, MPSService mpsService) :
            base(
            ioConfig,
            mpsService.ConnectionConfig.Transport.ToString(),
            mpsService.ConnectionConfig.Address.Host,
            mpsService.ConnectionConfig.Address.Port,
            mpsService.ConnectionConfig.PNPath,
            mpsService.ConnectionConfig.IntegratedPNPath,
            mpsService.ConnectionConfig.Address.Host,
            mpsService.ConnectionConfig.SSLRelayPort,
            mpsService.ConnectionConfig.ScopeGuid,
            mpsService.ConnectionConfig.ServiceUrl,
            mpsService.ConnectionConfig.XMLValidationEnabled,
            mpsService.ConnectionConfig.XMLValidationSecret
            )
        {
            MPSService = mpsService;
        }

        protected NFuseProtocolTransaction(IOConfig ioConfig, string transport, string obrotroServer,
                                           int obrotroServerTcpPort, string proxyServer, int proxyServerTcpPort, string scopeGuid,
                                           string serviceUrl, bool xmlValidationEnabled, string xmlValidationSecret)
            : base(ioConfig, transport, obrotroServer, obrotroServerTcpPort, NfuseProtocolPath, proxyServer,
                   proxyServerTcpPort, scopeGuid, serviceUrl, xmlValidationEnabled, xmlValidationSecret)
        {
        }

        /// <summary>
        /// Stays null until a reply carries a leasing status that parses. Later replies overwrite
        /// it.
        /// </summary>
        public LeasingStatus? LeasingStatus { get; set; }

        /// <summary>
        /// Gets the MPS Service
        /// </summary>
        protected MPSService MPSService { get; set; }

        /// <summary>
        /// Validates whether authentication may be performed given the provided access token.
        /// </summary>
        /// <param name="accessToken">The access token.</param>
        /// <exception cref="CapabilityNotSupportedException">thrown when using integrated
        /// authentication and the query service doesn't support it.</exception>
        internal void CheckIntegratedAuthCapability(AccessToken accessToken)
        {
            // Only tokens that support integrated auth and have it switched on trigger discovery.
            // Other tokens pass without any call to the service.
            if (accessToken is SupportsIntegrated && ((SupportsIntegrated) accessToken).UseIntegrated)
            {
                CapabilitiesDiscoverer.discoverCapabilities(MPSService, ioConfig, accessToken, null);
                // sid based credentials will work over integrated, but no integrated credentials
                // just have AD credentials.
                if (!MPSService.Capabilities.Contains(MPSServiceCapabilityType.INTEGRATED_AUTHENTICATION))
                {
                    // Fails before any request is sent, with the missing capability's name as the
                    // detail.
                    throw new WireException("CapabilityNotSupported",
                                            MPSServiceCapabilityType.INTEGRATED_AUTHENTICATION.ToString());
                }
            }
        }

        /// <summary>
        /// A new marshaller is created on each call.
        /// </summary>
        protected override XmlMarshall getProtocolMarshaller() { return new NFuseProtocol.NFuseProtocolMarshaller(5, 8); }

        /// <summary>
        /// Returns true in two cases. First, a SID-enumerating token when the service lacks SID
        /// enumeration. Second, on a cloud server, a token that is both password-based and
        /// SID-based when the service accepts id credentials with password. Every other token
        /// yields false without any capability discovery.
        /// </summary>
        protected bool QueryServiceRequiresSids(AccessToken accessToken)
        {
            bool requireSids = false;
            var sidTokenSupport = accessToken as SupportsSidEnumeration;
            if (sidTokenSupport != null)
            {
                var capabilities =
                    CapabilitiesDiscoverer.discoverCapabilities(MPSService, ioConfig, accessToken, null);

                requireSids = !capabilities.Contains(MPSServiceCapabilityType.SID_ENUMERATION);
            }
                // look for cloud gateway tokens
            else if (IsCloudServer && accessToken is PasswordBasedToken && accessToken is SIDBasedToken)
            {
                var capabilities =
                    CapabilitiesDiscoverer.discoverCapabilities(MPSService, ioConfig, accessToken, null);

                // Cloudgateway supports id_credentials_with_password, and only accepts sids with password (meta) tokens.
                requireSids = capabilities.Contains(MPSServiceCapabilityType.ID_CREDENTIALS_WITH_PASSWORD);
            }
            return requireSids;
        }

        /// <summary>
        /// True only for a SID-based token with a non-empty user SID and at least one group SID. A
        /// user SID with no groups gives false.
        /// </summary>
        protected bool HasSids(AccessToken accessToken)
        {
            var sidBasedToken = accessToken as SIDBasedToken;
            if (sidBasedToken == null)
            {
                return false;
            }

            return !string.IsNullOrEmpty(sidBasedToken.UserSid) && !sidBasedToken.GroupSids.IsNullOrEmpty();
        }

        /// <summary>
        /// Combines the SID requirement with the token's integrated flag and passes both to the
        /// converter to produce credentials.
        /// </summary>
        protected TCredentials BuildCredentials(AccessToken accessToken)
        {
            bool requireSids = QueryServiceRequiresSids(accessToken);
            var integrated = accessToken is SupportsIntegrated && ((SupportsIntegrated)accessToken).UseIntegrated;
            return AccessTokenConverter.accessTokenToNFuseCredentials(accessToken, integrated, requireSids, ScopeGuid);
        }

        /// <summary>
        /// Blocks the token-less send, so every exchange goes through the overload that carries the
        /// access token.
        /// </summary>
        protected override XmlMessage[] sendAndReceiveXmlMessage(XmlMessage request)
        {
            throw new System.NotSupportedException("NFuse Protocol transactions must use sendAndReceiveXmlMessage(XmlMessage, AccessToken) in order to support integrated authentication to the XML service.");
        }

        /// <summary>
        /// Uses only the first reply message and ignores any others. A null or empty reply, or a
        /// first message that is neither the expected type nor an error, ends in WireException. An
        /// error reply goes to handleResponseError and, if that call returns, also ends in
        /// WireException. Leasing status is recorded before the type check, so error replies still
        /// update it.
        /// </summary>
        protected TResponse SendAndReceiveSingleNFuseMessage<TRequest, TResponse>(TRequest request, AccessToken accessToken)
            where TRequest : XmlMessage
            where TResponse : class , XmlMessage
        {
            var responseMessages = sendAndReceiveXmlMessage(request, accessToken);
            var responseMessage = responseMessages.IsNullOrEmpty() ? null : responseMessages[0];

            if (responseMessage == null)
            {
                throw new WireException("BadCharlotteSyntax");
            }

            ProcessLeasingStatus(responseMessage);

            var responseTMessage = responseMessage as TResponse;
            if (responseTMessage != null)
            {
                return responseTMessage;
            }

            if (responseMessage is NFuseProtocol.TResponseError)
            {
                handleResponseError(responseMessage);
            }

            throw new WireException("BadCharlotteSyntax");
        }

        /// <summary>
        /// Async form of the method above, with the same checks in the same order.
        /// </summary>
        protected async Task<TResponse> SendAndReceiveSingleNFuseMessageAsync<TRequest, TResponse>(TRequest request, AccessToken accessToken)
            where TRequest : XmlMessage
            where TResponse : class, XmlMessage
        {
            var responseMessages = await sendAndReceiveXmlMessageAsync(request, accessToken);
            var responseMessage = responseMessages.IsNullOrEmpty() ? null : responseMessages[0];

            if (responseMessage == null)
            {
                throw new WireException("BadCharlotteSyntax");
            }

            ProcessLeasingStatus(responseMessage);

            var responseTMessage = responseMessage as TResponse;
            if (responseTMessage != null)
            {
                return responseTMessage;
            }

            if (responseMessage is NFuseProtocol.TResponseError)
            {
                handleResponseError(responseMessage);
            }

            throw new WireException("BadCharlotteSyntax");
        }

        /// <summary>
        /// Leasing status is processed for all messages first. The scan then collects each reply of
        /// the expected type, stopping at the first null element. Error replies go to
        /// handleResponseError, and any other type throws WireException.
        /// </summary>
        protected List<TResponse> SendAndReceiveMultipleNFuseMessages<TRequest, TResponse>(TRequest request, AccessToken accessToken)
            where TRequest : XmlMessage
            where TResponse : class , XmlMessage
        {
            var responseMessages = sendAndReceiveXmlMessage(request, accessToken);
            ProcessLeasingStatus(responseMessages);

            var tResponseMessages = new List<TResponse>();

            for (var i = 0; responseMessages[i] != null; i++)
            {
                var responseMessage = responseMessages[i];
                var responseMessageTMessage = responseMessage as TResponse;
                if (responseMessageTMessage != null)
                {
                    tResponseMessages.Add(responseMessageTMessage);
                }
                else
                {
                    if (responseMessage is NFuseProtocol.TResponseError)
                    {
                        handleResponseError(responseMessage);
                    }
                    else throw new WireException("BadCharlotteSyntax");
                }
            }
            return tResponseMessages;
        }

        /// <summary>
        /// Async form of the method above, with the same scan and checks.
        /// </summary>
        protected async Task<List<TResponse>> SendAndReceiveMultipleNFuseMessagesAsync<TRequest, TResponse>(TRequest request, AccessToken accessToken)
            where TRequest : XmlMessage
            where TResponse : class, XmlMessage
        {
            var responseMessages = await sendAndReceiveXmlMessageAsync(request, accessToken);
            ProcessLeasingStatus(responseMessages);

            var tResponseMessages = new List<TResponse>();

            for (var i = 0; responseMessages[i] != null; i++)
            {
                var responseMessage = responseMessages[i];
                var responseMessageTMessage = responseMessage as TResponse;
                if (responseMessageTMessage != null)
                {
                    tResponseMessages.Add(responseMessageTMessage);
                }
                else
                {
                    if (responseMessage is NFuseProtocol.TResponseError)
                    {
                        handleResponseError(responseMessage);
                    }
                    else throw new WireException("BadCharlotteSyntax");
                }
            }
            return tResponseMessages;
        } 

        /// <summary>
        /// A null array is ignored. Otherwise messages are processed in order, so the last one with
        /// a parseable status decides LeasingStatus.
        /// </summary>
        private void ProcessLeasingStatus(IEnumerable<XmlMessage> responseMessages)
        {
            if (responseMessages == null)
            {
                return;
            }
            responseMessages.ForEach(ProcessLeasingStatus);
        }

        private void ProcessLeasingStatus(XmlMessage responseMessage)
        {
            if (responseMessage == null)
            {
                return;
            }

            // A missing or empty field is only logged. LeasingStatus keeps any earlier value.
            var leasingStatus = responseMessage.getObjectField("LeasingStatus") as string;
            if (string.IsNullOrEmpty(leasingStatus))
            {
                WingTraceHelper.Tracer.WriteVerbose("Response from {0} has no leasing status", ObrotroServer);
                return;
            }

            WiTypes.LeasingStatus status;
            // An unrecognised value is logged as a warning and also leaves LeasingStatus
            // unchanged.
            if (WiTypes.LeasingStatusParser.TryParse(leasingStatus, out status))
            {
                WingTraceHelper.Tracer.WriteVerbose("Response from {0} has leasing status {1}", 
                                                    ObrotroServer, status);
                LeasingStatus = status;
            }
            else
            {
                WingTraceHelper.Tracer.WriteWarning("Response from {0} has unknown leasing status {1}",
                                                    ObrotroServer, leasingStatus);
            }
        }

        /// <summary>
        /// Builds the error info the same way as below, attaches the caller's properties, and
        /// passes it to the shared error handler.
        /// </summary>
        protected void HandleResponseError(XmlMessage response, Dictionary<string, object> properties)
        {
            var info = createErrorInfoFromResponse(response);
            info.Properties = properties;
            ErrorResponsePacket.handleError(info);
        }

        /// <summary>
        /// Starts from the base class's info and adds whatever the reply carries: the MPS error
        /// type and value, the browser error and remedy hints. A field that is absent or of another
        /// type leaves the base value in place.
        /// </summary>
        protected override XmlServiceErrorInfo createErrorInfoFromResponse(XmlMessage response)
        {
            var errorInfo = base.createErrorInfoFromResponse(response);
            const string mpsErrorFieldName = "MPSError";
            const string browserErrorFieldName = "BrowserError";
            const string remedyHintFieldName = "RemedyHint";

            NFuseProtocol.TMPSError tmpsError = response.getObjectField(mpsErrorFieldName) as NFuseProtocol.TMPSError;
            if (tmpsError != null)
            {
                errorInfo.InternalErrorType = tmpsError.type;
                errorInfo.InternalErrorValue = tmpsError.MPSError;
            }
            string browserError = response.getObjectField(browserErrorFieldName) as string;
            if (browserError != null)
            {
                errorInfo.BrowserErrorValue = browserError;
            }

            string[] remedyHints = response.getObjectField(remedyHintFieldName) as string[];
            // Only the "restart-desktop" hint is mapped. It replaces any suggested resolutions
            // with that single one, and other hints are ignored.
            if (remedyHints != null)
            {
                //if the list contains restart desktop suggested resolution add it to the errorInfo
                if(remedyHints.Any(hint=>hint.Equals("restart-desktop")))
                errorInfo.SuggestedResolutions = new[] { ErrorResolution.RESTART_DESKTOP };
            }

            return errorInfo;
        }
    }
}

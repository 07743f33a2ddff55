/*
 * Asks the service for the sessions a user can reconnect to, and collects each returned session
 * entry as an App in ReconnectAppData. The synchronous and asynchronous paths run the same steps
 * in the same order: check integrated-auth capability on the token, build the request, send it,
 * parse every response in turn, then trace the results. Which session types are requested depends
 * on two constructor flags and on whether the service advertises extended workspace control. A
 * "workspace-reconnect-incomplete" error is treated as a partial failure: its app data is still
 * collected and WorkspaceControlPartialFailure is raised, while any other error goes to
 * handleResponseError.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Obrotro.DeliveryServices.Diagnostics;
using Obrotro.DeliveryServices.WingImpl.Adaptors;
using Obrotro.DeliveryServices.ServiceLocator;
using com.obrotro.authentication.tokens;
using com.obrotro.wing.core.mpssource;
using com.obrotro.wing.core.xmlclient.types;
using com.obrotro.wing.core.xmlclient.util;
using com.obrotro.wing.NFuseProtocol;
using com.obrotro.wing.types;
using com.obrotro.wing.util;
using Obrotro.DeliveryServices.Framework.FeatureToggle;

namespace com.obrotro.wing.core.xmlclient.transactions.nfuse
{
    /// <summary>
    /// This transaction is not equivalent to any standard
    /// NFuse or MetaFrame API. It does not make much sense in the context
    /// of point-to-point NFuse (it is only useful for connecting directly
    /// to a Obrotro ICA host). It does, however, perform the many NFuse-related
    /// tasks that are required in the context of the MPS (such as enumerating 
    /// and aggregating servers in a server group or farm) and is therefore 
    /// NFuse-related.
    /// </summary>
    public class ReconnectTransaction : NFuseAccessConditionTransaction
    {
        /// <summary>
        /// Holds one App per "session" entry across all responses. It is created empty by the
        /// constructor and only ever appended to, so calling transact again on the same object adds
        /// to the existing entries.
        /// </summary>
        public List<App> ReconnectAppData { get; private set; }

        // private fields
        private const string sessionTypeActive = "active";
        private const string sessionTypeDisconnected = "disconnected";
        /// <summary>
        /// BuildRequest sends this value in place of "active" when the service reports extended
        /// workspace control.
        /// </summary>
        private const string sessionTypeActivePreserve = "active-preserve";
        private const string sessionTypeCurrentEndpoint = "current-endpoint";

        /// <summary>
        /// BuildRequest throws InternalException if this is null, but CheckIntegratedAuthCapability
        /// receives it before that check runs.
        /// </summary>
        private readonly AccessToken accessToken;
        private readonly string deviceId;
        private readonly string clientName;
        private readonly string clientType;
        private readonly string serverType;
        private readonly bool bWithActiveSessions;
        private readonly bool bIncludeCurrentEndpoint;
        /// <summary>
        /// Unlike the other two flags, this one is not passed in; the constructor fixes it once
        /// from the service's capabilities.
        /// </summary>
        private readonly bool bPreserveActiveSessions;

        /// <summary>
        /// Set to true only when a response has a non-null AppDataSet and its ErrorId is
        /// "workspace-reconnect-incomplete". Nothing in this class resets it to false.
        /// </summary>
        public bool WorkspaceControlPartialFailure {get; private set;}

        /// <summary>
        /// Has an effect only if set before transact, and only while the
        /// "AppProtectionPolicy.Control" feature toggle is enabled.
        /// </summary>
        public bool AppProtectionCapable { get; set; }

        /// <summary>
        /// No arguments are checked here. A null serverType, clientType or accessToken surfaces
        /// later as an InternalException from BuildRequest.
        /// </summary>
        public ReconnectTransaction(
            IOConfig ioConfig,
            MPSService mpsService, 
            AccessToken accessToken, 
            string deviceId, 
            string clientName, 
            string clientType, 
            string serverType, 
            bool bWithActiveSessions, 
            bool bIncludeCurrentEndpoint) : base (ioConfig, mpsService)
        {
            this.accessToken = accessToken;
            this.deviceId = deviceId;
            this.clientName = clientName;
            this.clientType = clientType;
            this.serverType = serverType;
            this.bWithActiveSessions = bWithActiveSessions;
            this.bIncludeCurrentEndpoint = bIncludeCurrentEndpoint;

            if (MPSService.Capabilities.Contains(MPSServiceCapabilityType.EXTENDED_WORKSPACE_CONTROL))
            {
                this.bPreserveActiveSessions = true;
            }
            else
            {
                this.bPreserveActiveSessions = false;
            }

            ReconnectAppData = new List<App>();
        }

        /// <summary>
        /// Every response is parsed, in the order returned, before the trace runs. A response with
        /// a non-partial error is handed to handleResponseError.
        /// </summary>
        public override void TransactImpl()
        {
            AOLogEventSource.Tracer.EntryTrace("Reconnect Transact");

            CheckIntegratedAuthCapability(accessToken);

            // build the request
            TRequestReconnectSessionData request = BuildRequest();

            // send and receive
            IList<TResponseReconnectSessionData> responses = SendAndReceiveMultipleNFuseMessages<TRequestReconnectSessionData, TResponseReconnectSessionData>(request, accessToken);

            foreach (TResponseReconnectSessionData response in responses)
            {
                ParseResponse(response);
            }

            TraceResponses();
        }

        /// <summary>
        /// Mirrors TransactImpl step for step, differing only in the awaited send, so any change to
        /// one should be made to both.
        /// </summary>
        public override async System.Threading.Tasks.Task TransactImplAsync()
        {
            AOLogEventSource.Tracer.EntryTrace("Reconnect Transact");

            CheckIntegratedAuthCapability(accessToken);

            // build the request
            TRequestReconnectSessionData request = BuildRequest();

            // send and receive
            IList<TResponseReconnectSessionData> responses = await SendAndReceiveMultipleNFuseMessagesAsync<TRequestReconnectSessionData, TResponseReconnectSessionData>(request, accessToken);

            foreach (TResponseReconnectSessionData response in responses)
            {
                ParseResponse(response);
            }

            TraceResponses();
        }

        /// <summary>
        /// The name array is built only when logging is not toggled off. Each app is traced by
        /// AppName, or by its SessionId when AppName is null; for example, an app with a null name
        /// and session "S1" is traced as "S1".
        /// </summary>
        private void TraceResponses()
        {
            if (!AOLogEventSource.IsToggledOff)
            {
                string[] resultsArray = ReconnectAppData.Select(app => app.AppName ?? app.SessionId).ToArray();
                AOLogEventSource.Tracer.ReconnectResponse(resultsArray, ObrotroServer, WorkspaceControlPartialFailure);
            }
        }

        /// <summary>
        /// Checks serverType, then clientType, then accessToken, throwing InternalException with
        /// the generic internal error id for the first one that is missing. The request trace runs
        /// between the client type check and the token check, so a request missing its token is
        /// still logged.
        /// </summary>
        private TRequestReconnectSessionData BuildRequest()
        {
            TRequestReconnectSessionData request = new TRequestReconnectSessionData();

            // server type
            //
            if (this.serverType == null)
            {
                throw new InternalException(InternalException.ErrorId_InternalError);
            }

            request.ServerType = new string[] { this.serverType };

            // client type
            //
            if (this.clientType == null)
            {
                throw new InternalException(InternalException.ErrorId_InternalError);
            }

            request.ClientType = new string[] { this.clientType };

            // The converted session context may be null here; the app-protection block below
            // creates one when it needs to add an entry.
            request.SessionContext = AccessConditionsConverter.accessConditionsToNFuseSessionContext(AccessConditions);

            request.DeviceId = deviceId;

            request.ClientName = clientName;

            // Worked cases: with active sessions on, current endpoint off and extended control
            // present, the request carries ["active-preserve", "disconnected"]. With active
            // sessions off, it carries ["disconnected"] whatever the other two flags say.
            if (bWithActiveSessions)
            {
                if (bIncludeCurrentEndpoint)
                {
                    // include everything
                    request.SessionType = new string[] {
                        this.bPreserveActiveSessions ? sessionTypeActivePreserve : sessionTypeActive,
                        sessionTypeDisconnected,
                        sessionTypeCurrentEndpoint
                    };
                }
                else
                {
                    // skip current endpoint
                    request.SessionType = new string[] {
                        this.bPreserveActiveSessions ? sessionTypeActivePreserve : sessionTypeActive,
                        sessionTypeDisconnected
                    };
                }
            }
            else
            {
                // only disconnected
                request.SessionType = new string[] { sessionTypeDisconnected };
            }

            AOLogEventSource.Tracer.ReconnectRequest(deviceId, clientType, request.SessionType, ObrotroServer);

            // set credentials
            //
            if (accessToken != null)
            {
                // The service is asked per token whether SIDs must travel inside the credentials.
                bool pass_sids_in_credential = QueryServiceRequiresSids(accessToken);

                request.Credentials = AccessTokenConverter.accessTokenToNFuseCredentials(
                        accessToken, pass_sids_in_credential, ScopeGuid);
            }
            else
            {
                throw new InternalException(InternalException.ErrorId_InternalError);
            }

            // If no feature toggle service is registered, the lookup returns null and no
            // app-protection entry is added.
            IFeatureToggleState featureToggle = ServiceLocation.GetInstanceOrDefault<IFeatureToggleState>();
            if (featureToggle != null && featureToggle.IsEnabled("Obrotro.StoreFront.AppProtectionPolicy.Control") && AppProtectionCapable)
            {
                if (request.SessionContext == null) request.SessionContext = new TSessionContext();

                TSessionContextEntry appProtectionCapableSscEntry = new TSessionContextEntry
                {
                    name = "Obrotro-AppProtection-Capable",
                    SessionContextEntry = "True"
                };

                // A C# array cannot grow, so the existing entries are copied to a list, the new
                // entry is appended after them, and the result is stored back as an array.
                if (request.SessionContext.SessionContextEntry != null)
                {
                    var modifiedSscEntries = request.SessionContext.SessionContextEntry.ToList();
                    modifiedSscEntries.Add(appProtectionCapableSscEntry);
                    request.SessionContext.SessionContextEntry = modifiedSscEntries.ToArray();
                }
                else
                {
                    request.SessionContext.SessionContextEntry = new[] { appProtectionCapableSscEntry };
                }
            }

            return request;
        }

        /// <summary>
        /// Error handling runs first, but app data is still read from the same response afterwards
        /// whenever handleResponseError returns.
        /// </summary>
        private void ParseResponse(TResponseReconnectSessionData response)
        {            
            if (response.ErrorId != null || response.MPSError != null)
            {
                // for reconnect to order no-session to be returned if no apps are available
                // to reconnect.  the workspace-reconnect-incomplete exception is a partial failure
                // which means the users desktop can be built, but could contain incomplete app data.
                //
                if (!Strings.EqualsIgnoreCase(response.ErrorId, "workspace-reconnect-incomplete"))
                {
                    handleResponseError(response);
                }
            }

            // Null data sets and sets with a null AppDataList are skipped. The remaining lists are
            // flattened, and only non-null entries whose type equals "session" (ignoring case) are
            // kept.
            if (response.AppDataSet != null)
            {
                // Select from the responses all of the app data from valid and non-empty app data sets into a collection of app data
                IEnumerable<TAppData> validAppData =
                    response.AppDataSet.Where(IsNonEmptyAppDataSet).SelectMany(appDataSet => appDataSet.AppDataList).Where(IsSessionAppData);

                foreach (TAppData appData in validAppData)
                {

                    // A zone list is built only for a non-empty ZoneUid; otherwise App receives
                    // null rather than an empty list.
                    List<string> zones = string.IsNullOrEmpty(appData.ZoneUid) ? null : new List<string> { appData.ZoneUid };
                    
                    // InName is passed for both of the first two App arguments.
                    App app = new App(
                            appData.InName,
                            appData.InName,
                            appData.HostId.HostId,
                            appData.HostId.type,
                            appData.SessionId,
                            appData.ServerType,
                            zones);
                    
                    ReconnectAppData.Add(app);
                }

                // This sits inside the AppDataSet branch, so a partial-failure response with no
                // AppDataSet does not raise the flag.
                if (Strings.EqualsIgnoreCase("workspace-reconnect-incomplete", response.ErrorId))
                {
                    WorkspaceControlPartialFailure = true;
                }

            }
        }

        private static bool IsSessionAppData(TAppData appData)
        {
            return appData != null && Strings.EqualsIgnoreCase(appData.type, "session");
        }

        private static bool IsNonEmptyAppDataSet(TAppDataSet appDataSet)
        {
            return appDataSet != null && appDataSet.AppDataList != null;
        }
    }
}

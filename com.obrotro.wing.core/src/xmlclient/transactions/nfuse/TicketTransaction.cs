/*
 * Requests a ticket from the service for a launch and wraps it, together with the caller's account
 * identity, in an MPSAuthTicket. Callers must set the write-only inputs (token, tag, type, launch
 * reference, time to live) before calling TransactImpl. BuildRequest rejects missing credentials
 * or a missing tag before anything is sent. ParseResponse then builds Ticket from the response,
 * falling back to an anonymous identity when the token has none.
 */
using com.obrotro.authentication.tokens;
using com.obrotro.wing.core.mpssource;
using com.obrotro.wing.core.xmlclient.types;
using com.obrotro.wing.core.xmlclient.util;
using com.obrotro.wing.NFuseProtocol;
using Obrotro.DeliveryServices.WingImpl.Adaptors;

namespace com.obrotro.wing.core.xmlclient.transactions.nfuse
{
    public class TicketTransaction : NFuseAccessConditionTransaction
    {
        /// <summary>
        /// These inputs have private getters, so they can only be written from outside and are read
        /// solely while the request is built.
        /// </summary>
        public AccessToken AccessToken { private get; set; }
        public string LaunchReference { private get; set; }
        public string TicketTag { private get; set; }
        public string TicketType { private get; set; }
        public int TimeToLive { private get; set; }
        /// <summary>
        /// Assigned only by ParseResponse, so it stays null until a transact completes.
        /// </summary>
        public MPSAuthTicket Ticket { get; private set; }

        public TicketTransaction(IOConfig ioConfig, MPSService mpsService) : base(ioConfig, mpsService)
        {}

        /// <summary>
        /// Only a synchronous path exists here. The capability check on AccessToken runs before the
        /// request is built.
        /// </summary>
        public override void TransactImpl()
        {
            CheckIntegratedAuthCapability(AccessToken);

            // build the request
            TRequestTicket request = BuildRequest();

            // send and receive
            TResponseTicket response = SendAndReceiveSingleNFuseMessage<TRequestTicket, TResponseTicket>(request, AccessToken);

            ParseResponse(response);
        }

        /// <summary>
        /// Credentials are filled only when AccessToken is non-null, so a null token, or
        /// credentials carrying neither a password nor a LinkAuthenticated value, ends in
        /// InternalException before any other field is set.
        /// </summary>
        private TRequestTicket BuildRequest()
        {
            TRequestTicket request = new TRequestTicket();

            // set credentials
            //
            if (AccessToken != null)
            {
                bool pass_sids_in_credential = QueryServiceRequiresSids(AccessToken);

                request.Credentials =
                    AccessTokenConverter.accessTokenToNFuseCredentials(
                        AccessToken, pass_sids_in_credential, ScopeGuid);
            }

            TSourceCredentials credentials = request.Credentials;

            if (credentials == null ||
                (credentials.Password == null && credentials.LinkAuthenticated == null))
            {
                throw new InternalException(InternalException.ErrorId_InternalError);
            }

            // ticket type
            //
            request.TicketType = new TTicketType { TicketType = TicketType };

            // ticket tag
            //
            if (string.IsNullOrEmpty(TicketTag))
            {
                // A null or empty TicketTag gets its own error id, separate from the generic
                // internal error used for bad credentials.
                throw new InternalException(InternalException.ErrorId_NoTicketTag);
            }
            request.TicketTag = TicketTag;

            // time to live
            request.TimetoLive = TimeToLive;

            // launch reference
            request.LaunchRef = LaunchReference;

            // session context
            request.SessionContext = AccessConditionsConverter
                .accessConditionsToNFuseSessionContext(AccessConditions);

            // The trace runs only after every check has passed, so rejected requests are never
            // logged.
            AOLogEventSource.Tracer.TicketRequest(TicketTag, LaunchReference, ObrotroServer);

            return request;
        }

        private void ParseResponse(TResponseTicket ticketResponse)
        {
            if (ticketResponse.ErrorId != null || ticketResponse.MPSError != null)
            {
                handleResponseError(ticketResponse);
            }

            // A token without an AccountIdentity yields a ticket bound to the fixed identity
            // ("Client", "Anonymous", null).
            var accountIdentity = AccessToken.AccountIdentity ??
                           new com.obrotro.authentication.AccountIdentity("Client", "Anonymous", null);
            Ticket = new MPSAuthTicket(ticketResponse.Ticket, accountIdentity);

            AOLogEventSource.Tracer.TicketResponse(ObrotroServer);
        }
    }
}

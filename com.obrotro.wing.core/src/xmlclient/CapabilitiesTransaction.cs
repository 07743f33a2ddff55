/*
 * Sends one capabilities request to an XML service using the given token and keeps the capability
 * ids from the answer. After transact, CapabilityIds holds the service's ids.
 */
using com.obrotro.authentication.tokens;
using com.obrotro.wing.core.mpssource;
using com.obrotro.wing.NFuseProtocol;

namespace com.obrotro.wing.core.xmlclient.transactions.nfuse
{
    /// <summary>
    /// Asks an XML service for its capabilities.
    /// </summary>
    public class CapabilitiesTransaction : NFuseProtocolTransaction
    {
        private readonly AccessToken accessToken;

        public CapabilitiesTransaction(IOConfig ioConfig, MPSService mpsService, AccessToken accessToken) : base(ioConfig, mpsService)
        {
            this.accessToken = accessToken;
            // The array starts empty, so CapabilityIds is never null, even before the transaction
            // runs.
            CapabilityIds = new string[0];
        }

        /// <summary>The capability ids the service gave.</summary>
        public string[] CapabilityIds { get; private set; }

        public override void TransactImpl()
        {
            var response = SendAndReceiveSingleNFuseMessage<TRequestCapabilities, TResponseCapabilities>(new TRequestCapabilities(), accessToken);
            // Either error field marks a failed answer; handleResponseError throws, so the ids are
            // then not stored.
            if (response.ErrorId != null || response.MPSError != null)
            {
                handleResponseError(response);
            }
            // An answer with no CapabilityId elements gives an empty array.
            CapabilityIds = response.CapabilityId ?? new string[0];
        }
    }
}

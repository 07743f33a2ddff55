/*
 * Looks up the identity of a SID-based token's user and fills the SAM, UPN, user SID and group SID
 * properties of the base class. DesiredInfo must be exactly "user-identity" before TransactImpl
 * runs, or BuildRequest throws. A response-level error goes to handleResponseError, while missing
 * identity info raises a UserNotFound status naming the credentials' user.
 */
using com.obrotro.authentication.tokens;
using com.obrotro.wing.core.mpssource;
using com.obrotro.wing.core.xmlclient.types;
using com.obrotro.wing.core.xmlclient.util;
using com.obrotro.wing.NFuseProtocol;

namespace com.obrotro.wing.core.xmlclient.transactions.nfuse
{
    public class UserIdentityTransaction : UserGroupsTransaction
    {
        private readonly SIDBasedToken accessToken;

        public UserIdentityTransaction(IOConfig ioConfig, AccessToken accessToken, MPSService mpsService) : base(ioConfig, mpsService)
        {
            // A token that is not a SIDBasedToken fails this cast at construction. A null token
            // casts to null and is rejected later in BuildRequest.
            this.accessToken = (SIDBasedToken)accessToken;
        }

        public override void TransactImpl()
        {
            // build the request
            TRequestUserInfo request = BuildRequest();

            // send and receive
            TResponseUserInfo response = SendAndReceiveSingleNFuseMessage<TRequestUserInfo, TResponseUserInfo>(request, accessToken);

            ParseResponse(response, request);
        }

        /// <summary>
        /// The null token check comes before the DesiredInfo check, so a missing token reports
        /// InternalException even when DesiredInfo is also wrong.
        /// </summary>
        private TRequestUserInfo BuildRequest()
        {
            TRequestUserInfo request = new TRequestUserInfo();

            if (accessToken == null)
            {
                throw new InternalException(InternalException.ErrorId_InternalError);
            }
            
            // This is an exact, case-sensitive comparison; a null DesiredInfo also fails it.
            if(!"user-identity".Equals(DesiredInfo))
            {
                throw new System.InvalidOperationException("desiredInfo not set on UserIdentity transaction");
            }

            // for 'user-identity' we need to pass sids
            bool pass_sids_in_credential = QueryServiceRequiresSids(accessToken);

            request.Credentials = AccessTokenConverter.accessTokenToNFuseCredentials(accessToken, pass_sids_in_credential, ScopeGuid);

            request.DesiredInfo = DesiredInfo;
            
            return request;
        }

        private void ParseResponse(TResponseUserInfo response, TRequestUserInfo request)
        {
            if (response.ErrorId != null || response.MPSError != null)
            {
                handleResponseError(response);
            }
            // Missing identity info, or an error inside it, becomes a UserNotFound status naming
            // the user from the credentials that were sent.
            if (response.UserIdentityInfo == null || response.UserIdentityInfo.ErrorId != null || response.UserIdentityInfo.MPSError != null)
            {
                throw new TransactionStatusException("UserNotFound", new[] { request.Credentials.UserName });
            }

            fetchUserIdentityInformation(response.UserIdentityInfo.ID);
        }
    }
}

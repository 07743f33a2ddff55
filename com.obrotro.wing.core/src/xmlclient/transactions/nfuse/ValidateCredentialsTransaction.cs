/*
 * Sends the token's credentials to the service for validation and records the password-expiry
 * warning it returns. When DesiredInfo is "user-identity", the same response also supplies the
 * account IDs, which the base class parses into user and group SIDs. Other DesiredInfo values are
 * passed to the service unchecked, and identity parsing is then skipped.
 */
using com.obrotro.authentication.tokens;
using com.obrotro.wing.core.mpssource;
using com.obrotro.wing.core.xmlclient.types;
using com.obrotro.wing.core.xmlclient.util;
using com.obrotro.wing.NFuseProtocol;

namespace com.obrotro.wing.core.xmlclient.transactions.nfuse
{
    public class ValidateCredentialsTransaction : UserGroupsTransaction
    {
        /// <summary>
        /// BuildRequest rejects a null token with InternalException, and the UserNotFound path also
        /// reads its AccountIdentity.
        /// </summary>
        private readonly AccessToken accessToken;

        public ValidateCredentialsTransaction(IOConfig ioConfig, AccessToken accessToken, MPSService mpsService) : base(ioConfig, mpsService)
        {
            this.accessToken = accessToken;
        }

        public bool ShowPasswordExpiryWarning { get; private set; }
        /// <summary>
        /// Holds -1 when the service gives no usable value.
        /// </summary>
        public int DaysUntilPasswordExpiry { get; private set; }

        public override void TransactImpl()
        {
            // build the request
            TRequestValidateCredentials request = BuildRequest();

            // send and receive
            TResponseValidateCredentials response = SendAndReceiveSingleNFuseMessage<TRequestValidateCredentials, TResponseValidateCredentials>(request, accessToken);

            // parse result
            ParseResponse(response);
        }

        /// <summary>
        /// Unlike UserIdentityTransaction, this does not require a particular DesiredInfo; whatever
        /// is set, including null, goes into the request.
        /// </summary>
        private TRequestValidateCredentials BuildRequest()
        {
            if (accessToken == null)
            {
                throw new InternalException(InternalException.ErrorId_InternalError);
            }

            return new TRequestValidateCredentials
            {
                Credentials = AccessTokenConverter.accessTokenToNFuseCredentials(accessToken, QueryServiceRequiresSids(accessToken), ScopeGuid),
                DesiredInfo = DesiredInfo
            };
        }

        private void ParseResponse(TResponseValidateCredentials response)
        {
            if (response.ErrorId != null || response.MPSError != null)
            {
                handleResponseError(response);
            }

            ShowPasswordExpiryWarning = response.ShowPasswordExpiryWarning;            
            // Worked cases: "14" gives 14, "0" gives 0, and "", "abc" and "-3" all give -1.
            DaysUntilPasswordExpiry = ParseOptionalPostiveInt(response.DaysUntilPasswordExpiry, -1);
            
            // The same exact, case-sensitive match as UserIdentityTransaction decides whether
            // identity info is required and parsed.
            if ("user-identity".Equals(DesiredInfo))
            {
                if (response.UserIdentityInfo == null || response.UserIdentityInfo.ErrorId != null || response.UserIdentityInfo.MPSError != null)
                {
                    // The reported account is null when the token has no AccountIdentity.
                    throw new TransactionStatusException("UserNotFound",
                        new[] { accessToken.AccountIdentity == null ? null : accessToken.AccountIdentity.getAccount() });
                }
                fetchUserIdentityInformation(response.UserIdentityInfo.ID);
            }                    
        }

        /// <summary>
        /// Null, empty, unparsable and negative inputs all fall back to defaultValue; zero is kept
        /// as a valid result.
        /// </summary>
        private static int ParseOptionalPostiveInt(string value, int defaultValue)
        {
            if (string.IsNullOrEmpty(value))
            {
                return defaultValue;
            }

            int parsed;
            if (!int.TryParse(value, out parsed))
            {
                return defaultValue;
            }

            return parsed >= 0 ? parsed : defaultValue;
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using com.obrotro.authentication;
using com.obrotro.authentication.tokens;
using com.obrotro.wing.core.xmlclient.types;
using com.obrotro.wing.NFuseProtocol;
using com.obrotro.wing.types;
using Obrotro.DeliveryServices.CoreUtilities;

namespace com.obrotro.wing.core.xmlclient.util
{
    /// <summary>
    /// Turns access tokens into NFuse credentials.
    /// </summary>
    public static class AccessTokenConverter
    {
        /// <summary>
        /// Used when the identity gives no authority type.
        /// </summary>
        private const string DefaultAuthorityType = "NT";

        /// <summary>The token's credentials, with its password.</summary>
        public static TSourceCredentials accessTokenToNFuseCredentials(AccessToken token, bool requireSids, string scopeGuid)
        {
            // Always includes the password of a password-based token.
            return accessTokenToNFuseCredentials(token, requireSids, true, scopeGuid);
        }

        /// <summary>
        /// The token's credentials: the account and its authority; the password when includePassword (not for a reference
        /// to the credentials, such as a launch reference's); the link as authenticated for integrated tokens; and the
        /// user's then the groups' SIDs when the service requires them.
        /// </summary>
        public static TSourceCredentials accessTokenToNFuseCredentials(AccessToken token, bool requireSids, bool includePassword, string scopeGuid)
        {
            var credentials = new TSourceCredentials();
            AccountIdentity identity = token.AccountIdentity;
            // A token without an identity yields credentials with no user name or domain.
            if (identity != null)
            {
                credentials.UserName = identity.getAccount();
                credentials.Domain = new TDomain { Domain = identity.getAuthority(), type = identity.getAuthorityType() ?? DefaultAuthorityType };
            }
            var passwordToken = token as PasswordBasedToken;
            if (includePassword && passwordToken != null)
            {
                credentials.Password = passwordToken.Password;
            }
            var integrated = token as SupportsIntegrated;
            if (integrated != null && integrated.UseIntegrated)
            {
                // The element's presence marks the credentials as link-authenticated, so its value
                // is left empty.
                credentials.LinkAuthenticated = "";
            }
            var sids = token as SIDBasedToken;
            // SIDs are added only when asked for and a user SID exists. The user's SID comes
            // first, then the groups' SIDs: user S1 with groups G1 and G2 gives three IDs in the
            // order S1, G1, G2.
            if (requireSids && sids != null && !string.IsNullOrEmpty(sids.UserSid))
            {
                credentials.ID = new[] { sids.UserSid }.Concat(sids.GroupSids ?? new string[0])
                    .Select(sid => new TID { type = AccountInfoType.SID.Type, ID = sid }).ToArray();
            }
            return credentials;
        }

        /// <summary>The account a streamed (RADE) launch runs as.</summary>
        public static AccountIdentity getRadeAccountIdentity(AccessToken token)
        {
            return token.AccountIdentity;
        }
    }

    /// <summary>
    /// Turns access conditions into an NFuse session context.
    /// </summary>
    public static class AccessConditionsConverter
    {
        /// <summary>A session context entry for each condition; null for none.</summary>
        public static TSessionContext accessConditionsToNFuseSessionContext(AccessConditions conditions)
        {
            // Null or empty conditions give null rather than an empty context, so callers that add
            // entries must create the context themselves.
            if (conditions == null || conditions.Conditions.IsNullOrEmpty())
            {
                return null;
            }
            return new TSessionContext
            {
                SessionContextEntry = conditions.Conditions.ConvertArray(c => new TSessionContextEntry { name = c.Name, SessionContextEntry = c.Value })
            };
        }
    }

    /// <summary>
    /// Turns cached tickets into NFuse tickets.
    /// </summary>
    public static class TicketCacheUtilities
    {
        /// <summary>The tickets with their tags; null for none.</summary>
        public static TTickets ConvertToNFuseTickets(List<TicketData> tickets)
        {
            // A null or empty list gives null rather than an empty ticket set.
            if (tickets.IsNullOrEmpty())
            {
                return null;
            }
            return new TTickets { Ticket = tickets.Select(t => new TTicket { tag = t.Tag, Ticket = t.Ticket }).ToArray() };
        }
    }

    /// <summary>
    /// String helpers.
    /// </summary>
    public static class Strings
    {
        public static bool EqualsIgnoreCase(string a, string b)
        {
            // Ordinal and culture-independent. Two nulls are equal, and null never equals a
            // string.
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }
    }
}

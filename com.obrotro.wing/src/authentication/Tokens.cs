using System;

namespace com.obrotro.authentication.tokens
{
    /// <summary>
    /// A token that carries the user's security identifiers.
    /// </summary>
    public interface SIDBasedToken : AccessToken
    {
        /// <summary>The user's SID.</summary>
        String UserSid { get; }

        /// <summary>The SIDs of the user's groups, possibly empty.</summary>
        String[] GroupSids { get; }
    }

    /// <summary>
    /// A token that may authenticate through the connection itself (Windows integrated authentication).
    /// </summary>
    public interface SupportsIntegrated
    {
        /// <summary>Whether integrated authentication is used.</summary>
        bool UseIntegrated { get; }
    }

    /// <summary>
    /// A token whose user's SIDs the XML service can enumerate itself.
    /// </summary>
    public interface SupportsSidEnumeration
    {
    }

    /// <summary>
    /// A token standing for every user (resources published to all users): it names no account.
    /// </summary>
    public class AllUserToken : AccessToken
    {
        /// <summary>
        /// Always null, like GuestToken. Use the token's type, not AccountIdentity, to tell the two
        /// apart.
        /// </summary>
        public AccountIdentity AccountIdentity
        {
            get { return null; }
        }
    }

    /// <summary>
    /// A user's account and password, with the user's SIDs when they are known.
    /// </summary>
    public class PasswordBasedToken : SIDBasedToken
    {
        /// <summary>
        /// Neither argument is checked, so the account and password may be null.
        /// </summary>
        public PasswordBasedToken(AccountIdentity accountIdentity, String password)
        {
            AccountIdentity = accountIdentity;
            Password = password;
            // Starts as an empty array so readers can enumerate GroupSids without a null check.
            // The public setter can still assign null.
            GroupSids = new String[0];
        }

        public AccountIdentity AccountIdentity { get; private set; }

        public String Password { get; private set; }

        /// <summary>
        /// Stays null until a caller sets it. The constructor does not fill it in.
        /// </summary>
        public String UserSid { get; set; }

        public String[] GroupSids { get; set; }
    }
}

namespace com.obrotro.authentication.tokens
{
    /// <summary>
    /// A token proving who the user is, used to authorize requests on the user's behalf.
    /// </summary>
    public interface AccessToken
    {
        /// <summary>The user's account, or null for an anonymous user.</summary>
        AccountIdentity AccountIdentity { get; }
    }

    /// <summary>
    /// The token of an anonymous (guest) user: it names no account.
    /// </summary>
    public class GuestToken : AccessToken
    {
        /// <summary>
        /// Always null, so callers treat a null AccountIdentity as anonymous. AllUserToken also
        /// returns null, so only the token's type tells the two apart.
        /// </summary>
        public AccountIdentity AccountIdentity
        {
            get { return null; }
        }
    }
}

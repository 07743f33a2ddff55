using System;

namespace com.obrotro.authentication
{
    /// <summary>
    /// A user's account within an authority (such as a domain).
    /// </summary>
    public class AccountIdentity
    {
        private readonly String account;
        private readonly String authority;
        private readonly String authorityType;

        /// <param name="account">the account name</param>
        /// <param name="authority">the authority (domain) the account belongs to</param>
        /// <param name="authorityType">the kind of authority, or null when not known</param>
        public AccountIdentity(String account, String authority, String authorityType)
        {
            // None of the three values is checked, so any of them may be null or empty.
            this.account = account;
            this.authority = authority;
            this.authorityType = authorityType;
        }

        public String getAccount()
        {
            return account;
        }

        /// <summary>The account, or defaultValue when there is none.</summary>
        public String getAccount(String defaultValue)
        {
            // Only null falls back to defaultValue. An empty account is returned unchanged.
            return account ?? defaultValue;
        }

        public String getAuthority()
        {
            return authority;
        }

        /// <summary>The authority, or defaultValue when there is none.</summary>
        public String getAuthority(String defaultValue)
        {
            // Only null falls back to defaultValue. An empty authority is returned unchanged.
            return authority ?? defaultValue;
        }

        public String getAuthorityType()
        {
            return authorityType;
        }

        public override String ToString()
        {
            return authority + "\\" + account;
        }
    }
}

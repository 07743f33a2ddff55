using System;

namespace com.obrotro.authentication.tokens
{
    /// <summary>
    /// A ticket an XML service issued for a user's account: it stands for the user's credentials at launch.
    /// </summary>
    public class MPSAuthTicket : AccessToken
    {
        /// <summary>
        /// Neither argument is checked, and both values are fixed once constructed.
        /// </summary>
        public MPSAuthTicket(String ticket, AccountIdentity accountIdentity)
        {
            Ticket = ticket;
            AccountIdentity = accountIdentity;
        }

        public String Ticket { get; private set; }

        public AccountIdentity AccountIdentity { get; private set; }
    }
}

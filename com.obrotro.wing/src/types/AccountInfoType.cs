using System;

namespace com.obrotro.wing.types
{
    /// <summary>
    /// The kinds of account identifier an XML service gives for a user. A type-safe enum.
    /// </summary>
    public sealed class AccountInfoType
    {
        public static readonly AccountInfoType SAM = new AccountInfoType("SAM");
        public static readonly AccountInfoType UPN = new AccountInfoType("UPN");
        public static readonly AccountInfoType SID = new AccountInfoType("SID");

        /// <summary>
        /// Private, so SAM, UPN and SID are the only instances, and Equals is not overridden, so
        /// instances compare by reference.
        /// </summary>
        private AccountInfoType(String type)
        {
            Type = type;
        }

        /// <summary>The identifier's type as the XML service writes it.</summary>
        public String Type { get; private set; }

        public override String ToString()
        {
            return Type;
        }
    }
}

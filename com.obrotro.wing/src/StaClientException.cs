using System;
using com.obrotro.wing.types;

namespace com.obrotro.wing 
{
    ///<summary>
    /// An unchecked exception thrown when the Sta Client throws a StaException
    ///</summary>
    public class StaClientException : SourceIOException
    {
        /// <summary>
        /// Uses a fixed message; the overload below takes a caller-supplied one.
        /// </summary>
        public StaClientException(Exception cause)
            : base("STA Client Exception", cause)
        {
        }

        public StaClientException(String msg, Exception cause)
            : base(msg, cause)
        {
        }
    }
}

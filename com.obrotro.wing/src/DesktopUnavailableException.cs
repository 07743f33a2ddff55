using System;
using com.obrotro.wing.types;

namespace com.obrotro.wing 
{
    /// <summary>
    /// Extends ResourceUnavailable exception to contain additional information
    /// about why the desktop is unavailable.
    /// </summary>
    public class DesktopUnavailableException : ResourceUnavailableException 
    {
        /// <summary>
        /// The message is fixed, and null is passed as the base's second argument. Only ErrorType
        /// varies.
        /// </summary>
        public DesktopUnavailableException(DesktopUnavailableErrorType errorType, Exception cause)
            : base("Desktop unavailable", null, cause)
        {
            ErrorType = errorType;
        }

        public DesktopUnavailableErrorType ErrorType
        {
            get; 
            private set;
        }
    }
}

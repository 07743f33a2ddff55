using System;

namespace com.obrotro.wing.types
{
    /// <summary>
    /// An unchecked exception thrown when talking to a resource source (an XML service, an STA) fails.
    /// </summary>
    public class SourceIOException : Exception
    {
        /// <summary>
        /// Derives from Exception, so no caller is forced to catch it. The cause is kept as
        /// InnerException.
        /// </summary>
        public SourceIOException(String message, Exception cause)
            : base(message, cause)
        {
        }
    }

    /// <summary>
    /// Thrown when a resource cannot be launched because it is not available.
    /// </summary>
    public class ResourceUnavailableException : Exception
    {
        /// <summary>
        /// resourceName may be null when the name is not known. It is not added to the message.
        /// </summary>
        public ResourceUnavailableException(String message, String resourceName, Exception cause)
            : base(message, cause)
        {
            ResourceName = resourceName;
        }

        /// <summary>The name of the unavailable resource, if known.</summary>
        public String ResourceName { get; private set; }
    }
}

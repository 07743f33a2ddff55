namespace Obrotro.Fma.Sdk.Registry
{
    using System;

    /// <summary>
    /// Exception to be thrown when a Service tried to open a Registry key that is not there. This means that some one removed it while the service
    /// was still running. We need to shut down the service since this Calculator Engine Service can serve VMs for a Datacenter (e.g., LocalHost) that
    /// was deleted.
    /// </summary>
    public class RegKeyDeletedException : Exception
    {
        /// <summary>
        /// The message should name the missing key, since the service is expected to shut down.
        /// </summary>
        public RegKeyDeletedException(string message)
            : base(message)
        {
        }
    }
}

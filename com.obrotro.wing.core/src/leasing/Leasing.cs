using System;
using System.Collections.Concurrent;

namespace com.obrotro.wi.types
{
    /// <summary>
    /// Whether an XML service answers from its leased (cached) data while its site database is out of reach.
    /// </summary>
    public enum LeasingStatus
    {
        NotLeasing,
        Leasing
    }

    /// <summary>
    /// Reads the leasing status an XML service writes.
    /// </summary>
    public static class LeasingStatusParser
    {
        /// <summary>The status of that name (in any case); false for an unknown one.</summary>
        public static bool TryParse(string value, out LeasingStatus status)
        {
            // Enum.TryParse alone also accepts numbers and would give an undefined status for "7".
            // IsDefined rejects those, while "1" still reads as Leasing.
            return Enum.TryParse(value, true, out status) && Enum.IsDefined(typeof(LeasingStatus), status);
        }
    }
}

namespace com.obrotro.wing.util.leasing
{
    using com.obrotro.wi.types;

    /// <summary>
    /// The last leasing status known for each service.
    /// </summary>
    public class LeasingStatusTracker<T> where T : class
    {
        /// <summary>
        /// A concurrent map, so statuses can be read and set from several threads without a lock.
        /// The last status set wins.
        /// </summary>
        private readonly ConcurrentDictionary<T, LeasingStatus> statuses = new ConcurrentDictionary<T, LeasingStatus>();

        /// <summary>The service's status: NotLeasing until one is known.</summary>
        public LeasingStatus this[T service]
        {
            get
            {
                LeasingStatus status;
                // A service never set reads as NotLeasing without adding an entry. A null service
                // throws ArgumentNullException.
                return statuses.TryGetValue(service, out status) ? status : LeasingStatus.NotLeasing;
            }
            set
            {
                statuses[service] = value;
            }
        }
    }
}

namespace com.obrotro.wing.core.xmlclient.transactions.nfuse
{
    using com.obrotro.wi.types;

    /// <summary>
    /// A transaction that reads the leasing status from the service's answer.
    /// </summary>
    public interface ILeasingStatusAwareTransaction
    {
        /// <summary>The status the answer carried, null when none.</summary>
        LeasingStatus? LeasingStatus { get; }
    }
}

using com.obrotro.wi.types;
using com.obrotro.wing.util.leasing;

namespace com.obrotro.wing.core.xmlclient.transactions.nfuse
{
    /// <summary>
    /// Extension methods to transactions to support applying status information to associated services.
    /// </summary>
    public static class TransactionExtensions
    {
        /// <summary>
        /// If applicable, apply the transaction's LeasingStatus to the service associated with a specific leasing status tracker.
        /// </summary>
        /// <typeparam name="T">The type of the logon info resource.</typeparam>
        /// <param name="transaction">The transaction instance.</param>
        /// <param name="leasingTracker">The leasing status tracker maintaining the status of the associated service.</param>
        /// <param name="service">The service instance associated with the transaction.</param>
        public static void UpdateLeasingStatus<T>(this ParsedTransaction transaction, LeasingStatusTracker<T> leasingTracker, T service) where T : class 
        {
            // Gets the status from the transaction
            LeasingStatus? leasingStatus = transaction.GetLeasingStatus();

            // If we have a valid service, tracker, and status - update the status to the service.
            if (leasingStatus.HasValue && (leasingTracker != null) && (service != null))
            {
                // The service instance is the key, so a later transaction for the same service
                // replaces the status stored here.
                leasingTracker[service] = leasingStatus.Value;
            }
        }

        /// <summary>
        /// Gets the leasing status from the transaction if available.
        /// </summary>
        /// <param name="transaction">The transaction instance.</param>
        /// <returns>The current leasing status of the transaction.  If no status available, returns null.</returns>
        public static LeasingStatus? GetLeasingStatus(this ParsedTransaction transaction)
        {
            // A transaction that does not implement ILeasingStatusAwareTransaction has no leasing
            // status. The null it returns makes UpdateLeasingStatus a no-op and IsLeasing false.
            ILeasingStatusAwareTransaction leasingTransaction = transaction as ILeasingStatusAwareTransaction;

            if (leasingTransaction == null)
            {
                return null;
            }
            else
            {
                return leasingTransaction.LeasingStatus;
            }
        }

        /// <summary>
        /// Determines if the status of the transaction indicates a leasing cycle.
        /// </summary>
        /// <returns>A value indicating whether the results correspond to a transaction in a leasing cycle.</returns>
        public static bool IsLeasing(this ParsedTransaction transaction)
        {
            LeasingStatus? status = transaction.GetLeasingStatus();

            // A null status and any value other than Leasing both give false.
            return status.HasValue && (status.Value == LeasingStatus.Leasing);
        }
    }
}

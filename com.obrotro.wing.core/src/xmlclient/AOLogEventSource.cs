/*
 * Logs XML-service requests and responses through one shared instance that writes verbose entries
 * to the "AOLog" trace switch. Each method formats one kind of request or response into a single
 * line. IsToggledOff reads the same switch, so callers can check it before gathering arguments.
 */
using System;

namespace Obrotro.DeliveryServices.WingImpl.Adaptors
{
    /// <summary>
    /// The always-on log of the XML-service transactions: their requests and answers, written to the "AOLog" trace
    /// switch at verbose level.
    /// </summary>
    public sealed class AOLogEventSource
    {
        /// <summary>
        /// The only instance; the private constructor prevents others.
        /// </summary>
        public static readonly AOLogEventSource Tracer = new AOLogEventSource();
        private readonly Diagnostics.Tracer log = new Diagnostics.Tracer("AOLog");

        private AOLogEventSource()
        {
        }

        /// <summary>Whether the log is off: callers then skip building its entries.</summary>
        public static bool IsToggledOff
        {
            // The log counts as off whenever the switch is below verbose level.
            get { return !Tracer.log.TraceVerbose; }
        }

        public void EntryTrace(string name)
        {
            log.WriteVerbose("{0}", name);
        }

        public void TicketRequest(string ticketTag, string launchReference, string server)
        {
            log.WriteVerbose("Ticket request tag {0}, launch reference {1}, to {2}", ticketTag, launchReference, server);
        }

        public void TicketResponse(string server)
        {
            log.WriteVerbose("Ticket response from {0}", server);
        }

        public void DisconnectRequest(string deviceId, string ticketTags)
        {
            log.WriteVerbose("Disconnect request for device {0}, tickets {1}", deviceId, ticketTags);
        }

        public void DisconnectResponse(string server)
        {
            log.WriteVerbose("Disconnect response from {0}", server);
        }

        public void ReconnectRequest(string deviceId, string clientType, string[] sessionTypes, string server)
        {
            // Session types are joined with commas, so ["a","b"] logs as "a,b".
            log.WriteVerbose("Reconnect request for device {0}, client type {1}, sessions {2}, to {3}", deviceId, clientType, string.Join(",", sessionTypes), server);
        }

        public void ReconnectResponse(string[] sessions, string server, bool partialFailure)
        {
            // With partialFailure set, " (partial)" follows the session list, as in "Reconnect
            // response from s: x,y (partial)".
            log.WriteVerbose("Reconnect response from {0}: {1}{2}", server, string.Join(",", sessions), partialFailure ? " (partial)" : "");
        }
    }
}

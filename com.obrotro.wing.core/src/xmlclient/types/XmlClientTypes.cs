using System;
using System.Collections.Generic;

namespace com.obrotro.wing.core.xmlclient.types
{
    /// <summary>
    /// A name and a value (a client cookie, an access condition).
    /// </summary>
    public class NameValuePair
    {
        public NameValuePair(string name, string value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; private set; }

        public string Value { get; private set; }
    }

    /// <summary>
    /// The conditions under which the user accesses resources (such as the gateway's SmartAccess filters),
    /// passed to the XML service as the request's session context.
    /// </summary>
    public class AccessConditions
    {
        /// <summary>
        /// Called with no arguments, this gives an empty array, which the converter turns into no
        /// session context.
        /// </summary>
        public AccessConditions(params NameValuePair[] conditions)
        {
            Conditions = conditions;
        }

        public NameValuePair[] Conditions { get; private set; }
    }

    /// <summary>
    /// A transaction that passes the user's access conditions to the XML service.
    /// </summary>
    public interface AccessConditionTransaction
    {
        /// <summary>
        /// Set-only: the conditions must be given before the transaction runs.
        /// </summary>
        AccessConditions AccessConditions { set; }
    }

    /// <summary>
    /// A launch ticket and its tag, as cached by the client.
    /// </summary>
    public class TicketData
    {
        /// <summary>
        /// A launch ticket and its tag, stored as given.
        /// </summary>
        public TicketData(string ticket, string tag)
        {
            Ticket = ticket;
            Tag = tag;
        }

        public string Ticket { get; private set; }

        public string Tag { get; private set; }
    }

    /// <summary>
    /// A user's session with an application, as the XML service reports it for reconnection.
    /// </summary>
    public class App
    {
        /// <summary>
        /// Zones is null when the session has no zone.
        /// </summary>
        public App(string appName, string friendlyName, string hostId, string hostIdType, string sessionId, string serverType, List<string> zones)
        {
            AppName = appName;
            FriendlyName = friendlyName;
            HostId = hostId;
            HostIdType = hostIdType;
            SessionId = sessionId;
            ServerType = serverType;
            Zones = zones;
        }

        public string AppName { get; private set; }

        public string FriendlyName { get; private set; }

        public string HostId { get; private set; }

        public string HostIdType { get; private set; }

        public string SessionId { get; private set; }

        public string ServerType { get; private set; }

        /// <summary>
        /// Null rather than empty when there is no zone.
        /// </summary>
        public List<string> Zones { get; private set; }
    }
}

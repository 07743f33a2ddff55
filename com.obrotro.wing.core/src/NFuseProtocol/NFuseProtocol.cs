/*
 * Declares the protocol's request and response types for XmlMarshall. Every response derives from
 * NFuseResponse, so the error and leasing fields can appear on any answer. Most requests pair
 * credentials with filters such as server, client and session types, a device id and a session
 * context.
 */
using com.obrotro.xml.rt;

namespace com.obrotro.wing.NFuseProtocol
{
    // The NFuse protocol's messages and elements, as XmlMarshall maps them: class TName is element Name,
    // lower-case fields are attributes, the field named like the element is its text, other fields child elements.

    /// <summary>
    /// Writes and reads NFuse protocol documents of the given version.
    /// </summary>
    public class NFuseProtocolMarshaller : XmlMarshall
    {
        /// <summary>
        /// The version string joins major and minor with a dot; for example, 5 and 4 give "5.4".
        /// </summary>
        public NFuseProtocolMarshaller(int versionMajor, int versionMinor)
            : base("NFuseProtocol", versionMajor + "." + versionMinor, typeof(NFuseProtocolMarshaller))
        {
        }
    }

    /// <summary>What every response may carry besides its answer.</summary>
    public abstract class NFuseResponse : XmlMessageBase
    {
        public string ErrorId;
        public TMPSError MPSError;
        public string BrowserError;
        public string[] RemedyHint;
        public string LeasingStatus;
    }

    /// <summary>The answer to a request the service could not take at all.</summary>
    public class TResponseError : NFuseResponse
    {
    }

    /// <summary>
    /// Under the mapping above, this becomes &lt;MPSError type="..."&gt;text&lt;/MPSError&gt;.
    /// </summary>
    public class TMPSError
    {
        public string type;
        public string MPSError;
    }

    public class TCredentials
    {
        public string UserName;
        public TDomain Domain;
        public TID[] ID;
    }

    /// <summary>Credentials that prove themselves: a password, or a link that the service authenticated.</summary>
    public class TSourceCredentials : TCredentials
    {
        public string Password;
        public string LinkAuthenticated;
    }

    public class TDomain
    {
        public string type;
        public string Domain;
    }

    public class TID
    {
        public string type;
        public string ID;
    }

    /// <summary>
    /// AppName is neither lower-case nor named like the element, so it becomes a child:
    /// &lt;Name&gt;&lt;AppName&gt;...&lt;/AppName&gt;&lt;/Name&gt;.
    /// </summary>
    public class TName
    {
        public string AppName;
    }

    public class TClientAddress
    {
        public string addresstype;
        public string ClientAddress;
    }

    /// <summary>
    /// Becomes &lt;ClientCookie name="..."&gt;value&lt;/ClientCookie&gt;.
    /// </summary>
    public class TClientCookie
    {
        public string name;
        public string ClientCookie;
    }

    public class TSessionContext
    {
        public TSessionContextEntry[] SessionContextEntry;
    }

    public class TSessionContextEntry
    {
        public string name;
        public string SessionContextEntry;
    }

    public class TTicketType
    {
        public string TicketType;
    }

    public class TTickets
    {
        public TTicket[] Ticket;
    }

    public class TTicket
    {
        public string tag;
        public string Ticket;
    }

    /// <summary>
    /// This holds its own ErrorId and MPSError, separate from those of the response that contains
    /// it.
    /// </summary>
    public class TUserIdentityInfo
    {
        public string ErrorId;
        public TMPSError MPSError;
        public TID[] ID;
    }

    public class TAppDataSet
    {
        public TAppData[] AppDataList;
    }

    public class TAppData
    {
        public string type;
        public string InName;
        public THostId HostId;
        public string SessionId;
        public string ServerType;
        public string ZoneUid;
    }

    public class THostId
    {
        public string type;
        public string HostId;
    }

    /// <summary>
    /// Has no fields, so the request carries only what XmlMessageBase gives.
    /// </summary>
    public class TRequestCapabilities : XmlMessageBase
    {
    }

    public class TResponseCapabilities : NFuseResponse
    {
        public string[] CapabilityId;
    }

    public class TRequestValidateCredentials : XmlMessageBase
    {
        public TCredentials Credentials;
        public string DesiredInfo;
    }

    public class TResponseValidateCredentials : NFuseResponse
    {
        /// <summary>
        /// The day count is kept as a string and is not parsed here.
        /// </summary>
        public bool ShowPasswordExpiryWarning;
        public string DaysUntilPasswordExpiry;
        public TUserIdentityInfo UserIdentityInfo;
    }

    public class TRequestUserInfo : XmlMessageBase
    {
        public TCredentials Credentials;
        public string DesiredInfo;
    }

    public class TResponseUserInfo : NFuseResponse
    {
        public TUserIdentityInfo UserIdentityInfo;
    }

    public class TRequestTicket : XmlMessageBase
    {
        /// <summary>
        /// Only this request takes TSourceCredentials, which can add a password or an authenticated
        /// link to the user name, domain and IDs.
        /// </summary>
        public TSourceCredentials Credentials;
        public TTicketType TicketType;
        public string TicketTag;
        public int TimetoLive;
        public string LaunchRef;
        public TSessionContext SessionContext;
    }

    public class TResponseTicket : NFuseResponse
    {
        public string Ticket;
    }

    public class TRequestLaunchRef : XmlMessageBase
    {
        public TCredentials Credentials;
        public string TicketTag;
        public string LaunchRefType;
        public string DeviceId;
        public string SessionSharingKey;
        /// <summary>
        /// Unlike TRequestTicket's int, this is nullable, so it can hold no value.
        /// </summary>
        public int? TimetoLive;
        public TSessionContext SessionContext;
    }

    public class TResponseLaunchRef : NFuseResponse
    {
        public string LaunchRef;
    }

    public class TRequestDesktopAssignment : XmlMessageBase
    {
        public TCredentials Credentials;
        public TName Name;
        public TClientAddress ClientAddress;
        public TClientCookie[] ClientCookie;
        public string ClientName;
        public TSessionContext SessionContext;
    }

    public class TResponseDesktopAssignment : NFuseResponse
    {
        public string DesktopHostName;
    }

    public class TRequestReconnectSessionData : XmlMessageBase
    {
        public TCredentials Credentials;
        public string[] ServerType;
        public string[] ClientType;
        public string[] SessionType;
        public string DeviceId;
        public string ClientName;
        public TSessionContext SessionContext;
    }

    public class TResponseReconnectSessionData : NFuseResponse
    {
        public TAppDataSet[] AppDataSet;
    }

    /// <summary>
    /// Has the same fields as TRequestLogoffUserSessions. The class, and so the element name, is
    /// what tells the two operations apart.
    /// </summary>
    public class TRequestDisconnectUserSessions : XmlMessageBase
    {
        public TCredentials Credentials;
        public string[] ServerType;
        public string[] ClientType;
        public string DeviceId;
        public string ClientName;
        public TTickets Tickets;
        public TSessionContext SessionContext;
    }

    /// <summary>
    /// Has no fields of its own, so it carries only the common NFuseResponse fields.
    /// </summary>
    public class TResponseDisconnectUserSessions : NFuseResponse
    {
    }

    public class TRequestLogoffUserSessions : XmlMessageBase
    {
        public TCredentials Credentials;
        public string[] ServerType;
        public string[] ClientType;
        public string DeviceId;
        public string ClientName;
        public TTickets Tickets;
        public TSessionContext SessionContext;
    }

    public class TResponseLogoffUserSessions : NFuseResponse
    {
    }
}

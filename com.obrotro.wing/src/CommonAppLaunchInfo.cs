using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text;
using com.obrotro.wing.types;

namespace com.obrotro.wing
{
    /**
     * WING-internal representation of common application launch information for a WI resource. 
     * 
     * This would be applicable to both an RDP based native app as well as an ICA or OnlineMedia native app.
     */
    public abstract class CommonAppLaunchInfo
    {

        // System keys
        protected Dictionary<string, object> parameters = new Dictionary<string, object>();
        private const string KeyInternalName = "InternalName";
        private const string KeyFriendlyName = "FriendlyName";
        private const string KeyPublisherName = "PublisherName";
        private const string KeyNameOfSource = "NameOfSource";
        private const string KeyCommandLine = "CommandLine";
        private const string KeyShowDesktopViewer = "ShowDesktopViewer";
        private const string KeyId = "Id";
        private const string KeyHasClientHostedApps = "HasClientHostedApps";
        private const string KeyUseRTWIMode = "UseRTWIMode";
        private const string KeyUseConnectionBar = "UseConnectionBar";

        /// <summary>
        /// Every key is seeded here so getParameter never throws KeyNotFoundException for a known
        /// key. ShowDesktopViewer must start as false because its getter unboxes to a non-nullable
        /// bool.
        /// </summary>
        protected CommonAppLaunchInfo()
        {
            parameters[KeyInternalName] = null;
            parameters[KeyFriendlyName] = null;
            parameters[KeyPublisherName] = "";
            parameters[KeyNameOfSource] = "";
            parameters[KeyCommandLine] = null;
            parameters[KeyShowDesktopViewer] = false;
            parameters[KeyId] = null;
            parameters[KeyHasClientHostedApps] = null;
            parameters[KeyUseRTWIMode] = null;
            parameters[KeyUseConnectionBar] = null;
        }

        /// <summary>
        /// Accepts any key, so derived classes can add their own entries. The getters cast the
        /// stored object, so a value of the wrong type only fails when it is read.
        /// </summary>
        protected internal virtual void setParameter(string key, object value)
        {
            parameters[key] = value;
        }

        protected object getParameter(string key)
        {
            // Throws KeyNotFoundException for a key that was never seeded or set.
            return parameters[key];
        }

        /// <summary>
        /// Internal name for the application or desktop being launched.
        /// 
        /// For applications this is the value (in web access) of the X-Obrotro-AppInstanceId
        /// HTTP header.
        /// </summary>
        public String InternalName
        {
            // Returns null until a value is assigned, even though the setter rejects null.
            get { return (String)getParameter(KeyInternalName); }
            set
            {
                // Both null and "" are rejected.
                if (string.IsNullOrEmpty(value))
                {
                    throw new ArgumentOutOfRangeException("value");
                }
                setParameter(KeyInternalName, value);
            }
        }

        /// <summary>
        /// STA Services only - flag indicating whether client-side hosting is required 
        /// for the launching application
        /// </summary>
        public bool? HasClientHostedApps
        {
            // A stored null unboxes to a null bool?, meaning the flag was not specified.
            get { return (bool?)getParameter(KeyHasClientHostedApps); }
            set { setParameter(KeyHasClientHostedApps, value); }
        }

        /// <summary>
        /// STA Services only - flag indicating whether STA should operate in RTWI mode 
        /// for the launching application
        /// </summary>
        public bool? UseRTWIMode
        {
            get { return (bool?)getParameter(KeyUseRTWIMode); }
            set { setParameter(KeyUseRTWIMode, value); }
        }

        /// <summary>
        /// STA Services only - flag indicating whether the client should use the connection bar
        /// for the launching application
        /// </summary>
        public bool? UseConnectionBar
        {
            get { return (bool?)getParameter(KeyUseConnectionBar); }
            set { setParameter(KeyUseConnectionBar, value); }
        }

        /// <summary>
        /// Desired friendly name to display in windows for the launched application.
        /// </summary>
        public String FriendlyName
        {
            get { return (String)getParameter(KeyFriendlyName); }
            set { setParameter(KeyFriendlyName, value); }
        }


        /// <summary>
        /// ID for the application or desktop being launched.
        /// 
        /// For apps this is the value of the X-Obrotro-AppInstanceId header,
        /// and for desktops it is the value of X-Obrotro-DesktopId header.
        /// </summary>
        public String Id
        {
            get { return (String)getParameter(KeyId); }
            set { setParameter(KeyId, value); }
        }


        /// <summary>
        /// Name of the publishing source of the application being launched. This lets the Launch
        /// client group the application with other launching apps from the same source in the
        /// MRU list and taskbar.
        /// </summary>
        public String PublisherName
        {
            get { return (String)getParameter(KeyPublisherName); }
            // Null is stored as "", so this property never reads back as null.
            set { setParameter(KeyPublisherName, value ?? ""); }
        }

        /// <summary>
        /// Name of the application being launched
        /// </summary>
        public String NameOfSource
        {
            get { return (String)getParameter(KeyNameOfSource); }
            set
            {
                // Only null is rejected; an empty string is accepted.
                if (value == null)
                { 
                    throw new ArgumentNullException("value");
                }
                setParameter(KeyNameOfSource, value); 
            }
        }


        /// <summary>
        /// Command line to be passed to the launched application
        /// </summary>
        public String CommandLine
        {
            get { return (String)getParameter(KeyCommandLine); }
            set { setParameter(KeyCommandLine, value); }
        }

        /// <summary>
        /// Flag indicating whether a desktop viewer should be launched after a
        /// successful launch of the app. May be true for application launches if a monitor
        /// check is force and the specified bounds are not supported
        /// </summary>
        public bool ShowDesktopViewer
        {
            // Throws if anything other than a bool was stored under this key through setParameter.
            get { return (bool)getParameter(KeyShowDesktopViewer); }
            set { setParameter(KeyShowDesktopViewer, value); }
        }

        [Localizable(false)]
        public override string ToString()
        {
            // The header is fixed, so derived types print the same header, but their extra keys
            // are listed too.
            StringBuilder sb = new StringBuilder("CommonAppLaunchInfo:\n");
            // Dictionary enumeration order is not guaranteed, so the line order may vary.
            foreach (KeyValuePair<String, object> entry in parameters)
            {
                sb.AppendFormat("{0}: {1}\n", entry.Key, entry.Value ?? "(null)");
            }
            return sb.ToString();
        }
    }
}

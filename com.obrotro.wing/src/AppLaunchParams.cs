using System;
using com.obrotro.wing.types;

namespace com.obrotro.wing
{
    /// <summary>
    /// Encapsulation of additional parameters that are used to launch apps
    /// </summary>
    public sealed class AppLaunchParams
    {
        /// <summary>
        /// The desired client type to launch for
        /// </summary>
        private ClientType launchClientType;

        /// <summary>
        /// Constructs a new AppLaunchParams object
        /// </summary>
        /// <param name="launchClientType"> The client type used to launch for</param>
        public AppLaunchParams(ClientType launchClientType)
        {
            // Assigned through the property so its null check runs; a null client type makes
            // construction throw.
            LaunchClientType = launchClientType;

            // Always non-null after construction, so ApplyIcaOverride can call UpdateWith without
            // a check.
            LaunchOverride = new LaunchOverride();
        }

        /// <summary>
        /// Or Overrides the meta data content with overridingParams
        /// </summary>
        /// <param name="icaOverrideFile">The ica which is the basis of overriding</param>
        /// <param name="appId">The Application Id</param>
        public void ApplyIcaOverride(ICAFile icaOverrideFile, string appId)
        {
            // A null file leaves both IcaOverride and LaunchOverride unchanged.
            if (icaOverrideFile == null)
                return;
            // setAppName and overrideWith are called on this new instance, not on the argument.
            var newIca = new ICAFile(icaOverrideFile);
            newIca.setAppName(appId);
            // Must run before IcaOverride is reassigned, so the earlier value is passed in and
            // repeated calls chain. On the first call it is still null.
            newIca.overrideWith(IcaOverride);
            IcaOverride = newIca;
            // Built from the argument rather than newIca, so the earlier IcaOverride does not feed
            // into this data.
            var overrideData = icaOverrideFile.convertToLaunchOverride(appId);
            LaunchOverride.UpdateWith(overrideData);
        }
        /// <summary>
        /// Has the launch overriding parameters
        /// </summary>
        public LaunchOverride LaunchOverride
        {
            get;
            private set;
        }

        /// <summary>
        /// Has the ica file with overriding parameters
        /// typically used for SDK+ launches
        /// </summary>
        public ICAFile IcaOverride
        {
            get;
            private set;
        }

        /// <summary>
        /// Specifies the client type used to generate the launch data.
        /// 
        /// For SDK and Native apps this will typically be > ClientType.Web.
        /// For other apps this will typically be ClientType.Web.
        /// </summary>
        public ClientType LaunchClientType
        {
            get { return launchClientType; }
            set
            {
                // Keeps LaunchClientType non-null for the object's whole life.
                if (value == null)
                {
                    throw new ArgumentException("clientType cannot be null");
                }
                launchClientType = value;
            }
        }



        /// <summary>
        /// In case of SDK apps specifies 'SDK' string ; In case of Native Apps the client identifier string
        /// </summary>
        public ClientType PrimaryClientType { get; set; }

        /// <summary>
        /// Tells us explicitly whether we require to do an online App Launch or not
        /// </summary>
        public Boolean SupportOfflineStreamingLaunch { get; set; }

        /// <summary>
        /// Retry key in case of RtwSDK launches
        /// </summary>
        public String LaunchRetryKey { get; set; }

        /// <summary>
        /// Ica file only for RtwSDK launches
        /// </summary>
        public String IcaTemplate { get; set; }

        /// <summary>
        /// Pre launch nominator
        /// </summary>
        public Boolean? IsPrelaunch { get; set; }

        /// <summary>
        /// This flag turns off auto log off on session exit
        /// </summary>
        public Boolean? DisableAutoLogoff { get; set; }

        public Guid? TenantId { get; set; }

        public string AnonymousUserId { get; set; }

        /// <summary>
        /// Product name from user agent header
        /// </summary>
        public String Product { get; set; }

        public String RestrictPoPs { get; set; }

        /// <summary>
        /// Store guid currently required for sdk apps only
        /// </summary>
        public String FeedGuid { get; set; }
    }
}

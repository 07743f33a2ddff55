/*
 * Exercises the wing configuration and launch types through xUnit facts: AppLaunchInfo defaults
 * and its session sharing key, ICA override merging, ClientParams ordering, connection, farm, STA
 * and gateway route settings, zone preferences with the HdxOverUdp toggle, and EuemMetrics with
 * SearchStatus precedence. Small nested classes supply a fixed access token, a toggle state that
 * enables one feature, a hosted request carrying a zone preference header and an empty STA client,
 * so each fact can run without outside services. The zone fact changes process-wide state,
 * HttpContext.Current and the service locator registration, and sets both back to null before it
 * ends.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Web;
using System.Web.Hosting;
using com.obrotro.authentication;
using com.obrotro.authentication.tokens;
using com.obrotro.wing.config;
using com.obrotro.wing.core;
using com.obrotro.wing.types;
using com.obrotro.wing.util;
using com.obrotro.wing.webpn;
using Obrotro.DeliveryServices.Framework.FeatureToggle;
using Obrotro.DeliveryServices.ServiceLocator;
using Xunit;

namespace com.obrotro.wing.Tests
{
    public class WingTests
    {
        /// <summary>
        /// Reports the same account and domain on every call; those two values appear in the second
        /// sharing key the first fact checks.
        /// </summary>
        private class UserToken : AccessToken
        {
            public AccountIdentity AccountIdentity
            {
                get { return new AccountIdentity("alice", "SALES", null); }
            }
        }

        /// <summary>
        /// Enables only HdxOverUdpFeatureToggle, so IsFeatureEnabled turns from false to true once
        /// this state is registered.
        /// </summary>
        private class Toggles : IFeatureToggleState
        {
            public bool IsEnabled(string featureName)
            {
                return featureName == HdxOverUdpUtilities.HdxOverUdpFeatureToggle;
            }
        }

        /// <summary>
        /// Hosted request whose only extra header is the zone preference header; the value mixes
        /// spaces and an empty entry between commas, and the zone fact expects a, b and c back with
        /// the spaces trimmed and the blank entry dropped.
        /// </summary>
        private class ZoneRequest : SimpleWorkerRequest
        {
            public ZoneRequest() : base("/", "/tmp", "page", "", TextWriter.Null)
            {
            }

            public override string[][] GetUnknownRequestHeaders()
            {
                return new[] { new[] { ZonesPreferenceUtils.ZonePreferenceHeaderName, "a, b,,c,d" } };
            }
        }

        /// <summary>
        /// Empty client; the routes only need an object to hold and compare.
        /// </summary>
        private class StaClient : IStaClient
        {
        }

        [Fact]
        public void AppLaunchInfoDefaultsProtectionPrintingAndSessionSharingKey()
        {
            // A fresh instance is expected to carry every default asserted below, with no server,
            // no id and printing left unset (null).
            var info = new AppLaunchInfo();
            Assert.Same(ColorDepth.COLOR_TRUE, info.ColorDepth);
            Assert.Same(EncryptionLevel.BASIC, info.EncryptionLevel);
            Assert.True(info.DisplaySize.IsFullScreen);
            Assert.Same(ProxyType.AUTO, ((SimpleProxySpecification)info.NetworkProxy).ProxyType);
            Assert.Equal("en", info.Locale.Name);
            Assert.True(info.IncludeClientName);
            Assert.Null(info.ServerAddress);
            Assert.Null(info.Id);
            Assert.Null(info.ClientPrintingEnabled);
            // With only defaults, the key holds Anonymous where the token's identity goes and
            // empty fields elsewhere.
            Assert.Equal("8-Encrypt--Anonymous-Client--Off-On---", info.generateSessionSharingKey());

            // ClientPrintingEnabled stays null until a printer setting is assigned, then follows
            // them: false with port mapping off, true once spooling is on even though port mapping
            // is still off.
            info.ClientPrinterPortMapping = false;
            Assert.False(info.ClientPrintingEnabled);
            info.ClientPrinterSpooling = true;
            Assert.True(info.ClientPrintingEnabled);

            info.AccessToken = new UserToken();
            info.AudioQuality = AudioQuality.LOW;
            info.PublisherName = "Farm";
            info.COMPortMappingEnabled = true;
            // Compared with the default key, the token's domain and account replace Anonymous, the
            // publisher name fills the next field, and more of the trailing fields carry values.
            Assert.Equal("8-Encrypt-2-SALES-alice-Farm-Off-On-On-Off-On", info.generateSessionSharingKey());

            // Once protected, EncryptionLevel refuses changes with InvalidOperationException,
            // while ClientName still accepts a new value.
            info.IsProtected = true;
            Assert.Throws<InvalidOperationException>(() => info.EncryptionLevel = EncryptionLevel.RC5_40);
            info.ClientName = "still allowed";
            // A null token is refused with ArgumentException.
            Assert.Throws<ArgumentException>(() => info.AccessToken = null);
        }

        [Fact]
        public void ApplyIcaOverrideMergesTheFilesForTheApplication()
        {
            var launch = new AppLaunchParams(ClientType.SDK);
            // A null override leaves IcaOverride null and adds nothing to LaunchOverride.
            launch.ApplyIcaOverride(null, "App");
            Assert.Null(launch.IcaOverride);
            Assert.Empty(launch.LaunchOverride.Values);

            // Both overrides name their section Old; the second uses CRLF endings and overlaps
            // DesiredColor.
            launch.ApplyIcaOverride(ICAFile.Parse("[ApplicationServers]\nOld=\n[Old]\nDesiredColor=8\nTWIMode=On\n"), "App");
            launch.ApplyIcaOverride(ICAFile.Parse("[ApplicationServers]\r\nOld=\r\n[Old]\r\nDesiredColor=4\r\nKeyboardTimer=50\r\n"), "App");

            // The merged file renames the section to the application name App, keeps
            // DesiredColor=8 from the first file over 4 from the second, adds KeyboardTimer, and
            // writes keys in the order DesiredColor, KeyboardTimer, TWIMode with CRLF endings.
            Assert.Equal("[ApplicationServers]\r\nApp=\r\n[App]\r\nDesiredColor=8\r\nKeyboardTimer=50\r\nTWIMode=On\r\n", launch.IcaOverride.ToString());
            // LaunchOverride instead holds DesiredColor=4, the value from the later file.
            Assert.Equal(new Dictionary<string, string> { { "DesiredColor", "4" }, { "TWIMode", "On" }, { "KeyboardTimer", "50" } }, launch.LaunchOverride.Values);
            Assert.Throws<ArgumentException>(() => launch.LaunchClientType = null);
        }

        [Fact]
        public void ClientParamsKeepSortedStringAndLiteralValues()
        {
            var parameters = new ClientParams();
            parameters.setStringParam("b", null);
            parameters.setLiteralParam("a", "x y");
            parameters.setStringParam("c", "3");
            // The copy is taken before c is removed, so it still lists c while the original does
            // not.
            var copy = new ClientParams(parameters);
            parameters.removeParam("c");

            // A null string value reads back as the empty string.
            Assert.Equal("", parameters.getParam("b"));
            Assert.True(parameters.isLiteralParam("a"));
            Assert.False(parameters.isLiteralParam("b") || parameters.isLiteralParam("missing"));
            Assert.Null(parameters.getParam("c"));
            // Names come back sorted: a was added after b but is listed first.
            Assert.Equal(new[] { "a", "b" }, parameters.GetNames());
            // ToString tags literal values L: and string values S:, pairs in name order.
            Assert.Equal("[(a,L:x y)(b,S:)(c,S:3)]", copy.ToString());
            Assert.Throws<ArgumentException>(() => new ClientParams(null));
        }

        [Fact]
        public void ConnectionFarmStaAndRouteConfiguration()
        {
            var config = new MPSConnectionConfig("xml.example:8080");
            // A host with a port is kept as given; without a port, or with port 0, the port
            // becomes 80.
            Assert.Equal("xml.example:8080", config.Address.Address);
            Assert.Equal(80, new MPSConnectionConfig("xml.example").Address.Port);
            Assert.Equal(80, new MPSConnectionConfig(new ServiceAddress("xml.example", 0)).Address.Port);
            config.Port = 81;
            // The expected value spells the host in capitals, so this equality does not depend on
            // host name case.
            Assert.Equal(new ServiceAddress("XML.example:81", 0), config.Address);
            // An address with no host and an empty address string are both rejected.
            Assert.Throws<ArgumentException>(() => new MPSConnectionConfig(new ServiceAddress(80)));
            Assert.Throws<ArgumentException>(() => new MPSConnectionConfig(""));
            Assert.Equal("xml.example:81", config.GetFriendlyLocationString());

            // Only absolute web URLs pass: https with a query string is valid, while an ftp scheme
            // or a bare host is not.
            Assert.True(MPSConnectionConfig.IsValidServiceUrl("https://dc.example/Citrix?x=1"));
            Assert.False(MPSConnectionConfig.IsValidServiceUrl("ftp://dc.example/"));
            Assert.False(MPSConnectionConfig.IsValidServiceUrl("dc.example"));
            // Setters reject a non-URL service URL, the PN path scripts, an empty admin path and a
            // null transport with ArgumentException.
            Assert.Throws<ArgumentException>(() => config.ServiceUrl = "not a url");
            Assert.Throws<ArgumentException>(() => config.PNPath = "scripts");
            Assert.Throws<ArgumentException>(() => config.AdminPath = "");
            Assert.Throws<ArgumentException>(() => config.Transport = null);
            // An empty secret is accepted while validation is off; once validation is enabled the
            // same value throws, so these two lines only pass in this order.
            config.XMLValidationSecret = "";
            config.XMLValidationEnabled = true;
            Assert.Throws<ArgumentException>(() => config.XMLValidationSecret = "");

            // The copy constructor yields an equal object with the same hash; the lines below show
            // that both ServiceUrl and Transport take part in equality.
            var copy = new MPSConnectionConfig(config);
            Assert.Equal(config, copy);
            Assert.Equal(config.GetHashCode(), copy.GetHashCode());
            Assert.NotEqual(config, new MPSConnectionConfig(config) { ServiceUrl = "http://dc.example:8000/path" });
            copy.Transport = XMLServiceTransport.HTTPS;
            Assert.NotEqual(config, copy);
            copy.ServiceUrl = "http://dc.example:8000/path";
            // With ServiceUrl set, the friendly location is the URL and the host name comes from
            // it; the original, without one, still reports the host from its address.
            Assert.Equal("http://dc.example:8000/path", copy.GetFriendlyLocationString());
            Assert.Equal("dc.example", copy.GetHostName());
            Assert.Equal("xml.example", config.GetHostName());

            // A farm built from a name gets the default farm type asserted here and lists the
            // single connection added.
            var farm = new MPSFarmConfig("Farm");
            farm.addConnection(config);
            Assert.Same(FarmType.XenApp, farm.FarmType);
            Assert.Single(farm.Connections);
            // A null service URL and an empty farm name throw ArgumentNullException rather than
            // ArgumentException.
            Assert.Throws<ArgumentNullException>(() => farm.addServiceUrl(null));
            Assert.Throws<ArgumentNullException>(() => new MPSFarmConfig(""));

            var group = new STAGroup();
            group.StaURLs.Add(new STAElement("https://sta1/"));
            // Copy constructors give equal groups and elements, including the validation flag and
            // secret.
            Assert.Equal(group, new STAGroup(group));
            group.StaURLs[0].StaValidationEnabled = true;
            group.StaURLs[0].StaValidationSecret = "secret";
            Assert.Equal(group.StaURLs[0], new STAElement(group.StaURLs[0]));

            var sta = new StaClient();
            // A route built from HostAndPort equals one built from the separate host and port; a
            // null port becomes 443.
            var route = new SGConnectionRoute(new HostAndPort("gateway", 8443), sta);
            Assert.Equal(new SGConnectionRoute("gateway", 8443, sta), route);
            Assert.Equal(443, new SGConnectionRoute("gateway", null, sta).GatewayPort);
            // An inner route with UseAlternateAddress makes the gateway route report it too and
            // stops it equalling a route without one.
            route.InternalRoute = new SimpleConnectionRoute { UseAlternateAddress = true };
            Assert.True(route.UseAlternateAddress);
            Assert.NotEqual(new SGConnectionRoute("gateway", 8443, sta), route);
            ConnectionRouteExtensions.AddressTranslator ica, cgp;
            route.GetAddressTranslators(out ica, out cgp);
            Assert.Null(ica);
            // A null STA client throws ArgumentNullException.
            Assert.Throws<ArgumentNullException>(() => new SGConnectionRoute("gateway", null, null));
        }

        [Fact]
        public void ZonePreferencesComeFromTheCurrentRequestAndHdxOverUdpFromTheToggles()
        {
            HttpContext.Current = null;
            // With no current context the preference list is empty rather than an error.
            Assert.Empty(ZonesPreferenceUtils.GetZonePreferencesFromCurrentHttpContext());
            HttpContext.Current = new HttpContext(new ZoneRequest());
            try
            {
                Assert.Equal(new[] { "a", "b", "c" }, ZonesPreferenceUtils.GetZonePreferencesFromCurrentHttpContext());
            }
            finally
            {
                // Resetting in finally keeps the static context from reaching other tests even if
                // the assertion fails.
                HttpContext.Current = null;
            }

            // With no toggle state registered the feature reads as off; the last line clears the
            // registration again for later tests.
            ServiceLocation.RegisterInstance<IFeatureToggleState>(null);
            Assert.False(HdxOverUdpUtilities.IsFeatureEnabled());
            ServiceLocation.RegisterInstance<IFeatureToggleState>(new Toggles());
            Assert.True(HdxOverUdpUtilities.IsFeatureEnabled());
            ServiceLocation.RegisterInstance<IFeatureToggleState>(null);
        }

        [Fact]
        public void EuemMetricsTimingsValuesAndSearchStatusPrecedence()
        {
            // Every timing is measured from one fixed instant so the expected durations are exact.
            var start = new DateTime(2026, 12, 11, 10, 0, 0, DateTimeKind.Utc);
            var metrics = new EuemMetrics(start);
            // No StartMetricTiming call precedes this, yet LPWD comes out as 3 seconds, so this
            // timing runs from the instant given to the constructor.
            metrics.EndMetricTiming(EuemMetrics.LAUNCH_PAGE_DURATION, start.AddSeconds(3));
            // Started but never ended, so no NRWD-style entry appears among the durations below.
            metrics.StartMetricTiming(EuemMetrics.NAME_RESOLUTION_DURATION, start);
            metrics.SetMetricDuration(EuemMetrics.TICKET_REQUEST_DURATION, TimeSpan.FromMilliseconds(250));
            metrics.SetMetricValue(EuemMetrics.START_SCD_VALUE, start);
            // Writing 0 after 5 leaves no entry for this value in GetValueMetrics.
            metrics.SetMetricValue(EuemMetrics.START_IFDCD_VALUE, 5);
            metrics.SetMetricValue(EuemMetrics.START_IFDCD_VALUE, 0);

            // Durations are keyed by short codes (LPWD, TRWD), not by the constant names used to
            // record them.
            Assert.Equal(new Dictionary<string, TimeSpan> { { "LPWD", TimeSpan.FromSeconds(3) }, { "TRWD", TimeSpan.FromMilliseconds(250) } }, metrics.GetDurationMetrics());
            // The DateTime value is stored as the same number ToEuemTimestamp gives for start.
            Assert.Equal(new Dictionary<string, long> { { "startSCD", 1796983200000L } }, metrics.GetValueMetrics());
            Assert.Equal(1796983200000L, EuemMetrics.ToEuemTimestamp(start));
            // Starting a running timing, ending a finished one, ending an unknown name, ending one
            // set by duration, and setting a duration twice all throw InvalidOperationException.
            Assert.Throws<InvalidOperationException>(() => metrics.StartMetricTiming(EuemMetrics.NAME_RESOLUTION_DURATION, start));
            Assert.Throws<InvalidOperationException>(() => metrics.EndMetricTiming(EuemMetrics.LAUNCH_PAGE_DURATION, start));
            Assert.Throws<InvalidOperationException>(() => metrics.EndMetricTiming("missing", start));
            Assert.Throws<InvalidOperationException>(() => metrics.EndMetricTiming(EuemMetrics.TICKET_REQUEST_DURATION, start));
            Assert.Throws<InvalidOperationException>(() => metrics.SetMetricDuration(EuemMetrics.TICKET_REQUEST_DURATION, TimeSpan.Zero));
            Assert.True(new EuemMetrics().GetDurationMetrics().Count == 0);

            // PARTIAL_TEMP outranks PARTIAL_PERSISTENT, a status never outranks itself, and a null
            // argument throws ArgumentException.
            Assert.True(SearchStatus.PARTIAL_TEMP.isHigherPrecedenceThan(SearchStatus.PARTIAL_PERSISTENT));
            Assert.False(SearchStatus.OK.isHigherPrecedenceThan(SearchStatus.OK));
            Assert.Throws<ArgumentException>(() => SearchStatus.OK.isHigherPrecedenceThan(null));
        }
    }
}

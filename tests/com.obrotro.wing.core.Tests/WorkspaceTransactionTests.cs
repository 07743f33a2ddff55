/*
 * Drives workspace XML transactions, desktop assignment, reconnect listing, disconnect, logoff,
 * capability discovery and leasing status, against a local XML service whose session state carries
 * across the calls inside each using block. Sessions runs a ReconnectTransaction for a token and
 * device and returns the session application names, so a fact can see how earlier transactions
 * changed that state. The desktop fact registers a toggle state for the app protection control and
 * clears it in finally; the leasing fact starts two services with different leasing status
 * arguments.
 */
using System.Linq;
using System.Threading.Tasks;
using com.obrotro.authentication;
using com.obrotro.authentication.tokens;
using com.obrotro.wi.types;
using com.obrotro.wing.core.mpssource;
using com.obrotro.wing.core.xmlclient;
using com.obrotro.wing.core.xmlclient.transactions.nfuse;
using com.obrotro.wing.core.xmlclient.types;
using com.obrotro.wing.types;
using com.obrotro.wing.util.leasing;
using Obrotro.DeliveryServices.Framework.FeatureToggle;
using Obrotro.DeliveryServices.ServiceLocator;
using Xunit;

namespace com.obrotro.wing.core.Tests
{
    public class WorkspaceTransactionTests
    {
        private static readonly IOConfig Io = new IOConfig();
        /// <summary>
        /// Both tokens are in domain CORP; Alice and Bob own different sessions and desktops in the
        /// service.
        /// </summary>
        private static readonly PasswordBasedToken Alice = new PasswordBasedToken(new AccountIdentity("alice", "CORP", null), "Wonder1and");
        private static readonly PasswordBasedToken Bob = new PasswordBasedToken(new AccountIdentity("bob", "CORP", null), "Build3r!");

        /// <summary>
        /// Enables only the app protection control feature.
        /// </summary>
        private class AppProtectionOn : IFeatureToggleState
        {
            public bool IsEnabled(string featureName)
            {
                return featureName == "Obrotro.StoreFront.AppProtectionPolicy.Control";
            }
        }

        /// <summary>
        /// Client name, client type and server type are fixed; withActive adds active sessions and
        /// withCurrentEndpoint adds the calling device's own sessions.
        /// </summary>
        private static string[] Sessions(MPSService service, PasswordBasedToken token, string device, bool withActive, bool withCurrentEndpoint)
        {
            var reconnect = new ReconnectTransaction(Io, service, token, device, "CLIENT", "ica30", "win32", withActive, withCurrentEndpoint);
            reconnect.transact();
            return reconnect.ReconnectAppData.Select(app => app.AppName).ToArray();
        }

        [Fact]
        public void DesktopAssignmentAssignsAFreeDesktopOrSaysNoneIsFree()
        {
            using (var xml = new XmlServiceStandIn())
            {
                // AppProtectionCapable is set, but with the toggle off the log must not mention
                // it.
                var assignment = new DesktopAssignmentTransaction(Io, xml.Service) { AccessToken = Alice, NameToAssign = "Windows 11", AppProtectionCapable = true };
                assignment.transact();
                Assert.Equal("WIN11-02.corp.example", assignment.DesktopHostName);
                Assert.DoesNotContain("Obrotro-AppProtection-Capable", xml.Log);

                // With no free desktop the transaction throws DesktopUnavailableException whose
                // inner status exception carries domain\account and the display name.
                var error = Assert.Throws<DesktopUnavailableException>(() =>
                    new DesktopAssignmentTransaction(Io, xml.Service) { AccessToken = Alice, NameToAssign = "Windows 10", DesktopDisplayName = "Windows 10 Desktop" }.transact());
                Assert.Same(DesktopUnavailableErrorType.NO_AVAILABLE_WORKSTATION, error.ErrorType);
                Assert.Equal(new[] { @"CORP\alice", "Windows 10 Desktop" }, ((TransactionStatusException)error.InnerException).Args);

                // Once the toggle is on, the capable flag is sent as a session context entry;
                // finally clears the registration so later tests see no toggle state.
                ServiceLocation.RegisterInstance<IFeatureToggleState>(new AppProtectionOn());
                try
                {
                    var capable = new DesktopAssignmentTransaction(Io, xml.Service) { AccessToken = Bob, NameToAssign = "Windows 11", AppProtectionCapable = true };
                    capable.transact();
                    Assert.Equal("WIN11-01.corp.example", capable.DesktopHostName);
                    Assert.Contains("<SessionContextEntry name=\"Obrotro-AppProtection-Capable\">True</SessionContextEntry>", xml.Log);
                }
                finally
                {
                    ServiceLocation.RegisterInstance<IFeatureToggleState>(null);
                }
                // An assignment without a desktop name fails with InternalException.
                Assert.Throws<InternalException>(() => new DesktopAssignmentTransaction(Io, xml.Service) { AccessToken = Alice }.transact());
            }
        }

        [Fact]
        public void ReconnectListsTheSessionTypesAskedFor()
        {
            using (var xml = new XmlServiceStandIn())
            {
                // Disconnected sessions alone give Excel; adding active ones puts Word first, and
                // the log lists the session types in that order.
                Assert.Equal(new[] { "Excel" }, Sessions(xml.Service, Alice, "laptop-7", false, false));
                Assert.Equal(new[] { "Word", "Excel" }, Sessions(xml.Service, Alice, "laptop-7", true, false));
                Assert.Contains("<SessionType>active</SessionType><SessionType>disconnected</SessionType><DeviceId>", xml.Log);

                // Two discovery calls send only one capabilities request, so the second reuses
                // what the first found.
                CapabilitiesDiscoverer.discoverCapabilities(xml.Service, Io, Alice, null);
                CapabilitiesDiscoverer.discoverCapabilities(xml.Service, Io, Alice, null);
                Assert.Single(xml.Log.Split('\n'), line => line.StartsWith("<RequestCapabilities"));
                // Adding the current endpoint puts Notepad first; this request lists
                // active-preserve, disconnected and current-endpoint.
                Assert.Equal(new[] { "Notepad", "Word", "Excel" }, Sessions(xml.Service, Alice, "laptop-7", true, true));
                Assert.Contains("<SessionType>active-preserve</SessionType><SessionType>disconnected</SessionType><SessionType>current-endpoint</SessionType>", xml.Log);

                var partial = new ReconnectTransaction(Io, xml.Service, Bob, "kiosk-1", "KIOSK1", "ica30", "win32", false, false);
                partial.transact();
                // This account's answer sets the partial failure flag and still returns its one
                // session, whose fields are checked in order.
                Assert.True(partial.WorkspaceControlPartialFailure);
                var paint = partial.ReconnectAppData.Single();
                Assert.Equal(new object[] { "Paint", "201", "VDA03", "name", "win32", "zone-eu" },
                    new object[] { paint.AppName, paint.SessionId, paint.HostId, paint.HostIdType, paint.ServerType, paint.Zones.Single() });
            }
        }

        [Fact]
        public async Task DisconnectAndLogoffEndTheDevicesSessions()
        {
            using (var xml = new XmlServiceStandIn())
            {
                // Disconnecting desktop-3 leaves Word listed among disconnected sessions next to
                // Excel.
                new DisconnectTransaction(Io, xml.Service, Alice, "desktop-3", "DESKTOP3", "ica30", "win32").transact();
                Assert.Equal(new[] { "Word", "Excel" }, Sessions(xml.Service, Alice, "laptop-7", false, false));

                // Logoff from desktop-3 also sends the tickets to invalidate, and afterwards only
                // Notepad remains even with every session type requested.
                await new LogoffTransaction(Io, xml.Service, Alice, "desktop-3", "DESKTOP3", "ica30", "win32")
                {
                    TicketsAndTagsToInvalidate = new System.Collections.Generic.List<TicketData> { new TicketData("T1", "tag-1") }
                }.TransactImplAsync();
                Assert.Equal(new[] { "Notepad" }, Sessions(xml.Service, Alice, "laptop-7", true, true));
                Assert.Contains("<Tickets><Ticket tag=\"tag-1\">T1</Ticket></Tickets>", xml.Log);

                // Disconnect then logoff from laptop-7 leaves no session of any type.
                await new DisconnectTransaction(Io, xml.Service, Alice, "laptop-7", "LAPTOP7", "ica30", "win32").TransactImplAsync();
                new LogoffTransaction(Io, xml.Service, Alice, "laptop-7", "LAPTOP7", "ica30", "win32").TransactImpl();
                Assert.Empty(Sessions(xml.Service, Alice, "laptop-7", true, true));

                // A null in either of the last two arguments fails with InternalException, on both
                // the async and sync paths.
                await Assert.ThrowsAsync<InternalException>(() => new LogoffTransaction(Io, xml.Service, Alice, "d", "c", "ica30", null).TransactImplAsync());
                Assert.Throws<InternalException>(() => new DisconnectTransaction(Io, xml.Service, Alice, "d", "c", null, "win32").TransactImpl());
            }
        }

        [Fact]
        public void LeasingStatusFromTheAnswerIsAppliedToTheService()
        {
            // One service reports Leasing and the other an unrecognised status.
            using (var leasing = new XmlServiceStandIn("--leasing-status Leasing"))
            using (var unknown = new XmlServiceStandIn("--leasing-status Bogus"))
            {
                var tracker = new LeasingStatusTracker<MPSService>();
                var transaction = new TicketTransaction(Io, leasing.Service) { AccessToken = Alice, TicketTag = "tag" };
                // IsLeasing is false before the transaction runs and true after this service's
                // answer.
                Assert.False(transaction.IsLeasing());
                transaction.transact();
                Assert.True(transaction.IsLeasing());
                // UpdateLeasingStatus records the answer's status against the given service in the
                // tracker.
                transaction.UpdateLeasingStatus(tracker, leasing.Service);
                Assert.Equal(LeasingStatus.Leasing, tracker[leasing.Service]);

                var other = new TicketTransaction(Io, unknown.Service) { AccessToken = Alice, TicketTag = "tag" };
                other.transact();
                // An unrecognised status gives null here, and the tracker then records NotLeasing
                // for that service.
                Assert.Null(other.GetLeasingStatus());
                other.UpdateLeasingStatus(tracker, unknown.Service);
                Assert.Equal(LeasingStatus.NotLeasing, tracker[unknown.Service]);
            }
        }
    }
}

/*
 * Runs NFuse XML transactions against a local XML service started per fact in a using block, whose
 * request log the facts search for elements that must appear in the request. Each transaction is
 * built from the shared IOConfig, a password token in domain CORP and the service, then transact
 * or transactAsync sends it and either fills result properties or throws. Covered are credential
 * validation, user identity lookup, ticket requests and launch references, together with the
 * errors for a wrong password, an unknown account, a missing ticket tag and a token without a
 * password.
 */
using System.Threading.Tasks;
using com.obrotro.authentication;
using com.obrotro.authentication.tokens;
using com.obrotro.wing.core.xmlclient;
using com.obrotro.wing.core.xmlclient.transactions.nfuse;
using com.obrotro.wing.core.xmlclient.types;
using Xunit;

namespace com.obrotro.wing.core.Tests
{
    public class NFuseTransactionTests
    {
        /// <summary>
        /// Shared by every fact; none of them change it.
        /// </summary>
        private static readonly IOConfig Io = new IOConfig();

        private static PasswordBasedToken Token(string account, string password)
        {
            // The password may be null; the identity lookups pass null and still succeed.
            return new PasswordBasedToken(new AccountIdentity(account, "CORP", null), password);
        }

        [Fact]
        public void ValidateCredentialsGivesExpiryAndIdentityOrTheError()
        {
            using (var xml = new XmlServiceStandIn())
            {
                // DesiredInfo asks for the identity fields; the second token sets none and its
                // UserNameSAM stays null.
                var alice = new ValidateCredentialsTransaction(Io, Token("alice", "Wonder1and"), xml.Service) { DesiredInfo = "user-identity" };
                alice.transact();
                // 90 days left gives no warning, while the second account's 3 days does.
                Assert.False(alice.ShowPasswordExpiryWarning);
                Assert.Equal(90, alice.DaysUntilPasswordExpiry);
                Assert.Equal(@"CORP\alice", alice.UserNameSAM);
                Assert.Equal("alice@corp.example", alice.UserNameUPN);
                Assert.Equal("S-1-5-21-3623811015-3361044348-30300820-1104", alice.UserSID);
                // SAM names come back as domain\account and group SIDs in the order the service
                // sends them.
                Assert.Equal(new[] { "S-1-5-21-3623811015-3361044348-30300820-513", "S-1-5-21-3623811015-3361044348-30300820-2201" }, alice.UserGroupSIDs);

                var bob = new ValidateCredentialsTransaction(Io, Token("bob", "Build3r!"), xml.Service);
                bob.transact();
                Assert.True(bob.ShowPasswordExpiryWarning);
                Assert.Equal(3, bob.DaysUntilPasswordExpiry);
                Assert.Null(bob.UserNameSAM);

                // A wrong password surfaces as TransactionStatusException carrying the service's
                // error id.
                var wrong = Assert.Throws<TransactionStatusException>(() => new ValidateCredentialsTransaction(Io, Token("alice", "guess"), xml.Service).transact());
                Assert.Equal("failed-credentials", wrong.ErrorId);
            }
        }

        [Fact]
        public void UserIdentityGivesTheUsersIdentifiersOrUserNotFound()
        {
            using (var xml = new XmlServiceStandIn())
            {
                var identity = new UserIdentityTransaction(Io, Token("bob", null), xml.Service) { DesiredInfo = "user-identity" };
                identity.transact();
                Assert.Equal(@"CORP\bob", identity.UserNameSAM);
                Assert.Equal("bob@corp.example", identity.UserNameUPN);
                Assert.Equal("S-1-5-21-3623811015-3361044348-30300820-1105", identity.UserSID);
                // An account with no groups yields an empty list, not null.
                Assert.Empty(identity.UserGroupSIDs);

                var unknown = Assert.Throws<TransactionStatusException>(() =>
                    new UserIdentityTransaction(Io, Token("mallory", null), xml.Service) { DesiredInfo = "user-identity" }.transact());
                // An unknown account is reported as UserNotFound with the account name as its only
                // argument.
                Assert.Equal("UserNotFound", unknown.ErrorId);
                Assert.Equal(new[] { "mallory" }, unknown.Args);
            }
        }

        [Fact]
        public async Task TicketTransactionGivesAFreshTicketForTheAccount()
        {
            using (var xml = new XmlServiceStandIn())
            {
                // The first request sets type and lifetime, the second only a tag; each call must
                // still return a distinct ticket.
                var first = new TicketTransaction(Io, xml.Service) { AccessToken = Token("alice", "Wonder1and"), TicketTag = "tag-1", TicketType = "CtxLogon", TimeToLive = 200 };
                var second = new TicketTransaction(Io, xml.Service) { AccessToken = Token("alice", "Wonder1and"), TicketTag = "tag-2" };
                first.transact();
                await second.transactAsync();
                Assert.NotEqual(first.Ticket.Ticket, second.Ticket.Ticket);
                Assert.Equal("alice", first.Ticket.AccountIdentity.getAccount());
                // The log shows the tag sent inside the request.
                Assert.Contains("<TicketTag>tag-1</TicketTag>", xml.Log);

                // A request without a tag fails with NoTicketTag, a token without a password with
                // InternalError, and a wrong password with the service's status exception.
                var noTag = Assert.Throws<InternalException>(() => new TicketTransaction(Io, xml.Service) { AccessToken = Token("alice", "Wonder1and") }.transact());
                Assert.Equal(InternalException.ErrorId_NoTicketTag, noTag.ErrorId);
                var noPassword = Assert.Throws<InternalException>(() => new TicketTransaction(Io, xml.Service) { AccessToken = new GuestToken(), TicketTag = "tag" }.transact());
                Assert.Equal(InternalException.ErrorId_InternalError, noPassword.ErrorId);
                Assert.Throws<TransactionStatusException>(() => new TicketTransaction(Io, xml.Service) { AccessToken = Token("alice", "guess"), TicketTag = "tag" }.transact());
            }
        }

        [Fact]
        public void LaunchReferenceForIcaNeedsATicketTag()
        {
            using (var xml = new XmlServiceStandIn())
            {
                // An ICA reference carries the ticket tag, device id and lifetime.
                var reference = new LaunchReferenceTransaction(Io, xml.Service) { AccessToken = Token("alice", "Wonder1and"), LaunchType = "ICA", TicketTag = "tag-1", DeviceIdentifier = "laptop-7", TimeToLive = 60 };
                reference.transact();
                Assert.False(string.IsNullOrEmpty(reference.LaunchReference));
                // The log must hold the launch reference type immediately followed by the device
                // id.
                Assert.Contains("<LaunchRefType>ICA</LaunchRefType><DeviceId>laptop-7</DeviceId>", xml.Log);

                // An ICA reference without a tag fails the same way as a ticket without one.
                var noTag = Assert.Throws<InternalException>(() => new LaunchReferenceTransaction(Io, xml.Service) { AccessToken = Token("alice", "Wonder1and"), LaunchType = "ICA" }.transact());
                Assert.Equal(InternalException.ErrorId_NoTicketTag, noTag.ErrorId);
            }
        }
    }
}

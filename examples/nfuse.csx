// NFuse transactions against the XML service named by XML_SERVICE (host:port; default localhost:8090), such as the
// stand-in started with: python3 stubs/xmlservice.py --port 8090 (see README)
//   csharp -nowarn:105 -r:System.Web -r:com.obrotro.wing/bin/Debug/net48/com.obrotro.wing.dll -r:com.obrotro.wing.core/bin/Debug/net48/com.obrotro.wing.core.dll examples/nfuse.csx
using com.obrotro.authentication;
using com.obrotro.authentication.tokens;
using com.obrotro.wing.config;
using com.obrotro.wing.core.mpssource;
using com.obrotro.wing.core.xmlclient;
using com.obrotro.wing.core.xmlclient.transactions.nfuse;
using com.obrotro.wing.core.xmlclient.types;

var service = new MPSService(new MPSConnectionConfig(Environment.GetEnvironmentVariable("XML_SERVICE") ?? "localhost:8090"));
var io = new IOConfig();
var alice = new PasswordBasedToken(new AccountIdentity("alice", "CORP", null), "Wonder1and");
var bob = new PasswordBasedToken(new AccountIdentity("bob", "CORP", null), "Build3r!");

var validate = new ValidateCredentialsTransaction(io, bob, service) { DesiredInfo = "user-identity" };
validate.transact();
Console.WriteLine("bob's credentials: valid, expiry warning {0} ({1} days); {2}, {3}, {4}, {5} groups",
    validate.ShowPasswordExpiryWarning, validate.DaysUntilPasswordExpiry, validate.UserNameSAM, validate.UserNameUPN, validate.UserSID, validate.UserGroupSIDs.Count);
try
{
    new ValidateCredentialsTransaction(io, new PasswordBasedToken(new AccountIdentity("alice", "CORP", null), "guess"), service).transact();
}
catch (TransactionStatusException e)
{
    Console.WriteLine("a wrong password: TransactionStatusException " + e.Message);
}

var identity = new UserIdentityTransaction(io, alice, service) { DesiredInfo = "user-identity" };
identity.transact();
Console.WriteLine("alice's identity: {0}, {1}, {2}, groups {3}", identity.UserNameSAM, identity.UserNameUPN, identity.UserSID, string.Join(" ", identity.UserGroupSIDs));
try
{
    new UserIdentityTransaction(io, new PasswordBasedToken(new AccountIdentity("mallory", "CORP", null), ""), service) { DesiredInfo = "user-identity" }.transact();
}
catch (TransactionStatusException e)
{
    Console.WriteLine("an unknown user: TransactionStatusException " + e.Message);
}

var ticket = new TicketTransaction(io, service) { AccessToken = alice, TicketTag = "launch-1", TicketType = "CtxLogon", TimeToLive = 200 };
ticket.transact();
Console.WriteLine("ticket for {0}: {1}", ticket.Ticket.AccountIdentity, ticket.Ticket.Ticket);
var reference = new LaunchReferenceTransaction(io, service) { AccessToken = alice, LaunchType = "ICA", TicketTag = "launch-1", DeviceIdentifier = "laptop-7" };
reference.transact();
Console.WriteLine("launch reference: " + reference.LaunchReference);
try
{
    new LaunchReferenceTransaction(io, service) { AccessToken = alice, LaunchType = "ICA" }.transact();
}
catch (InternalException e)
{
    Console.WriteLine("a launch reference without a ticket tag: InternalException " + e.Message);
}

var assignment = new DesktopAssignmentTransaction(io, service) { AccessToken = alice, NameToAssign = "Windows 11", DesktopDisplayName = "Windows 11 Desktop", ClientName = "LAPTOP7" };
assignment.transact();
Console.WriteLine("desktop assigned: " + assignment.DesktopHostName);
try
{
    new DesktopAssignmentTransaction(io, service) { AccessToken = alice, NameToAssign = "Windows 10", DesktopDisplayName = "Windows 10 Desktop" }.transact();
}
catch (com.obrotro.wing.DesktopUnavailableException e)
{
    Console.WriteLine("no desktop free: {0} ({1})", e.ErrorType, e.InnerException.Message);
}

Action<string, ReconnectTransaction> PrintSessions = (title, transaction) =>
{
    transaction.transact();
    Console.WriteLine("{0}: {1}{2}", title, string.Join(", ", transaction.ReconnectAppData.Select(app => app.AppName + " (" + app.SessionId + " on " + app.HostId + ")")),
        transaction.WorkspaceControlPartialFailure ? " - partial" : "");
};
PrintSessions("alice's sessions to reconnect on laptop-7", new ReconnectTransaction(io, service, alice, "laptop-7", "LAPTOP7", "ica30", "win32", true, false));
new DisconnectTransaction(io, service, alice, "desktop-3", "DESKTOP3", "ica30", "win32").transact();
PrintSessions("after a disconnect on desktop-3, the disconnected ones", new ReconnectTransaction(io, service, alice, "laptop-7", "LAPTOP7", "ica30", "win32", false, false));
new LogoffTransaction(io, service, alice, "desktop-3", "DESKTOP3", "ica30", "win32").transactAsync().Wait();
PrintSessions("after a logoff on desktop-3, all", new ReconnectTransaction(io, service, alice, "laptop-7", "LAPTOP7", "ica30", "win32", true, true));
var partial = new ReconnectTransaction(io, service, bob, "kiosk-1", "KIOSK1", "ica30", "win32", false, false);
PrintSessions("bob's (one farm answers in part)", partial);
Console.WriteLine("leasing status of the last answer: {0}", partial.LeasingStatus.HasValue ? partial.LeasingStatus.ToString() : "none");

/*
 * Runs the example Get-BrokerDesktop cmdlet in an in-process PowerShell session and inspects what
 * it emits. The first output object is a dictionary describing the request (operation names, verb,
 * paging, filter parameters and filter variables), and the desktops follow it. The tests check
 * parameter defaults, how filter variables are reduced to plain values, and how -Property trims
 * output objects. Any error written to the error stream fails the test.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using Obrotro.Fma.Sdk.Filtering;
using Obrotro.Fma.Sdk.Filtering.Example;
using Xunit;

namespace Obrotro.Fma.Sdk.Filtering.Tests
{
    public class FilteringHelperTests
    {
        /// <summary>
        /// A cmdlet with no Cmdlet attribute, so that CmdletVerb has no verb to read and throws.
        /// </summary>
        private class UnattributedCmdlet : PSCmdlet
        {
        }

        private static Collection<PSObject> Run(string script)
        {
            var state = InitialSessionState.CreateDefault2();
            // The example cmdlet is registered by name in the session state, so scripts can call
            // it without importing a module.
            state.Commands.Add(new SessionStateCmdletEntry("Get-BrokerDesktop", typeof(GetBrokerDesktopCommand), null));
            using (var shell = PowerShell.Create(state))
            {
                var results = shell.AddScript(script).Invoke();
                // Checking the error stream catches non-terminating errors, which Invoke does not
                // throw.
                Assert.Empty(shell.Streams.Error);
                return results;
            }
        }

        private static Dictionary<string, object> Request(string script)
        {
            // The request dictionary is always the first object the cmdlet writes.
            return (Dictionary<string, object>)Run(script)[0].BaseObject;
        }

        [Fact]
        public void CmdletReadsItsParametersAndNamesItsOperation()
        {
            var request = Request("Get-BrokerDesktop -MaxRecordCount 5 -ReturnTotal");
            Assert.Equal("GetBrokerDesktop", request["Operation"]);
            Assert.Equal("GetDesktop", request["OperationOfService"]);
            Assert.Equal("Get", request["Verb"]);
            Assert.Equal(5, request["MaxRecordCount"]);
            Assert.Equal(true, request["ReturnTotal"]);

            request = Request("Get-BrokerDesktop");
            // With no arguments, MaxRecordCount defaults to 250 and ReturnTotal to false.
            Assert.Equal(250, request["MaxRecordCount"]);
            Assert.Equal(false, request["ReturnTotal"]);
            Assert.Throws<InvalidOperationException>(() => FilteringHelper.CmdletVerb(new UnattributedCmdlet()));
        }

        [Fact]
        public void CmdletGathersFilterParametersAndVariables()
        {
            // The filter mixes each kind of variable the conversion handles: a mixed array, a guid
            // array, a nullable guid array holding null, a hashtable, an int, the constants $null,
            // $true and $false, a quoted date string, and a variable that was never set.
            var request = Request(
                "$since = [DateTime]::new(2026, 12, 1, 8, 0, 0, [DateTimeKind]::Local); $mixed = @('a', 1); $ids = [guid[]]@([guid]::Empty); " +
                "$maybe = [Nullable[guid][]]@($null); $table = @{ a = 1 }; $count = 3; " +
                "Get-BrokerDesktop -Name 'Sales*' -Since $since -MaxRecordCount 2 -Filter " +
                "'Name -in $mixed -and Id -in $ids -and Other -in $maybe -and Tag -eq $table -and Count -gt $count -and X -eq $null -and Y -eq $true -and Z -ne $false -and T -gt \"2026-12-01 10:00\" -and U -eq $unset'");

            var parameters = (Dictionary<string, object>)request["Parameters"];
            // Only bound filter parameters are kept, so MaxRecordCount and Filter are absent;
            // looking up "since" in lowercase shows that keys match regardless of case.
            Assert.Equal(new[] { "Name", "Since" }, parameters.Keys.OrderBy(k => k));
            // The local DateTime is stored converted to UTC.
            Assert.Equal(new DateTime(2026, 12, 1, 8, 0, 0, DateTimeKind.Local).ToUniversalTime(), parameters["since"]);
            Assert.Equal(DateTimeKind.Utc, ((DateTime)parameters["Since"]).Kind);

            var variables = (Dictionary<string, object>)request["Variables"];
            // Array elements become strings, so 'a' and 1 give "a" and "1".
            Assert.Equal(new[] { "a", "1" }, variables["$mixed"]);
            Assert.Equal(new[] { Guid.Empty.ToString() }, variables["$ids"]);
            Assert.Equal(new string[] { null }, variables["$maybe"]);
            // A hashtable is reduced to its type name.
            Assert.Equal("System.Collections.Hashtable", variables["$table"]);
            Assert.Equal(3, variables["$count"]);
            Assert.Null(variables["$unset"]);
            // The PowerShell constants are not gathered as variables.
            Assert.False(variables.ContainsKey("$null") || variables.ContainsKey("$true") || variables.ContainsKey("$false"));
            // A quoted date string is gathered under "$$date:" followed by its text; it is read as
            // local time and stored as UTC.
            var date = (DateTime)variables["$$date:2026-12-01 10:00"];
            Assert.Equal(DateTimeKind.Utc, date.Kind);
            Assert.Equal(new DateTime(2026, 12, 1, 10, 0, 0, DateTimeKind.Local).ToUniversalTime(), date);

            Assert.Empty((Dictionary<string, object>)Request("Get-BrokerDesktop")["Variables"]);
        }

        [Fact]
        public void SubsetPropertiesKeepsOnlyTheChosenProperties()
        {
            // Skip(1) drops the request dictionary. Property names given in any case are matched
            // to the real names, and the unknown "Missing" is dropped.
            var desktops = Run("Get-BrokerDesktop -Property sessionstate, Name, Missing").Skip(1).ToList();
            Assert.Equal(2, desktops.Count);
            var desktop = desktops[0];
            Assert.IsType<SubsetOfProperties>(desktop.BaseObject);
            // The type name gets "#" plus the chosen properties in the order given, so subsets
            // made with different properties carry different type names.
            Assert.Equal(typeof(BrokerDesktop).FullName + "#SessionState,Name", desktop.TypeNames[0]);
            Assert.Equal(new[] { "SessionState", "Name" }, desktop.Properties.Select(p => p.Name));
            Assert.Equal("Disconnected", desktops[1].Properties["SessionState"].Value);

            var whole = Run("Get-BrokerDesktop").Skip(1).First();
            Assert.IsType<BrokerDesktop>(whole.BaseObject);
        }
    }
}

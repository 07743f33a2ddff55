/*
 * A PowerShell Get-BrokerDesktop cmdlet that returns fixed sample data: each ProcessRecord call
 * writes one dictionary of what the filtering helper reports for this cmdlet, then two hard-coded
 * desktops after passing them to the helper with the Property list.
 */
using System;
using System.Collections.Generic;
using System.Management.Automation;
using Obrotro.Fma.Sdk.Filtering;

namespace Obrotro.Fma.Sdk.Filtering.Example
{
    /// <summary>
    /// A result object of the example cmdlet.
    /// </summary>
    public class BrokerDesktop
    {
        public string Name { get; set; }
        public string MachineName { get; set; }
        public string SessionState { get; set; }
    }

    /// <summary>
    /// A cmdlet of the kind the library serves: it reads its parameters, names its remote operation,
    /// gathers its filter and subsets its results to the chosen properties.
    /// </summary>
    [Cmdlet(VerbsCommon.Get, "BrokerDesktop")]
    public class GetBrokerDesktopCommand : PSCmdlet
    {
        /// <summary>
        /// Only Name and Since carry FilterParameter as well as Parameter.
        /// </summary>
        [Parameter, FilterParameter]
        public string Name { get; set; }

        [Parameter, FilterParameter]
        public DateTime Since { get; set; }

        [Parameter]
        public int MaxRecordCount { get; set; }

        [Parameter]
        public SwitchParameter ReturnTotal { get; set; }

        [Parameter]
        public string Filter { get; set; }

        [Parameter]
        public string[] Property { get; set; }

        protected override void ProcessRecord()
        {
            // This dictionary is the first pipeline output, ahead of any desktop, and records each
            // helper result under its own key.
            WriteObject(new Dictionary<string, object>
            {
                { "Operation", FilteringHelper.RemoteOperationName(this) },
                { "OperationOfService", FilteringHelper.RemoteOperationName(this, "Broker") },
                { "Verb", FilteringHelper.CmdletVerb(this) },
                { "MaxRecordCount", FilteringHelper.GetParameter(this, "MaxRecordCount", 250) },
                { "ReturnTotal", FilteringHelper.GetSwitchParameter(this, "ReturnTotal") },
                { "Parameters", FilteringHelper.GetParameters(this) },
                { "Variables", FilteringHelper.GetFilterVariables(this) }
            });

            var desktops = new object[]
            {
                new BrokerDesktop { Name = "Sales\\Desk1", MachineName = "VDA01", SessionState = "Active" },
                new BrokerDesktop { Name = "Sales\\Desk2", MachineName = "VDA02", SessionState = "Disconnected" }
            };
            // The helper's return value is ignored, so any subsetting must change the array in
            // place.
            FilteringHelper.SubsetProperties(desktops, Property);
            // Passing true makes PowerShell emit each desktop as a separate object rather than the
            // array as one.
            WriteObject(desktops, true);
        }
    }
}

/*
 * Holds the fixed text the collector works with: PowerShell snap-in names and command snippets,
 * registry paths, relative paths of the data-point XML configurations and helper scripts, element
 * names and date formats for the capture manifest, a CSV layout for exported registry values, and
 * size and age limits for trace files. Everything is a constant or a static readonly field, so the
 * class keeps no state beyond the values computed once at type initialization.
 */
using System;
using System.IO;


namespace Telemetry.ScoutCollector
{
    public static class ConstantStrings
    {
        //PowerShell snapin version details
        public static readonly string[] psSnapinList = new string[] {"Obrotro.Broker.Admin.V2","Obrotro.Configuration.Admin.V2",
        "Obrotro.Monitor.Admin.V1","Obrotro.Host.Admin.V2"};

        //Registry path
        public const string StrRegPS = @"SOFTWARE\Microsoft\PowerShell";

        //Name of the XML configuration files
        public const string MachineXML = @"DataPointsConfiguration\MachineDataPoints.xml";
        public const string SiteXML = @"DataPointsConfiguration\SiteDataPoints.xml";

        //Name of the Powershell script files
        public const string Scout = "Scout";
        public const string Site = "SiteInfo";
        public const string Local = "Local";
        /// <summary>
        /// Computed once, when the class is first used, from the machine-wide common application
        /// data folder; the trailing backslash lets callers append a file name directly.
        /// </summary>
        static public readonly string CdcInstallPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\Citrix\TelemetryService\CDC\";

        public const string DDC = "Obrotro XenDesktop";
        public const string VDA = "Obrotro Virtual Delivery Agent";

        //Registry get cmdline which works on both x32/x64 machine
        public const string StrGetUninstall = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";
        /// <summary>
        /// Carries no path argument, so the registry path to list has to be appended after a space
        /// before the command is run.
        /// </summary>
        public const string getReg = "Get-ChildItem -path";

        //Helps identify the santitized file - scout capture manifest xml file
        //Tags
        public const string getFQDN = "(Get-WmiObject win32_computersystem).DNSHostName+\".\"+(Get-WmiObject win32_computersystem).Domain | Out-String";
        /// <summary>
        /// Element and attribute names written into the capture manifest; strLocal here and Local
        /// above hold the same text but are separate constants.
        /// </summary>
        public const string manifestTag = "ScoutCaptureInfo";
        public const string strUser = "ScoutUser";
        public const string strName = "Name";
        public const string strLocal = "Local";
        public const string strComputer = "Computer";
        public const string strDate = "Date";
        public const string strUtcDate = "UTCDate";
        /// <summary>
        /// Custom .NET format: HH is the 24-hour clock and the trailing Z is copied literally, so
        /// the DateTime passed in should already be in UTC.
        /// </summary>
        public const string strUtcDateFormat = "yyyy-MM-ddTHH:mm:ssZ";
        /// <summary>
        /// A composite format string, meant for string.Format rather than DateTime.ToString: hh is
        /// the 12-hour clock and tt adds the AM/PM designator.
        /// </summary>
        public const string strDateFormat = "{0:MM/dd/yyyy hh:mm:ss tt}";
        public const string strManifest = "Manifest.xml";

        /// <summary>
        /// Verbatim string, so each doubled quote becomes one quote and the five column names come
        /// out as a quoted CSV header line.
        /// </summary>
        public const string StrRegistryHeaderFormat = @"""RegistryPath"",""Path"",""Name"",""Kind"",""Value""";
        /// <summary>
        /// Row counterpart of the header above: placeholders 0 to 4 fill the same five columns in
        /// the same order.
        /// </summary>
        public const string StrRegistryEntryFormat = @"""{0}"",""{1}"",""{2}"",""{3}"",""{4}""";

        //XD details

        public const string strProduct = "Product";
        public const string productValue = "XenDesktop";
        public const string strXDRole = "XD.Role";
        public const string strReason = "Reason";
        public const string strCallHome = "CallHome";
        public const string strCdfTrace = "cdf_trace";
        //Role details

        public const string strRole = "Role";
        public const string strVdaRole = "VDA";
        public const string strDdcRole = "Controller";

        //Site details
        public const string strXDSite = "XenDesktopSite";
        public const string strXDSiteName = "XD.DDC.SiteName";

        //Version details

        public const string strVersion = "Version";
        public const string strXDVersion = "XD.DDC.Version";

        //Data source names

        public const string strMachineOSInfo = "gwmi win32_operatingsystem |select Caption, Version, Buildnumber";
        /// <summary>
        /// PowerShell pipelines using the gwmi alias; each keeps only the listed properties of the
        /// queried class.
        /// </summary>
        public const string strMachineSysInfo = "gwmi Win32_ComputerSystem |select Name, Domain, Manufacturer, Model";

        //scout version
        public const string strScoutVersion = "ScoutVersion";
        //ProductVersion will be captured in Version Info table
        public const string strProductVersion = "ProductVersion";

        //ConfigGroup ID
        public const string strXDConfigId = "XD.DDC.ConfigGroupID";

        //AOT Trace strings
        public const double AOTTraceAgeLimit = 700000D; //~8 days
        public const uint AOTTraceSizeLimitInMB = 100;
        public const string AOTTraceFileNameWithoutExtension = "AOTTrace";
        public const string AOTTraceFolderName = "AOTTraces";

        public const string strUuid = "UUID";

        //AOT Trace local location
        public const string AOTTraceHomeLocal = "Obrotro\\TelemetryService\\ObrotroAOT";

        /// <summary>
        /// Relative path with an escaped backslash, naming a PowerShell script inside a Lib folder.
        /// </summary>
        public const string GetCDCSystemInfoFile = "Lib\\GetCdcSystemInfo.ps1";
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Net.Http;
using ScoutUtil.Utils.Common;
using ScoutUtil.Utils.HealthCheck;
using ScoutUtil.Utils.UsageCollection;

namespace ScoutUtil.Utils
{
    /// <summary>
    /// The Health Check CLI's commands. A health check is a PowerShell script in the scripts folder, run with the
    /// command line's other parameters as its parameters; each non-terminating error record it writes is an issue found.
    /// </summary>
    internal static class CliUtil
    {
        /// <summary>
        /// The parameter dictionary ignores case, so "-Script" and "-SCRIPT" also match these
        /// names.
        /// </summary>
        private const string ScriptParameter = "script";
        private const string HelpParameter = "help";
        private const string DisableCeipParameter = "disableceip";
        private const string UpdateScriptsParameter = "updatescripts";
        private const string ScriptListName = "index.txt";

        /// <summary>The exit codes of the CLI.</summary>
        internal enum ExitCodes
        {
            /// <summary>
            /// These values are the ones the help text lists.
            /// </summary>
            NoError = 0,
            NormalFailure = 1,
            FatalError = 2
        }

        /// <summary>Where the CLI's messages go.</summary>
        internal static Action<string> LogAction { get; set; } = message => { };

        /// <summary>Writes the built-in health-check scripts, shipped inside the CLI, to the scripts folder where they are missing.</summary>
        internal static void ExtractBuiltInScripts()
        {
            Directory.CreateDirectory(CliSettings.ScriptsFolder);
            var assembly = typeof(CliUtil).Assembly;
            // The file name is the resource name after the prefix, e.g. "Scripts.Disk.ps1" is
            // written as "Disk.ps1".
            foreach (string resource in assembly.GetManifestResourceNames().Where(name => name.StartsWith("Scripts.")))
            {
                string path = Path.Combine(CliSettings.ScriptsFolder, resource.Substring("Scripts.".Length));
                // An existing file is never overwritten, so updated or edited scripts survive the
                // next start.
                if (!File.Exists(path))
                {
                    using (Stream script = assembly.GetManifestResourceStream(resource))
                    using (Stream file = File.Create(path))
                    {
                        script.CopyTo(file);
                    }
                }
            }
        }

        /// <summary>The "-name value" pairs from startIndex on; a name with no value is a switch (null value).</summary>
        internal static Dictionary<string, string> ParseParametersByName(string[] args, int startIndex)
        {
            var parameters = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (int i = startIndex; i < args.Length; i++)
            {
                if (args[i].StartsWith("-"))
                {
                    string name = args[i].TrimStart('-');
                    // Example: "-script Disk -verbose" gives {script: Disk, verbose: null}. A
                    // value starting with "-", such as a negative number, is read as the next name
                    // instead. A repeated name keeps its last value, and words that no name
                    // precedes are skipped.
                    parameters[name] = i + 1 < args.Length && !args[i + 1].StartsWith("-") ? args[++i] : null;
                }
            }
            return parameters;
        }

        internal static bool IsHelpCommand(Dictionary<string, string> parameters)
        {
            // "-?" arrives here as "?" because the dashes are trimmed.
            return parameters.ContainsKey(HelpParameter) || parameters.ContainsKey("?");
        }

        /// <summary>Prints the commands and the health checks found.</summary>
        internal static void Help()
        {
            LogAction("Usage:");
            LogAction("  HealthCheckCLI -script <name> [-<parameter> [<value>] ...]  run a health check with its parameters");
            LogAction("  HealthCheckCLI -updatescripts [-script <name> ...]           update the health-check scripts first");
            LogAction("  HealthCheckCLI -disableceip true|false                       turn CEIP usage collection off or on");
            LogAction("  HealthCheckCLI -help                                         show this help");
            LogAction("Exit codes: 0 no issues, 1 issues found, 2 the check could not run.");
            LogAction("Health checks in " + CliSettings.ScriptsFolder + ":");
            // ExtractBuiltInScripts has already created the folder, so GetFiles does not fail on a
            // missing folder.
            foreach (string script in Directory.GetFiles(CliSettings.ScriptsFolder, "*.ps1").OrderBy(name => name))
            {
                LogAction("  " + Path.GetFileNameWithoutExtension(script));
            }
        }

        internal static bool IsDisableCeipCommand(Dictionary<string, string> parameters)
        {
            return parameters.ContainsKey(DisableCeipParameter);
        }

        /// <summary>Stores the CEIP toggle: "-disableceip true" (or alone) turns usage collection off, "false" on.</summary>
        internal static void SetHealthCheckCliCeipToggle(Dictionary<string, string> parameters)
        {
            string value = parameters[DisableCeipParameter];
            CliSettings settings = CliSettings.Load();
            // "-disableceip" alone or "true" turns collection off, and "false" turns it on. Any
            // other text makes bool.Parse throw, and Main then exits with code 2.
            settings.CeipEnabled = value != null && !bool.Parse(value);
            settings.Save();
            LogAction("CEIP usage collection is " + (settings.CeipEnabled ? "on." : "off."));
        }

        /// <summary>Starts usage collection for this run, when CEIP is on.</summary>
        internal static void InitCeipCollector(Dictionary<string, string> parameters)
        {
            if (CliSettings.Load().CeipEnabled)
            {
                string script;
                // Leaves script null when "-script" is absent, so the usage record has no check
                // name.
                parameters.TryGetValue(ScriptParameter, out script);
                UsageCollectionContext.Start(script);
            }
        }

        /// <summary>Whether the update command is given; it is taken out of the parameters.</summary>
        internal static bool FetchUpdateScriptsCommand(Dictionary<string, string> parameters)
        {
            // Removing the name keeps it from being passed to the script as a parameter and from
            // counting as a parameter in Main.
            return parameters.Remove(UpdateScriptsParameter);
        }

        /// <summary>Downloads the scripts that the update source's index.txt lists (a file name a line) into the scripts folder.</summary>
        internal static void UpdateScripts()
        {
            // UpdateSource must be an absolute URI, or this throws and Main exits with code 2.
            var source = new Uri(CliSettings.Load().UpdateSource);
            using (var client = new HttpClient())
            {
                // Relative resolution needs a trailing slash: a source ending ".../checks/" gives
                // ".../checks/index.txt", but ".../checks" gives ".../index.txt".
                string list = client.GetStringAsync(new Uri(source, ScriptListName)).GetAwaiter().GetResult();
                // Trim removes the "\r" of Windows line endings. Blank lines are skipped.
                foreach (string name in list.Split('\n').Select(line => line.Trim()).Where(line => line.Length > 0))
                {
                    byte[] script = client.GetByteArrayAsync(new Uri(source, name)).GetAwaiter().GetResult();
                    // Only the last path segment names the file, so every download lands directly
                    // in the scripts folder and overwrites a file of that name. A failed download
                    // stops the loop after the earlier files were already written.
                    File.WriteAllBytes(Path.Combine(CliSettings.ScriptsFolder, Path.GetFileName(name)), script);
                    Logging.Info("Updated script " + name);
                }
            }
        }

        /// <summary>
        /// Runs the health check that "-script" names, with the other parameters as its parameters, and sets
        /// HealthCheckUtil.CheckStatusCode; the error message when it cannot run one, else null.
        /// </summary>
        internal static string ExecuteCommandLine(Dictionary<string, string> parameters)
        {
            string name;
            // A "-script" switch with no value counts as no check given.
            if (!parameters.TryGetValue(ScriptParameter, out name) || string.IsNullOrEmpty(name))
            {
                return "No health check given: name one with -script (see -help).";
            }
            string path = Directory.GetFiles(CliSettings.ScriptsFolder, "*.ps1")
                .FirstOrDefault(script => Path.GetFileNameWithoutExtension(script).Equals(name, StringComparison.OrdinalIgnoreCase));
            if (path == null)
            {
                return "Unknown health check: " + name + " (see -help).";
            }
            using (PowerShell shell = PowerShell.Create())
            {
                shell.AddCommand(path);
                // Every other parameter is passed to the script, including any the script does not
                // declare.
                foreach (KeyValuePair<string, string> parameter in parameters.Where(p => !p.Key.Equals(ScriptParameter, StringComparison.OrdinalIgnoreCase)))
                {
                    if (parameter.Value == null)
                    {
                        // A name without a value is passed as a switch.
                        shell.AddParameter(parameter.Key);
                    }
                    else
                    {
                        // Values are passed as strings; PowerShell converts them to the
                        // parameter's declared type.
                        shell.AddParameter(parameter.Key, parameter.Value);
                    }
                }
                try
                {
                    // Each output object is printed as its ToString text.
                    foreach (PSObject output in shell.Invoke())
                    {
                        LogAction(output.ToString());
                    }
                }
                catch (RuntimeException e)
                {
                    // A terminating error means the check could not run: the status is -1 and Main
                    // exits with code 2.
                    HealthCheckUtil.CheckStatusCode = -1;
                    return name + " failed: " + e.Message;
                }
                // Non-terminating error records are the issues found, and their count becomes the
                // status: 0 gives exit code 0 and more gives exit code 1.
                foreach (ErrorRecord issue in shell.Streams.Error)
                {
                    LogAction("Issue: " + issue);
                }
                HealthCheckUtil.CheckStatusCode = shell.Streams.Error.Count;
                return null;
            }
        }

        /// <summary>Prints the message and ends the process with the code.</summary>
        internal static void Exit(ExitCodes exitCode, string message)
        {
            // An empty or null message is not printed, but it is still logged.
            if (!string.IsNullOrEmpty(message))
            {
                LogAction(message);
            }
            Logging.Info("Exit " + exitCode + ": " + message);
            // Ends the process here, so nothing after a call to Exit in Main runs, including the
            // catch block.
            Environment.Exit((int)exitCode);
        }
    }
}

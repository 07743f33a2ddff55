using System;
using ScoutUtil.Properties;
using ScoutUtil.Utils;
using ScoutUtil.Utils.Common;
using ScoutUtil.Utils.HealthCheck;
using ScoutUtil.Utils.UsageCollection;

namespace HealthCheckCLI
{
    /// <summary>
    /// Main entrance of Health Check CLI.
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// Main entrance.
        /// </summary>
        /// <param name="args">The helper parameters indicating the operations to be performed.</param>
        private static void Main(string[] args)
        {
            try
            {
                Logging.Info("Entered Health Check CLI.");
                Logging.Info(string.Format("Parameters: {0}", string.Join(" ", args)));

                // Set before anything else prints, so the help text and CLI messages reach the
                // console; the default LogAction discards every message.
                CliUtil.LogAction = message => Console.WriteLine(message);

                // Runs before the help command so the help lists the built-in checks, and before
                // any check runs so its script file exists. Scripts already on disk are kept.
                CliUtil.ExtractBuiltInScripts();

                // Parse parameters.
                var parameters = CliUtil.ParseParametersByName(args, 0);

                // If user want to see help then show help and return.
                if (CliUtil.IsHelpCommand(parameters))
                {
                    Logging.Info("Showing help message.");
                    CliUtil.Help();
                    return;
                }

                // Handled before InitCeipCollector and returns at once, so a toggle run is never
                // recorded as usage.
                if (CliUtil.IsDisableCeipCommand(parameters))
                {
                    // Set HealthCheckCLI toggle.
                    Logging.Info("Set HealthCheckCLI CEIP Toggle.");
                    CliUtil.SetHealthCheckCliCeipToggle(parameters);
                    return;
                }

                // Init CEIP collector if CEIP opt-in.
                CliUtil.InitCeipCollector(parameters);

                // Automatically update scripts if necessary.
                if (CliUtil.FetchUpdateScriptsCommand(parameters))
                {
                    // Update health check scripts.
                    Logging.Info("Updating health check scripts.");
                    // The update runs before the empty-parameters check. FetchUpdateScriptsCommand
                    // has removed "updatescripts", so "-updatescripts" alone updates the scripts
                    // and then exits silently with code 0.
                    CliUtil.UpdateScripts();
                    Logging.Info("Update completed.");
                }

                // If no parameter then exit silently.
                if (parameters.Count == 0)
                {
                    return;
                }

                // try to execute and return error message
                DateTime startTime = DateTime.Now;
                var errorMessage = CliUtil.ExecuteCommandLine(parameters);
                // Covers only the script run, not extraction, parsing or the update.
                TimeSpan elapseTime = DateTime.Now - startTime;

                // collect execution time usage data.
                UsageCollectionContext.OnHealthCheckCliExecutionTime(HealthCheckUtil.CheckStatusCode.ToString(),
                                                                     elapseTime.TotalSeconds);

                // CheckStatusCode stays -1 when no check ran or a check threw, so that case exits
                // 2 even with no message.
                if (!string.IsNullOrEmpty(errorMessage) || Equals(HealthCheckUtil.CheckStatusCode, -1))
                {
                    Logging.Info("Execute command line with error :" + errorMessage);
                    CliUtil.Exit(CliUtil.ExitCodes.FatalError, errorMessage);
                }
                else
                {
                    // Check the health check result and set proper exit code.
                    if (Equals(HealthCheckUtil.CheckStatusCode, 0))
                    {
                        CliUtil.Exit(CliUtil.ExitCodes.NoError, Resources.HealthCheckCLI_ResultNormal);
                    }
                    else
                    {
                        // A positive issue count, e.g. 3 error records, gives exit code 1.
                        CliUtil.Exit(CliUtil.ExitCodes.NormalFailure, Resources.HealthCheckCLI_ResultFailure);
                    }
                }
            }
            catch (Exception exc)
            {
                // collect execution time usage data.
                Logging.Error("Exception happened while executing Health Check CLI: " + exc.Message);
                // The status may still be -1 here, and 0 seconds is recorded, because the run did
                // not finish.
                UsageCollectionContext.OnHealthCheckCliExecutionTime(HealthCheckUtil.CheckStatusCode.ToString(), 0);
                CliUtil.Exit(CliUtil.ExitCodes.FatalError, string.Format(Resources.HealthCheckCLI_MessageHealthCheckException, exc.Message));
            }
        }
    }
}

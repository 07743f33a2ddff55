using System;
using System.IO;
using System.Text.Json;
using ScoutUtil.Utils.Common;

namespace ScoutUtil.Utils.UsageCollection
{
    /// <summary>
    /// CEIP usage collection: while it is on, each run is recorded as a line of JSON in UsageData.jsonl in the CLI's home folder.
    /// </summary>
    internal static class UsageCollectionContext
    {
        private static string healthCheck;
        /// <summary>
        /// False unless Start ran, so nothing is recorded while CEIP is off.
        /// </summary>
        private static bool collecting;

        /// <summary>Starts collecting, for a run of the named health check.</summary>
        internal static void Start(string healthCheckName)
        {
            healthCheck = healthCheckName;
            collecting = true;
        }

        /// <summary>Records the run's status and time, when collecting.</summary>
        internal static void OnHealthCheckCliExecutionTime(string status, double seconds)
        {
            if (!collecting)
            {
                return;
            }
            // The anonymous type's property names become the JSON keys. healthCheck is null when
            // no "-script" was given.
            string record = JsonSerializer.Serialize(new { time = DateTime.UtcNow, healthCheck, status, seconds });
            // Appended as one JSON object per line. The folder is not created here; in a CLI run,
            // logging has already made it.
            File.AppendAllText(Path.Combine(CliSettings.HomeFolder, "UsageData.jsonl"), record + Environment.NewLine);
        }
    }
}

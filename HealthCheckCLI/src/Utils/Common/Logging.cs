using System;
using System.IO;

namespace ScoutUtil.Utils.Common
{
    /// <summary>
    /// The CLI's log file, HealthCheckCLI.log in its home folder.
    /// </summary>
    internal static class Logging
    {
        internal static void Info(string message)
        {
            Write("INFO", message);
        }

        internal static void Error(string message)
        {
            Write("ERROR", message);
        }

        private static void Write(string level, string message)
        {
            // Created on every write, so the first log line in Main works before any other code
            // has made the folder.
            Directory.CreateDirectory(CliSettings.HomeFolder);
            // One line per message, stamped in UTC to the millisecond. A message containing line
            // breaks spans several lines.
            File.AppendAllText(Path.Combine(CliSettings.HomeFolder, "HealthCheckCLI.log"),
                               $"{DateTime.UtcNow:yyyy-MM-ddTHH:mm:ss.fffZ} {level} {message}{Environment.NewLine}");
        }
    }

    /// <summary>
    /// The CLI's settings file, Settings.json in its home folder (HEALTHCHECKCLI_HOME, else the user's local
    /// application data): whether CEIP usage collection is on, and where updated scripts come from.
    /// </summary>
    internal class CliSettings
    {
        /// <summary>
        /// Read on each access, so every path follows the environment variable as it is at that
        /// moment.
        /// </summary>
        internal static string HomeFolder => Environment.GetEnvironmentVariable("HEALTHCHECKCLI_HOME")
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Obrotro", "HealthCheckCLI");

        internal static string ScriptsFolder => Path.Combine(HomeFolder, "Scripts");

        private static string SettingsFile => Path.Combine(HomeFolder, "Settings.json");

        /// <summary>Whether CEIP usage collection is on.</summary>
        public bool CeipEnabled { get; set; } = true;

        /// <summary>The HTTP folder whose index.txt lists the health-check scripts to update from.</summary>
        public string UpdateSource { get; set; } = "http://localhost:8000/";

        internal static CliSettings Load()
        {
            // A missing file gives the defaults: CEIP on and the default update source. Properties
            // absent from the file keep their initial values. The file is re-read on every call.
            return File.Exists(SettingsFile) ? System.Text.Json.JsonSerializer.Deserialize<CliSettings>(File.ReadAllText(SettingsFile)) : new CliSettings();
        }

        internal void Save()
        {
            Directory.CreateDirectory(HomeFolder);
            // Indented so the file can be edited by hand.
            File.WriteAllText(SettingsFile, System.Text.Json.JsonSerializer.Serialize(this, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
        }
    }
}

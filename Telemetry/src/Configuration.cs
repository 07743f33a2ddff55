/*
 * Holds the telemetry settings: Current rereads and parses the JSON file named by
 * TELEMETRY_SETTINGS, else Telemetry.json beside the application, on every access, and returns
 * constructor defaults when no file exists. Properties the file leaves out keep those defaults.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Telemetry.ScoutCollector;
using TracingHelpers;

namespace Telemetry
{
    public class Configuration
    {
        /// <summary>
        /// Replace makes a JSON list overwrite the default instead of extending it: "Listeners":
        /// ["etw"] yields ["etw"], not ["trace","etw"].
        /// </summary>
        private static readonly JsonSerializerSettings ReplacingDefaults = new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace };

        public Configuration()
        {
            Listeners = new List<string> { "trace" };
            AotProcessNamedPipeName = "ObrotroTelemetryAot";
            AotTraceSizeLimitInMB = ConstantStrings.AOTTraceSizeLimitInMB;
            AotTraceAgeLimitSeconds = ConstantStrings.AOTTraceAgeLimit;
            Providers = new List<ProviderWhiteList.Provider>();
        }

        public static string SettingsPath { get; set; } =
            Environment.GetEnvironmentVariable("TELEMETRY_SETTINGS") ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Telemetry.json");

        // Read on each call, so that a change to the settings file is seen at once.
        public static Configuration Current
        {
            get
            {
                // A malformed file makes this getter throw, so every caller of Current does too.
                return File.Exists(SettingsPath) ? JsonConvert.DeserializeObject<Configuration>(File.ReadAllText(SettingsPath), ReplacingDefaults) : new Configuration();
            }
        }

        public List<string> Listeners { get; set; }

        public string AotProcessNamedPipeName { get; set; }

        public string TraceFolder { get; set; }

        public uint AotTraceSizeLimitInMB { get; set; }

        public double AotTraceAgeLimitSeconds { get; set; }

        public string CisAddress { get; set; }

        public List<ProviderWhiteList.Provider> Providers { get; set; }
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Telemetry.ScoutCollector;
using TracingHelpers;

namespace Telemetry
{
    /// <summary>
    /// The telemetry service's settings, read from its settings file (JSON) each time they are asked for,
    /// so that a change to the file is seen at once; a missing file or value gives the default.
    /// </summary>
    public class Configuration
    {
        private static readonly JsonSerializerSettings ReplacingDefaults = new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace };

        public Configuration()
        {
            Listeners = new List<string> { "trace" };
            AotProcessNamedPipeName = "ObrotroTelemetryAot";
            AotTraceSizeLimitInMB = ConstantStrings.AOTTraceSizeLimitInMB;
            AotTraceAgeLimitSeconds = ConstantStrings.AOTTraceAgeLimit;
            Providers = new List<ProviderWhiteList.Provider>();
        }

        /// <summary>The settings file: TELEMETRY_SETTINGS, else Telemetry.json beside the service.</summary>
        public static string SettingsPath { get; set; } =
            Environment.GetEnvironmentVariable("TELEMETRY_SETTINGS") ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Telemetry.json");

        /// <summary>The settings as the file now gives them.</summary>
        public static Configuration Current
        {
            get
            {
                return File.Exists(SettingsPath) ? JsonConvert.DeserializeObject<Configuration>(File.ReadAllText(SettingsPath), ReplacingDefaults) : new Configuration();
            }
        }

        /// <summary>The listeners that are on, such as "trace".</summary>
        public List<string> Listeners { get; set; }

        /// <summary>The named pipe on which the service answers AOT trace requests.</summary>
        public string AotProcessNamedPipeName { get; set; }

        /// <summary>The folder of the AOT trace files; null for the default under the common application data.</summary>
        public string TraceFolder { get; set; }

        /// <summary>The most the AOT trace files may hold together (and one file at most).</summary>
        public uint AotTraceSizeLimitInMB { get; set; }

        /// <summary>How old an AOT trace file may get before it is deleted.</summary>
        public double AotTraceAgeLimitSeconds { get; set; }

        /// <summary>The CIS token service, which exchanges upload grants for upload tokens.</summary>
        public string CisAddress { get; set; }

        /// <summary>The event providers the trace session enables.</summary>
        public List<ProviderWhiteList.Provider> Providers { get; set; }
    }
}

using System;
using System.IO;
using System.Linq;
using System.Security.Principal;
using Telemetry;
using Telemetry.ScoutCollector;

namespace TracingHelpers
{
    /// <summary>
    /// The folder of AOT trace files: where a new one goes, which are of a period, and the cleaning of old ones.
    /// </summary>
    public class AotTraceCache
    {
        private const string Extension = ".etl";
        private double ageLimitSeconds;

        public AotTraceCache()
        {
            SetConfiguration();
        }

        /// <summary>The folder of the trace files.</summary>
        public string TraceLocation { get; private set; }

        /// <summary>The most the trace files may hold together.</summary>
        public uint MaxAotTraceSizeInMB { get; private set; }

        /// <summary>Takes the folder and limits from the configuration as it now is, and makes sure the folder exists.</summary>
        public void SetConfiguration()
        {
            Configuration configuration = Configuration.Current;
            TraceLocation = configuration.TraceFolder ?? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                ConstantStrings.AOTTraceHomeLocal.Replace('\\', Path.DirectorySeparatorChar), ConstantStrings.AOTTraceFolderName);
            MaxAotTraceSizeInMB = configuration.AotTraceSizeLimitInMB;
            ageLimitSeconds = configuration.AotTraceAgeLimitSeconds;
            Directory.CreateDirectory(TraceLocation);
        }

        /// <summary>Deletes the trace files older than the age limit, then the oldest ones while they hold more than the size limit.</summary>
        public void CleanTraceFiles()
        {
            long bytesLeft = MaxAotTraceSizeInMB * 1024L * 1024L;
            foreach (FileInfo file in TraceFiles().OrderByDescending(f => f.LastWriteTimeUtc))
            {
                bytesLeft -= file.Length;
                if (bytesLeft < 0 || (DateTime.UtcNow - file.LastWriteTimeUtc).TotalSeconds > ageLimitSeconds)
                {
                    file.Delete();
                }
            }
        }

        /// <summary>The name of a new trace file.</summary>
        public string GetNewAotFileName()
        {
            return ConstantStrings.AOTTraceFileNameWithoutExtension + "_" + DateTime.UtcNow.ToString("yyyyMMdd_HHmmss_fff") + Extension;
        }

        /// <summary>The trace files written in the last seconds.</summary>
        public FileInfo[] GetTraceFilesByTime(int seconds)
        {
            DateTime since = DateTime.UtcNow.AddSeconds(-seconds);
            return TraceFiles().Where(file => file.LastWriteTimeUtc >= since).OrderBy(file => file.LastWriteTimeUtc).ToArray();
        }

        private FileInfo[] TraceFiles()
        {
            return new DirectoryInfo(TraceLocation).GetFiles(ConstantStrings.AOTTraceFileNameWithoutExtension + "*" + Extension);
        }
    }

    /// <summary>
    /// The event providers the trace session may enable, as the configuration lists them.
    /// </summary>
    public static class ProviderWhiteList
    {
        /// <summary>An event provider and what of it to trace.</summary>
        public class Provider
        {
            public Guid guid;
            public byte traceLevel;
            public ulong classFlags;
        }

        public static Provider[] Providers
        {
            get { return Configuration.Current.Providers.ToArray(); }
        }
    }

    /// <summary>
    /// Who may collect the AOT traces.
    /// </summary>
    public class ACLChecker
    {
        /// <summary>Whether the identity may: the system account or an administrator.</summary>
        public bool AllowAccess(WindowsIdentity identity)
        {
            return identity.IsSystem || new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }
    }
}

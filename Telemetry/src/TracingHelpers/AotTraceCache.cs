/*
 * Manages a folder of .etl trace files. Settings from Configuration.Current choose the folder and
 * its size and age limits, and the folder is created if it is missing. Cleanup and the time-range
 * lookup both scan for files that match the name prefix and the extension. The file also exposes
 * the configured provider list and checks whether a Windows identity is the system account or an
 * administrator.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Principal;
using Telemetry;
using Telemetry.ScoutCollector;

namespace TracingHelpers
{
    public class AotTraceCache
    {
        private const string Extension = ".etl";
        private double _ageLimitSeconds;

        public AotTraceCache()
        {
            SetConfiguration();
        }

        public string TraceLocation { get; private set; }

        public uint MaxAotTraceSizeInMB { get; private set; }

        /// <summary>
        /// Can be called again to reload the settings. With no configured folder, the path falls
        /// under common application data, and backslashes in the constant become the platform
        /// separator.
        /// </summary>
        public void SetConfiguration()
        {
            Configuration configuration = Configuration.Current;
            TraceLocation = configuration.TraceFolder ?? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                ConstantStrings.AOTTraceHomeLocal.Replace('\\', Path.DirectorySeparatorChar), ConstantStrings.AOTTraceFolderName);
            MaxAotTraceSizeInMB = configuration.AotTraceSizeLimitInMB;
            _ageLimitSeconds = configuration.AotTraceAgeLimitSeconds;
            Directory.CreateDirectory(TraceLocation);
        }

        public void CleanTraceFiles()
        {
            // Files are walked newest first, and each file's size is taken from the budget. With a
            // 10 MB limit and three 4 MB files, the budget goes 6, 2, then -2, so the oldest file
            // is deleted. Once the budget is negative, every older file is deleted too. Any file
            // older than the age limit is deleted regardless of size.
            long bytesLeft = MaxAotTraceSizeInMB * 1024L * 1024L;
            foreach (FileInfo file in TraceFiles().OrderByDescending(f => f.LastWriteTimeUtc))
            {
                bytesLeft -= file.Length;
                if (bytesLeft < 0 || (DateTime.UtcNow - file.LastWriteTimeUtc).TotalSeconds > _ageLimitSeconds)
                {
                    file.Delete();
                }
            }
        }

        public string GetNewAotFileName()
        {
            // The fixed-width UTC timestamp, down to milliseconds, makes the names sort in time
            // order.
            return ConstantStrings.AOTTraceFileNameWithoutExtension + "_" + DateTime.UtcNow.ToString("yyyyMMdd_HHmmss_fff") + Extension;
        }

        public FileInfo[] GetTraceFilesByTime(int seconds)
        {
            DateTime since = DateTime.UtcNow.AddSeconds(-seconds);
            // Keeps files last written within the given number of seconds, oldest first.
            return TraceFiles().Where(file => file.LastWriteTimeUtc >= since).OrderBy(file => file.LastWriteTimeUtc).ToArray();
        }

        private FileInfo[] TraceFiles()
        {
            return new DirectoryInfo(TraceLocation).GetFiles(ConstantStrings.AOTTraceFileNameWithoutExtension + "*" + Extension);
        }
    }

    public static class ProviderWhiteList
    {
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

    public class ACLChecker
    {
        public bool AllowAccess(WindowsIdentity identity)
        {
            return identity.IsSystem || new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }
    }
}

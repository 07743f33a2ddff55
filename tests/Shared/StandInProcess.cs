using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace Tests.Shared
{
    /// <summary>
    /// A stand-in server of stubs/ running for one test on a free loopback port.
    /// </summary>
    public sealed class StandInProcess : IDisposable
    {
        private readonly Process process;

        /// <param name="script">the stand-in's script in stubs/</param>
        /// <param name="arguments">its arguments besides the port</param>
        public StandInProcess(string script, string arguments)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            process = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(RepositoryRoot, "stubs", script) + "\" --port " + Port + " " + arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            process.StandardOutput.ReadLine();
        }

        /// <summary>The folder that holds stubs/.</summary>
        public static string RepositoryRoot
        {
            get
            {
                string root = AppDomain.CurrentDomain.BaseDirectory;
                while (!Directory.Exists(Path.Combine(root, "stubs")))
                {
                    root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar));
                }
                return root;
            }
        }

        public int Port { get; private set; }

        public void Dispose()
        {
            process.Kill();
            process.Dispose();
        }
    }
}

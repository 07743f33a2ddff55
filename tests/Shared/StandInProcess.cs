using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace Tests.Shared
{
    /// <summary>
    /// A stand-in server run by python3 for one test on a free loopback port.
    /// </summary>
    public sealed class StandInProcess : IDisposable
    {
        private readonly Process process;

        /// <param name="arguments">python3's arguments, {0} standing for the port; the server's first output line says it listens</param>
        public StandInProcess(string arguments)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            process = Process.Start(new ProcessStartInfo("python3", "-u " + string.Format(arguments, Port))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            process.StandardOutput.ReadLine();
        }

        /// <summary>The stand-in script of stubs/, quoted.</summary>
        public static string Stub(string script)
        {
            return "\"" + Path.Combine(RepositoryRoot, "stubs", script) + "\"";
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

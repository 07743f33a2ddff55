using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using com.obrotro.wing.config;
using com.obrotro.wing.core.mpssource;

namespace com.obrotro.wing.core.Tests
{
    /// <summary>
    /// The XML-service stand-in (stubs/xmlservice.py) running for one test, with its request log.
    /// </summary>
    public sealed class XmlServiceStandIn : IDisposable
    {
        private readonly Process process;
        private readonly string log = Path.GetTempFileName();

        public XmlServiceStandIn(string arguments = "")
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            string root = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(root, "stubs")))
            {
                root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar));
            }
            string script = Path.Combine(root, "stubs", "xmlservice.py");
            process = Process.Start(new ProcessStartInfo("python3", "\"" + script + "\" --port " + port + " --log \"" + log + "\" " + arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            process.StandardOutput.ReadLine();
            Service = new MPSService(new MPSConnectionConfig("localhost:" + port));
        }

        public MPSService Service { get; private set; }

        /// <summary>The requests the stand-in received, one a line (each logged before it was answered).</summary>
        public string Log
        {
            get { return File.ReadAllText(log); }
        }

        public void Dispose()
        {
            process.Kill();
            process.Dispose();
            File.Delete(log);
        }
    }
}

/*
 * Runs the built HealthCheckCLI end to end by starting its DLL through dotnet, with
 * HEALTHCHECKCLI_HOME pointed at a temporary folder for each test instance, and checks exit codes,
 * printed text and the UsageData.jsonl file that runs leave there. The tests give CheckPort a real
 * loopback listener so that it passes, and a port from ClosedPort so that it fails. The update
 * test serves scripts with an HTTP server that python3 runs. The exit codes these tests expect are
 * 0 for a pass or a silent run, 1 for issues found, and 2 when a check could not run. xUnit builds
 * a new instance for each test, so each test gets its own home, which Dispose removes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Tests.Shared;
using Xunit;

namespace HealthCheckCLI.Tests
{
    /// <summary>
    /// Runs the built HealthCheckCLI as a process, with its own home folder.
    /// </summary>
    public class HealthCheckCliTests : IDisposable
    {
        /// <summary>
        /// The GUID in "N" format (32 hex digits, no dashes) keeps test instances that run side by
        /// side from sharing a home.
        /// </summary>
        private readonly string home = Path.Combine(Path.GetTempPath(), "healthcheckcli-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            // Directory.Delete throws when the folder is absent, which can happen if no run
            // created it.
            if (Directory.Exists(home))
            {
                Directory.Delete(home, true);
            }
        }

        private string UsageData
        {
            get
            {
                string path = Path.Combine(home, "UsageData.jsonl");
                // Gives "" when nothing has been recorded, so tests can assert an empty string to
                // show that recording was off.
                return File.Exists(path) ? File.ReadAllText(path) : "";
            }
        }

        private (int ExitCode, string Output) Run(params string[] args)
        {
            // BaseDirectory ends in bin/<configuration>/<framework>/, so after trimming the
            // trailing separator the parent of the framework folder is the configuration name, and
            // the CLI is looked up in the same configuration.
            string configuration = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar)).Parent.Name;
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, UseShellExecute = false };
            // Adding to ArgumentList passes each argument on its own, so paths with spaces need no
            // quoting.
            start.ArgumentList.Add(Path.Combine(StandInProcess.RepositoryRoot, "HealthCheckCLI", "bin", configuration, "net10.0", "HealthCheckCLI.dll"));
            foreach (string arg in args)
            {
                start.ArgumentList.Add(arg);
            }
            start.Environment["HEALTHCHECKCLI_HOME"] = home;
            using (Process cli = Process.Start(start))
            {
                // Reading all of stdout before WaitForExit keeps a full output pipe from blocking
                // the child while the test waits for it.
                string output = cli.StandardOutput.ReadToEnd();
                cli.WaitForExit();
                return (cli.ExitCode, output);
            }
        }

        /// <summary>
        /// Port 0 lets the OS pick a free loopback port; stopping the listener leaves nothing
        /// listening there, so a connection to it is expected to fail.
        /// </summary>
        private static int ClosedPort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        [Fact]
        public void HelpPrintsTheUsageAndNoParametersEndSilently()
        {
            var help = Run("-help");
            Assert.Equal(0, help.ExitCode);
            Assert.Contains("HealthCheckCLI -script <name>", help.Output);
            Assert.Contains("  CheckPort", help.Output);
            // A run with no arguments prints nothing and exits with 0.
            Assert.Equal((0, ""), Run());
        }

        [Fact]
        public void CeipToggleTurnsUsageRecordingOffAndOn()
        {
            // The listener stays open for the whole test so that CheckPort runs against it pass.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            string port = ((IPEndPoint)listener.LocalEndpoint).Port.ToString();
            try
            {
                // The toggle outlives the run: later runs read it from the same home.
                Assert.Equal((0, "CEIP usage collection is off.\n"), Run("-disableceip", "true"));
                Assert.Equal(0, Run("-script", "CheckPort", "-HostName", "localhost", "-Port", port).ExitCode);
                Assert.Equal("", UsageData);

                Assert.Equal((0, "CEIP usage collection is on.\n"), Run("-disableceip", "false"));
                // -TimeoutSeconds 2 bounds the wait on the closed port, and exit code 1 means
                // issues were found.
                Assert.Equal(1, Run("-script", "CheckPort", "-HostName", "localhost", "-Port", ClosedPort().ToString(), "-TimeoutSeconds", "2").ExitCode);
                Assert.Contains("\"healthCheck\":\"CheckPort\",\"status\":\"1\",\"seconds\":", UsageData);
                // Only the run made while CEIP was on is recorded, so the file holds a single JSON
                // line.
                Assert.Single(UsageData.Trim().Split('\n'));
            }
            finally
            {
                listener.Stop();
            }
        }

        [Fact]
        public void UpdateFetchesTheListedScriptsOrFailsWithTheSourceDown()
        {
            string source = Path.Combine(home, "source");
            Directory.CreateDirectory(source);
            // The index lists the script once by its name and once with "../"; the asserts below
            // require that the script lands only under Scripts and that nothing is written outside
            // it into home.
            File.WriteAllText(Path.Combine(source, "index.txt"), "CheckEcho.ps1\n../CheckEcho.ps1\n");
            File.WriteAllText(Path.Combine(source, "CheckEcho.ps1"), "param([string] $Text)\nif ($Text) { $Text } else { Write-Error 'nothing to echo' }\n");
            // {0} is replaced by the free port, and http.server serves the source folder from
            // there.
            using (var server = new StandInProcess("-m http.server {0} --bind 127.0.0.1 --directory \"" + source + "\""))
            {
                File.WriteAllText(Path.Combine(home, "Settings.json"), "{ \"UpdateSource\": \"http://localhost:" + server.Port + "/\" }");
                Assert.Equal((0, ""), Run("-updatescripts"));
                Assert.True(File.Exists(Path.Combine(home, "Scripts", "CheckEcho.ps1")));
                Assert.False(File.Exists(Path.Combine(home, "CheckEcho.ps1")));
                // The fetched script runs by its name without ".ps1", and -Text is passed as its
                // parameter.
                Assert.Equal(0, Run("-script", "CheckEcho", "-Text", "hello").ExitCode);
            }
            // The server is disposed by now, so a closed port is used as the source, and the
            // update must exit with 2 and the "could not run" message.
            File.WriteAllText(Path.Combine(home, "Settings.json"), "{ \"UpdateSource\": \"http://localhost:" + ClosedPort() + "/\" }");
            var down = Run("-updatescripts");
            Assert.Equal(2, down.ExitCode);
            Assert.StartsWith("Health check could not run: ", down.Output);
        }

        [Fact]
        public void RunningACheckEndsWithTheExitCodeAndMessageOfItsResult()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                var normal = Run("-script", "CheckPort", "-HostName", "localhost", "-Port", ((IPEndPoint)listener.LocalEndpoint).Port.ToString());
                Assert.Equal(0, normal.ExitCode);
                Assert.EndsWith("Health check passed: no issues found.\n", normal.Output);
            }
            finally
            {
                listener.Stop();
            }
            // The lowercase "checkport" shows that check names match regardless of case.
            var failure = Run("-script", "checkport", "-HostName", "localhost", "-Port", ClosedPort().ToString(), "-TimeoutSeconds", "2");
            Assert.Equal(1, failure.ExitCode);
            Assert.Contains("Issue: localhost:", failure.Output);
            Assert.EndsWith("Health check failed: issues found.\n", failure.Output);

            Assert.Equal((2, "Unknown health check: Missing (see -help).\n"), Run("-script", "Missing"));
            Assert.Equal((2, "No health check given: name one with -script (see -help).\n"), Run("-HostName", "localhost"));
            // An unknown parameter makes the check itself fail with exit code 2; in this fresh
            // home, usage recording is on without any toggle, and the run is recorded with status
            // -1.
            var broken = Run("-script", "CheckPort", "-Bogus", "1");
            Assert.Equal(2, broken.ExitCode);
            Assert.StartsWith("CheckPort failed: ", broken.Output);
            Assert.Contains("\"status\":\"-1\"", File.ReadAllText(Path.Combine(home, "UsageData.jsonl")));
        }
    }
}

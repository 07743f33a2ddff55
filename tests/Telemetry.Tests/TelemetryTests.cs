/*
 * Tests the telemetry components. The token store keeps tokens in the registry and promotes an
 * upload grant to an upload token by calling a CIS service that python3 runs from stubs/cis.py.
 * TraceItem records are checked in their JSON and native forms, and TraceStream is checked as it
 * reads trace items or cached files out as one JSON array. Telemetry.exe is run as a process under
 * mono and driven through its named pipe and its settings file. Each test instance gets its own
 * temporary folder for settings and files, and Dispose deletes it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using Newtonsoft.Json;
using Telemetry.NamedPipeWrapper;
using Telemetry.TokenStorage;
using Telemetry.Tracing;
using TelemetrySvcMsgLib;
using Tests.Shared;
using TracingHelpers;
using Xunit;

namespace Telemetry.Tests
{
    public class TelemetryTests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "telemetry-" + Guid.NewGuid().ToString("N"));

        public TelemetryTests()
        {
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// Every call overwrites the same settings.json, so a later call replaces the settings; the
        /// service test relies on this to change settings while the service runs.
        /// </summary>
        private string WriteSettings(string json)
        {
            string path = Path.Combine(folder, "settings.json");
            File.WriteAllText(path, json);
            return path;
        }

        /// <summary>
        /// Builds an 88-byte event record. The offsets used here are the ones the JSON test reads
        /// back: thread id 4242 at 8, process id at 12, the time as a UTC FILETIME at 16, the
        /// provider GUID at 24, level 4 at 44, keyword 0x10 at 48, and the user data length at 86.
        /// </summary>
        private static TraceItem Item(int processId, params byte[] userData)
        {
            var record = new byte[88];
            BitConverter.GetBytes((ushort)88).CopyTo(record, 0);
            BitConverter.GetBytes((ushort)(EventHeaderFlags.Header64Bit | EventHeaderFlags.ProcessorIndex)).CopyTo(record, 4);
            BitConverter.GetBytes((ushort)EventPropertyFlags.Xml).CopyTo(record, 6);
            BitConverter.GetBytes(4242).CopyTo(record, 8);
            BitConverter.GetBytes(processId).CopyTo(record, 12);
            BitConverter.GetBytes(new DateTime(2026, 12, 11, 9, 30, 0, DateTimeKind.Utc).ToFileTimeUtc()).CopyTo(record, 16);
            new Guid("22fb2cd6-0e7b-422b-a0c7-2fad1fd0e716").ToByteArray().CopyTo(record, 24);
            record[44] = 4;
            BitConverter.GetBytes(0x10UL).CopyTo(record, 48);
            BitConverter.GetBytes((ushort)userData.Length).CopyTo(record, 86);
            return new TraceItem { EventRecordContents = record, UserDataContents = userData };
        }

        /// <summary>
        /// Reads in chunks of bufferSize bytes, so TraceStream must handle its output being split
        /// across reads. Decoding only at the end keeps multi-byte characters that span two chunks
        /// intact.
        /// </summary>
        private static string ReadAll(Stream stream, int bufferSize)
        {
            var text = new MemoryStream();
            var buffer = new byte[bufferSize];
            // A stream that repeats itself stops here, well past any expected text, and fails the comparison.
            for (int n; text.Length < 10000 && (n = stream.Read(buffer, 0, bufferSize)) > 0;)
            {
                text.Write(buffer, 0, n);
            }
            return Encoding.UTF8.GetString(text.ToArray());
        }

        [Fact]
        public async Task TokenStoreKeepsTokensAndPromotesAGrantAtTheCisService()
        {
            // As the service's install does: Mono cannot map the account that TokenStore's own key ACL names.
            Registry.LocalMachine.CreateSubKey(@"Software\Obrotro\Telemetry\Tokens").Close();
            // The tokens live in registry keys shared across runs, so a leftover upload token is
            // cleared first.
            TokenStore.DeleteUploadToken();
            TokenStore.UploadToken = "UT-1";
            Assert.True(TokenStore.UploadTokenExists);
            // When an upload token is already present, it is returned as is and no promotion
            // happens.
            Assert.Equal("UT-1", await TokenStore.GetUploadTokenPromoteIfNecessaryAsync());
            TokenStore.DeleteUploadToken();
            Assert.False(TokenStore.UploadTokenExists);

            TokenStore.ScoutToken = "scout-secret";
            Assert.True(TokenStore.ScoutTokenExists);
            Assert.Equal("scout-secret", TokenStore.ScoutToken);
            using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Obrotro\Telemetry\Scout\Tokens"))
            {
                // The scout token is stored as bytes that do not contain its plain text.
                Assert.DoesNotContain("scout-secret", Encoding.UTF8.GetString((byte[])key.GetValue("ScoutUploadToken")));
            }
            // Setting an empty string removes the token, and null is accepted afterwards as well.
            TokenStore.ScoutToken = "";
            Assert.False(TokenStore.ScoutTokenExists);
            TokenStore.ScoutToken = null;

            using (var cis = new StandInProcess(StandInProcess.Stub("cis.py") + " --port {0}"))
            {
                // cisAddress points the token store at the CIS server on its free port.
                Configuration.SettingsPath = WriteSettings("{ \"cisAddress\": \"http://localhost:" + cis.Port + "/\" }");
                TokenStore.UploadGrantToken = "UG-unknown";
                // A grant the server does not know makes the call throw a WebException, and the
                // grant is kept rather than deleted.
                await Assert.ThrowsAsync<WebException>(() => TokenStore.GetUploadTokenPromoteIfNecessaryAsync());
                Assert.True(TokenStore.UploadGrantTokenExists);

                TokenStore.UploadGrantToken = "UG-7f3c2a91-customer-one";
                // An accepted grant yields a new "UT-" token, which is stored as the upload token
                // while the grant is removed.
                string token = await TokenStore.GetUploadTokenPromoteIfNecessaryAsync();
                Assert.StartsWith("UT-", token);
                Assert.Equal(token, TokenStore.UploadToken);
                Assert.False(TokenStore.UploadGrantTokenExists);
                TokenStore.DeleteUploadToken();
            }
        }

        [Fact]
        public void TraceItemGoesToJsonAndToANativeEventRecord()
        {
            TraceItem item = Item(1234, 0xAB, 0xCD, 0xEF);
            string json = JsonConvert.SerializeObject(item);
            // The JSON holds only R and U, the record bytes and the user data; every other
            // property is read from those bytes.
            Assert.Equal(new[] { "R", "U" }, Newtonsoft.Json.Linq.JObject.Parse(json).Properties().Select(p => p.Name));
            TraceItem back = JsonConvert.DeserializeObject<TraceItem>(json);
            Assert.Equal(item.EventRecordContents, back.EventRecordContents);
            // UserDataString shows the user data as uppercase hex, so 0xAB, 0xCD and 0xEF give
            // "ABCDEF".
            Assert.Equal("ABCDEF", back.UserDataString);
            Assert.Equal(new object[] { 1234, 4242, new Guid("22fb2cd6-0e7b-422b-a0c7-2fad1fd0e716"), new DateTime(2026, 12, 11, 9, 30, 0), (byte)4, 0x10UL, (ushort)3 },
                new object[] { back.ProcessId, back.ThreadId, back.ProviderGuid, back.Time, back.Level, back.Keyword, back.UserDataLength });
            Assert.Equal(EventHeaderFlags.Header64Bit | EventHeaderFlags.ProcessorIndex, back.Flags);
            Assert.Equal(EventPropertyFlags.Xml, back.EventProperty);

            // The native block holds the 88 header bytes, then a zero pointer at 88, the user data
            // pointer at 88 + IntPtr.Size, and another zero pointer after it. Using IntPtr.Size
            // keeps these offsets right in both 32-bit and 64-bit processes, and the block must be
            // released with FreeNativeStructPointer.
            IntPtr record = back.GetNativeStructPointer();
            var header = new byte[88];
            Marshal.Copy(record, header, 0, 88);
            Assert.Equal(item.EventRecordContents, header);
            Assert.Equal(IntPtr.Zero, Marshal.ReadIntPtr(record, 88));
            var userData = new byte[3];
            Marshal.Copy(Marshal.ReadIntPtr(record, 88 + IntPtr.Size), userData, 0, 3);
            Assert.Equal(new byte[] { 0xAB, 0xCD, 0xEF }, userData);
            Assert.Equal(IntPtr.Zero, Marshal.ReadIntPtr(record, 88 + 2 * IntPtr.Size));
            back.FreeNativeStructPointer(record);
            IntPtr noUserData = Item(1).GetNativeStructPointer();
            // An item with no user data gets a zero user data pointer.
            Assert.Equal(IntPtr.Zero, Marshal.ReadIntPtr(noUserData, 88 + IntPtr.Size));
            Item(1).FreeNativeStructPointer(noUserData);
        }

        [Fact]
        public void TraceStreamReadsOutOneJsonArrayAtAnyBufferSize()
        {
            var metadata = new List<TraceItem> { Item(1) };
            var items = new List<TraceItem> { Item(2, 1), Item(3, 2, 3), Item(4) };
            File.WriteAllText(Path.Combine(folder, "a.json"), "{\"a\":1}");
            File.WriteAllText(Path.Combine(folder, "b.json"), "{\"b\":[2]}");
            // vanished.json is never written, and the expected output below shows that it is
            // skipped.
            var files = new[] { "a.json", "vanished.json", "b.json" }.Select(name => new OneTraceFile { FullName = Path.Combine(folder, name) }).ToArray();

            // Buffer sizes run from a single byte up past the whole output, so brackets, commas
            // and item text are split across reads at many different points.
            foreach (int size in new[] { 1, 2, 3, 5, 8, 100, 4096 })
            {
                Assert.Equal(JsonConvert.SerializeObject(metadata.Concat(items)), ReadAll(new TraceStream(metadata.GetEnumerator(), items.GetEnumerator(), null), size));
                // Cached file contents are inserted verbatim after the metadata items, inside the
                // same array.
                Assert.Equal("[" + JsonConvert.SerializeObject(metadata[0]) + ",{\"a\":1},{\"b\":[2]}]", ReadAll(new TraceStream(metadata.GetEnumerator(), null, files), size));
                Assert.Equal("[{\"a\":1},{\"b\":[2]}]", ReadAll(new TraceStream(null, null, files), size));
            }
            // Each cached file is closed once it is read.
            File.Open(Path.Combine(folder, "a.json"), FileMode.Open, FileAccess.ReadWrite, FileShare.None).Dispose();
            // With nothing to read, the stream yields an empty JSON array.
            Assert.Equal("[]", ReadAll(new TraceStream(null, null, new OneTraceFile[0]), 10));
        }

        [Fact]
        public void TraceListenerServiceCollectsAndAnswersAotTraceRequests()
        {
            string traces = Path.Combine(folder, "traces");
            Directory.CreateDirectory(traces);
            string old = Path.Combine(traces, "AOTTrace_old.etl");
            string earlier = Path.Combine(traces, "AOTTrace_earlier.etl");
            File.WriteAllText(old, "");
            File.WriteAllText(earlier, "");
            // The nine-day-old file is expected to be deleted when the service starts, while the
            // two-hour-old one is not checked.
            File.SetLastWriteTimeUtc(old, DateTime.UtcNow.AddDays(-9));
            File.SetLastWriteTimeUtc(earlier, DateTime.UtcNow.AddHours(-2));
            // A short random pipe name keeps runs on the same machine from colliding.
            string pipeName = "telemetry-test-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            string settings = "{ \"listeners\": [\"trace\"], \"aotProcessNamedPipeName\": \"" + pipeName + "\", \"traceFolder\": \"" + traces + "\" }";
            string settingsPath = WriteSettings(settings);
            var output = new StringBuilder();
            var service = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Telemetry.exe") + "\" \"" + settingsPath + "\"")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            });
            // Output lines arrive on another thread, so appends and reads both lock the builder;
            // said polls it for up to 20 seconds.
            service.OutputDataReceived += (sender, e) => { lock (output) { output.AppendLine(e.Data); } };
            service.BeginOutputReadLine();
            Func<string, bool> said = text => SpinWait.SpinUntil(() => { lock (output) { return output.ToString().Contains(text); } }, 20000);
            try
            {
                Assert.True(said("Start Trace Session status = 0"));
                // The pattern leaves out both seeded files, whose names have letters after the
                // underscore, so exactly one file created by the service must match.
                string[] logs = Directory.GetFiles(traces, "AOTTrace_2*.etl");
                Assert.Single(logs);
                Assert.False(File.Exists(old));

                using (var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut))
                {
                    pipe.Connect(10000);
                    // The request is written as a typed message on the pipe, and the answer is
                    // read back from the same pipe.
                    MessageReceivedEventArgs<TelemetryServiceMessageTypes>.Write(pipe, TelemetryServiceMessageTypes.MsgTypeGetAOTTraceReq, new GetAOTTraceReq { duration = 600 });
                    var answer = MessageReceivedEventArgs<TelemetryServiceMessageTypes>.Read(pipe);
                    Assert.Equal(TelemetryServiceMessageTypes.MsgTypeGetAOTTraceRsp, answer.MessageType);
                    var response = MessageReceivedEventArgs<TelemetryServiceMessageTypes>.Deserialize<GetAOTTraceRsp>(answer.GetMessage());
                    // The answer lists only the current session's log, not the two-hour-old file
                    // that is still in the folder.
                    Assert.Equal(logs, response.Files.Select(file => file.FullName));
                }

                // Removing "trace" from the listeners in the running service's settings file makes
                // it stop collection without a restart.
                File.WriteAllText(settingsPath, settings.Replace("[\"trace\"]", "[]"));
                Assert.True(said("StopCollection: Trace Session Control Query status = 0"));
                // Closing stdin makes the service stop and exit with code 0.
                service.StandardInput.Close();
                Assert.True(service.WaitForExit(20000));
                Assert.Equal(0, service.ExitCode);
                Assert.True(said("Telemetry service stopped"));
            }
            finally
            {
                // Kills the service if a failed assert left it running, so it does not outlive the
                // test.
                if (!service.HasExited)
                {
                    service.Kill();
                }
            }
        }
    }
}

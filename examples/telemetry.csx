// The telemetry library: the token store (with the CIS stand-in) and trace streams of the service's AOT traces (see README):
//   TELEMETRY_SETTINGS=Telemetry/bin/Debug/net48/Telemetry.json csharp -r:Telemetry/bin/Debug/net48/Telemetry.exe -r:Telemetry/bin/Debug/net48/Newtonsoft.Json.dll -r:System.Security examples/telemetry.csx
using System.IO;
using System.IO.Pipes;
using Microsoft.Win32;
using Telemetry.NamedPipeWrapper;
using Telemetry.TokenStorage;
using Telemetry.Tracing;
using TelemetrySvcMsgLib;

// The service's install creates the token key (TokenStore's own ACL names an account Mono cannot map).
Registry.LocalMachine.CreateSubKey(@"Software\Obrotro\Telemetry\Tokens").Close();
TokenStore.DeleteUploadToken();
TokenStore.UploadGrantToken = "UG-7f3c2a91-customer-one";
Console.WriteLine("upload token for the grant: " + TokenStore.GetUploadTokenPromoteIfNecessaryAsync().Result + " (grant kept: " + TokenStore.UploadGrantTokenExists + ")");
TokenStore.ScoutToken = "scout-token-42";
Console.WriteLine("scout token, DPAPI-protected in HKCU: " + TokenStore.ScoutToken);

GetAOTTraceRsp traces;
using (var pipe = new NamedPipeClientStream(".", Telemetry.Configuration.Current.AotProcessNamedPipeName, PipeDirection.InOut))
{
    pipe.Connect(5000);
    MessageReceivedEventArgs<TelemetryServiceMessageTypes>.Write(pipe, TelemetryServiceMessageTypes.MsgTypeGetAOTTraceReq, new GetAOTTraceReq { duration = 600 });
    traces = MessageReceivedEventArgs<TelemetryServiceMessageTypes>.Deserialize<GetAOTTraceRsp>(MessageReceivedEventArgs<TelemetryServiceMessageTypes>.Read(pipe).GetMessage());
}
Console.WriteLine("AOT trace files of the last 10 minutes: " + string.Join(", ", traces.Files.Select(file => Path.GetFileName(file.FullName))));

var record = new byte[88];
BitConverter.GetBytes(4711).CopyTo(record, 12);
var metadata = new List<TraceItem> { new TraceItem { EventRecordContents = record, UserDataContents = new byte[] { 0x2A } } };
using (var reader = new StreamReader(new TraceStream(metadata.GetEnumerator(), traces.TraceItems.GetEnumerator(), null)))
{
    Console.WriteLine("trace stream: " + reader.ReadToEnd());
}

// Typed registry settings and DebugSupport under Mono (see README):
//   csharp -r:Obrotro.Fma.Sdk.Registry/bin/Debug/net48/Obrotro.Fma.Sdk.Registry.dll examples/registry.csx
using System.Diagnostics;
using Microsoft.Win32;
using Obrotro.Fma.Sdk.Registry;

class CalculatorSettings : RegistrySettings
{
    public CalculatorSettings() : base(@"SOFTWARE\Obrotro\Calculator", @"SOFTWARE\Policies\Obrotro\Calculator", true) { }
}

var log = Trace.Listeners.Add(new ConsoleTraceListener());
Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Obrotro\Calculator", false);
Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Policies\Obrotro\Calculator", false);

var settings = new CalculatorSettings();
settings.SetInt("Port", 70000);
settings.SetLong("MaxBytes", 5000000000L);
settings.SetBool("Verbose", true);
settings.SetString("Site", "Cambridge");
settings.SetBinary("Key", new byte[] { 1, 2, 3 });
settings.CreateKey("Zones");
Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Policies\Obrotro\Calculator").SetValue("Site", "Set by policy");

Console.WriteLine("Port     {0} (70000 clamped to 1..65535)", settings.GetInt("Port", 8080, 1, 65535));
Console.WriteLine("MaxBytes {0}", settings.GetLong("MaxBytes", 0, null, null));
Console.WriteLine("Verbose  {0}, Missing {1}", settings.GetBool("Verbose", false), settings.GetString("Missing", "(default)"));
Console.WriteLine("Site     {0}", settings.GetString("Site", ""));
Console.WriteLine("Key      {0}", BitConverter.ToString(settings.GetBinary("Key", null)));
Console.WriteLine("Keys     {0}", string.Join(",", settings.Keys));
Console.WriteLine("Port as a long: {0}", settings.GetLong("Port", -1, null, null));

DebugSupport.RegistryPath = @"SOFTWARE\Obrotro\Calculator";
settings.SetInt(DebugSupport.WaitForDebuggerAttachedTimeoutSecondsValue, 2);
settings.SetInt(DebugSupport.WaitForDebuggerAttachedIntervalMillisecondsValue, 250);
var watch = Stopwatch.StartNew();
DebugSupport.WaitForDebuggerAttached();
Console.WriteLine("No debugger attached: went on after {0:0.0} s", watch.Elapsed.TotalSeconds);

// Launch info and an ICA override with the WING library under Mono (see README):
//   csharp -r:com.obrotro.wing/bin/Debug/net48/com.obrotro.wing.dll examples/wing.csx
using com.obrotro.wing;
using com.obrotro.wing.types;

var info = new AppLaunchInfo { PublisherName = "Sales farm", AudioQuality = AudioQuality.MEDIUM, ClientPrinterSpooling = true };
info.EncryptionLevel = EncryptionLevel.RC5_128;
info.IsProtected = true;
Console.WriteLine("Session sharing key: " + info.generateSessionSharingKey());
Console.WriteLine("Client printing:     " + info.ClientPrintingEnabled);
try
{
    info.ColorDepth = ColorDepth.COLOR_256;
}
catch (InvalidOperationException e)
{
    Console.WriteLine("Protected:           " + e.Message);
}

var launch = new AppLaunchParams(ClientType.SDK);
launch.ApplyIcaOverride(ICAFile.Parse("[ApplicationServers]\nNotepad=\n[Notepad]\nDesiredColor=8\nTWIMode=On\n[WFClient]\nProxyType=Auto\n"), "Notepad 2026");
launch.ApplyIcaOverride(ICAFile.Parse("[ApplicationServers]\nNotepad=\n[Notepad]\nDesiredColor=4\nKeyboardTimer=50\n"), "Notepad 2026");
Console.Write(launch.IcaOverride);
foreach (var entry in launch.LaunchOverride.Values)
{
    Console.WriteLine("override {0} = {1}", entry.Key, entry.Value);
}

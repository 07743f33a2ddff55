// The FTA transformer over an in-memory source, as the WING pipeline builds it (see README):
//   csharp -nowarn:105 -r:com.obrotro.wing/bin/Debug/net48/com.obrotro.wing.dll -r:com.obrotro.wing.core/bin/Debug/net48/com.obrotro.wing.core.dll examples/InMemoryProvider.cs examples/fta.csx
// (InMemoryProvider.cs comes first: it is the caller's source provider, and imports what this script uses)
using com.obrotro.wing.core.ftaprovider;
using com.obrotro.wing.types;

var Document = "Obrotro.MPS.Document";
var Application = "Obrotro.MPS.Application";

Func<InMemoryProvider> NewSource = () =>
{
    var source = new InMemoryProvider();
    var viewer = new Resource("Viewer", "viewer.exe", Application);
    var writer = new Resource("Writer", "writer.exe", Application);
    viewer.SetFileTypes(new[] { new FileType("Word document", false, ".DOCX", ".DOC") });
    writer.SetFileTypes(new[] { new FileType("Word document", true, ".docx") });
    viewer.SetLaunch(new PlayerLaunch("Viewer"));
    writer.SetLaunch(new PlayerLaunch("Writer"));
    viewer.SetAccessClientTypes(new[] { "content" });
    writer.SetAccessClientTypes(new[] { "ica30" });
    var signed = new Resource("Signed", @"\\files\signed.docx", Document);
    signed.GetProperties().SetProperty("sso", true);
    source.Resources.AddRange(new[] { viewer, writer, signed,
        new Resource("Report", @"\\files\reports\q4.docx", Document),
        new Resource("Budget", @"\\files\budget.doc", Document),
        new Resource("Notes", @"\\files\notes.txt", Document) });
    return source;
};

Action<string, QueryResult> Print = (title, result) =>
{
    Console.WriteLine("{0} (status {1}):", title, result.Status);
    foreach (var resource in result.Resources)
    {
        var launch = resource.GetLaunch() == null ? null : resource.GetLaunch().Launch(null, new Context(), new AppLaunchParams(ClientType.WEB));
        Console.WriteLine("  {0,-7} {1,-45} {2}", resource.Name, string.Join("+", resource.GetResourceTypes()),
            launch == null ? "not launchable" : launch.FriendlyName + " " + launch.CommandLine + " via " + string.Join(",", resource.GetAccessClientTypes()));
    }
};

var documents = new Query();
documents.Rules.Add(new QueryRule("Obrotro.ResourceType", QueryOperator.MATCHES, Document));
var factory = new FTAProviderFactory();
Print("findResources", factory.CreateTransformer(null, NewSource(), null, null).findResources(documents, new Context()));
Print("findResourcesAsync", factory.CreateTransformer(null, NewSource(), null, null).findResourcesAsync(documents, new Context()).Result);

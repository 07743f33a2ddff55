/*
 * Checks the transformer from FTAProviderFactory, which wraps a provider and, for document
 * resources the wrapped provider returns, attaches a launch that opens the document with a player
 * application. PartialPlayers answers from an in-memory list and marks two-rule queries partial;
 * Find fills it with two .DOCX players, several documents and a resource that is both document and
 * application, then runs one document query synchronously or asynchronously. The facts expect the
 * partial status to reach the result, and only the plain .docx document without the sso property
 * to gain the farm-default player's launch.
 */
using System.Threading.Tasks;
using com.obrotro.wing.core.ftaprovider;
using com.obrotro.wing.core.mpssource;
using com.obrotro.wing.InternalAPI.MPSSourceApi;
using com.obrotro.wing.types;
using com.obrotro.wing.webpn;
using Xunit;

namespace com.obrotro.wing.core.Tests
{
    public class FtaProviderTests
    {
        private const string Document = "Obrotro.MPS.Document";
        private const string Application = "Obrotro.MPS.Application";

        /// <summary>Answers the player queries (two rules) as partial.</summary>
        private class PartialPlayers : IProvider
        {
            /// <summary>
            /// Holds every resource; answers are delegated to it.
            /// </summary>
            public readonly InMemoryProvider Source = new InMemoryProvider();

            public QueryResult findResources(Query query, Context env)
            {
                var result = Source.findResources(query, env);
                // Find's document query has a single rule and keeps the source status, so a
                // partial status in the final result can only have come from a two-rule player
                // query.
                return query.Rules.Count == 2 ? new QueryResult(result.Resources, SearchStatus.PARTIAL_PERSISTENT) : result;
            }

            public Task<QueryResult> findResourcesAsync(Query query, Context env)
            {
                return Task.FromResult(findResources(query, env));
            }
        }

        /// <summary>
        /// isFarmDefault marks the player as the farm default for .DOCX; the launch takes the
        /// player's name and one access client type is set.
        /// </summary>
        private static Resource Player(string name, bool isFarmDefault, string clientType)
        {
            var player = new Resource(name, name + ".exe", Application);
            // The extension is upper case while the documents use .docx, so the report gaining a
            // launch shows matching ignores case.
            player.SetFileTypes(new[] { new FileType("Document", isFarmDefault, ".DOCX") });
            player.SetLaunch(new PlayerLaunch(name));
            player.SetAccessClientTypes(new[] { clientType });
            return player;
        }

        private static QueryResult Find(bool async, out Resource report, out Resource signed, out Resource plain)
        {
            var provider = new PartialPlayers();
            report = new Resource("Report", @"\\files\q4.docx", Document);
            signed = new Resource("Signed", @"\\files\signed.docx", Document);
            // The sso property keeps this document out of the transformation, as the asynchronous
            // fact checks.
            signed.GetProperties().SetProperty("sso", true);
            plain = new Resource("Plain", @"\\files\README", Document);
            // Notes has no .DOCX player and Tool is already an Application, so both keep no
            // launch; Plain has no extension at all.
            provider.Source.Resources.AddRange(new[] { Player("Viewer", false, "content"), Player("Writer", true, "ica30"), report, signed, plain,
                new Resource("Notes", @"\\files\notes.txt", Document), new Resource("Tool", @"\\files\tool.docx", Document, Application) });

            var query = new Query();
            query.Rules.Add(new QueryRule("Obrotro.ResourceType", QueryOperator.MATCHES, Document));
            // The transformer is disposed after the query; Source returns the very provider it
            // wraps.
            using (var transformer = new FTAProviderFactory().CreateTransformer(null, provider, null, null))
            {
                Assert.Same(provider, transformer.Source);
                return async ? transformer.findResourcesAsync(query, new Context()).Result : transformer.findResources(query, new Context());
            }
        }

        private static void AssertPlayedByTheDefaultPlayer(Resource document)
        {
            // A transformed document gains Application after Document and takes the access client
            // type of Writer, the farm default, rather than Viewer's.
            Assert.Equal(new[] { Document, Application }, document.GetResourceTypes());
            Assert.Equal(new[] { "ica30" }, document.GetAccessClientTypes());
            Assert.IsType<FTALaunch>(document.GetLaunch());
            var info = document.GetLaunch().Launch(null, new Context(), new AppLaunchParams(ClientType.WEB));
            Assert.Equal("Writer", info.FriendlyName);
            // The launch is named after the player and passes the document's access URL as its
            // command line.
            Assert.Equal(document.GetAccessUrl(), info.CommandLine);
        }

        [Fact]
        public void FindResourcesGivesDocumentsTheBestPlayersLaunch()
        {
            Resource report, signed, plain;
            var result = Find(false, out report, out signed, out plain);

            Assert.Same(SearchStatus.PARTIAL_PERSISTENT, result.Status);
            AssertPlayedByTheDefaultPlayer(report);
            Assert.Null(signed.GetLaunch());
            Assert.Null(plain.GetLaunch());
            Assert.Null(result.Resources.Find(r => r.Name == "Notes").GetLaunch());
            Assert.Null(result.Resources.Find(r => r.Name == "Tool").GetLaunch());
        }

        [Fact]
        public void FindResourcesAsyncLeavesSingleSignOnDocumentsAlone()
        {
            Resource report, signed, plain;
            var result = Find(true, out report, out signed, out plain);

            Assert.Same(SearchStatus.PARTIAL_PERSISTENT, result.Status);
            AssertPlayedByTheDefaultPlayer(report);
            Assert.Null(signed.GetLaunch());
            Assert.Equal(new[] { Document }, signed.GetResourceTypes());
            Assert.Null(plain.GetLaunch());
        }
    }
}

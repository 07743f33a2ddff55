using Obrotro.DeliveryServices.WingImpl;
using System.Collections.Generic;
using System.Threading.Tasks;
using com.obrotro.wing;
using com.obrotro.wing.core.mpssource;
using com.obrotro.wing.webpn;
using System;

namespace com.obrotro.wing.core.ftaprovider
{
    /// <summary>
    /// A Transformer that finds all resources which can be played.
    /// This Transformer looks for resources that are documents. In the future,
    /// we may also check multimedia types, but this should get us a long way
    /// (most players should provide some method to play multimedia).
    /// </summary>
    public class FTAProvider : ITransformer
    {
        /// <summary>
        /// Never null, because the constructor rejects null.
        /// </summary>
        private readonly IProvider _provider;

        /// <summary>
        /// Constructor, taking an IProvider. We need a provider
        /// to find launching information - or we can't transform
        /// a document into a launchable application.
        /// The environment that FTAProvider works within has to
        /// have a provider that can find APPLICATION's, not
        /// just documents.
        /// Note: it does NOT make sense to have two providing
        /// local objects, and an FTAProvider connect to an ITransformer,
        /// since it will screw up ID caching issues.
        /// </summary>
        public FTAProvider(IProvider provider)
        {
            if (provider == null)
            {
                throw new System.ArgumentNullException("provider");
            }

            _provider = provider;
        }
        
        /// <summary>
        /// Find resources. Overriding findResources performs transformations
        /// of resource's MPSLaunch objects, so that the actual launch string will
        /// launch the player with the document.
        /// </summary>
        public async Task<QueryResult> findResourcesAsync(Query query, Context env)
        {
            // Resources are converted in place, so the source's own list is returned, together
            // with the combined status.
            QueryResult resSet = await Source.findResourcesAsync(query, env);

            SearchStatus status = resSet.Status;
            
            foreach (Resource itr in resSet.Resources)
            {
                String[] resourceTypes = itr.GetResourceTypes();
                if (resourceTypes == null)
                {
                    continue;
                }
                // process if resource type is a document & not an application.
                // keep app-specific properties. Also do not convert docs with stored user prefs.
                bool isDocType = false;
                // Only a document that is not also an application and has no "sso" property is
                // converted. A converted document is given both types, so passing it through again
                // leaves it alone.
                bool isAppType = false;
                foreach (String s in resourceTypes)
                {
                    if (s == "Obrotro.MPS.Document")
                    {
                        isDocType = true;
                    }
                    else if (s == "Obrotro.MPS.Application")
                    {
                        isAppType = true;
                    }                   
                }
                bool hasSSO = false;
                if (itr.GetProperties() != null)
                {
                    hasSSO = itr.GetProperties().GetPropertyNames().Contains("sso");
                }
                if (isDocType && !isAppType && !hasSSO)
                {
                    SearchStatus conversionStatus = await convertDocumentAsync(itr, env);
                    // The result keeps the highest-precedence status among the source query and
                    // every player query.
                    if (conversionStatus.isHigherPrecedenceThan(status))
                    {
                        status = conversionStatus;
                    }
                }
            }
            return new QueryResult(resSet.Resources, status);
        }

        /// <summary>
        /// Synchronous twin of findResourcesAsync. A change to the filtering belongs in both.
        /// </summary>
        public QueryResult findResources(Query query, Context env)
        {
            QueryResult resSet = Source.findResources(query, env);

            SearchStatus status = resSet.Status;
            
            foreach (Resource itr in resSet.Resources)
            {
                String[] resourceTypes = itr.GetResourceTypes();
                if (resourceTypes == null)
                {
                    continue;
                }
                // process if resource type is a document & not an application.
                // keep app-specific properties. Also do not convert docs with stored user prefs.
                bool isDocType = false;
                bool isAppType = false;
                foreach (String s in resourceTypes)
                {
                    if (s == "Obrotro.MPS.Document")
                    {
                        isDocType = true;
                    }
                    else if (s == "Obrotro.MPS.Application")
                    {
                        isAppType = true;
                    }
                }
                bool hasSSO = false;
                if (itr.GetProperties() != null)
                {
                    hasSSO = itr.GetProperties().GetPropertyNames().Contains("sso");
                }
                if (isDocType && !isAppType && !hasSSO)
                {
                    SearchStatus conversionStatus = convertDocument(itr, env);
                    if (conversionStatus.isHigherPrecedenceThan(status))
                    {
                        status = conversionStatus;
                    }
                }
            }
            return new QueryResult(resSet.Resources, status);
        }

        /// <summary>
        /// Return this FTAProvider's IProvider. FTAProvider is guaranteed to have non-null IProvider.
        /// </summary>
        public IProvider Source
        {
            get
            {
                return _provider;
            }
        }

        /// <summary>
        /// Should we dispose the underlying ITransformer?
        /// </summary>
        public void Dispose()
        {
        }

        /// <summary>
        /// Returns the text from the last dot on, upper-cased, or null when there is no dot or the
        /// dot is last. Examples: "report.pdf" gives ".PDF", "a.tar.gz" gives ".GZ", and both
        /// "notes." and "notes" give null.
        /// </summary>
        public static String getFileExtension(String filename)
        {
            if (filename == null)
            {
                return null;
            }
            int index = filename.LastIndexOf(".", StringComparison.Ordinal);
            if (index == -1 || index == filename.Length - 1)
            {
                return null;
            }
            else
            {
                return filename.Substring(index).ToUpper();
            }
        }

        /// <summary>
        /// The extension is matched as given, dot included, e.g. ".PDF".
        /// </summary>
        public static Query constructPlayerQuery(String extension)
        {
            Query q = new Query();
            q.Rules.Add(new QueryRule("Obrotro.ResourceType", QueryOperator.MATCHES, "Obrotro.MPS.Application"));
            q.Rules.Add(new QueryRule("Obrotro.MPS.PlaysFileExtension", QueryOperator.MATCHES, extension));
            return q;
        }

        /// <summary>
        /// A player marked as farm default for the extension wins at once. Otherwise the first
        /// supporting player, in enumeration order, is chosen. Returns null when nothing matches or
        /// either argument is null.
        /// </summary>
        private static Resource findBestPlayer(IEnumerable<Resource> players, String extension)
        {
            if (players == null || extension == null)
            {
                return null;
            }
            Resource bestSoFar = null;
            foreach (Resource itr in players)
            {
                com.obrotro.wing.types.FileType[] fileTypes = InternalAPI.MPSSourceApi.MPSResourceExtensions.GetFileTypes(itr);
                if (fileTypes != null)
                {
                    foreach (com.obrotro.wing.types.FileType ftitr in fileTypes)
                    {
                        if (ftitr.supportsExtension(extension))
                        {
                            if (bestSoFar == null)
                            {
                                bestSoFar = itr;
                            }
                            if (ftitr.IsFarmDefault)
                            {
                                return itr;
                            }
                        }
                    }
                }
            }
            return bestSoFar;
        }
      
        /// <summary>
        /// Converts a single Document resource into an Application resource, giving it a launch that
        /// is insensitive to the document type (as opposed to an application resource). We assume here
        /// the Resource "doc" actually has type Document - note this is not a precondition, since
        /// when FTAProvider users receive a document resource, it may have already been converted.
        /// Note on synchronization: this method is meant to be called in a threadsafe manner. We do not
        /// lock here, since we have guaranteed mutual exclusion in the caller.
        ///
        /// Returns a SearchStatus object representing whether or not we successfully transformed, or whether
        /// whether or not there was partial result.
        /// </summary>
        private async Task<SearchStatus> convertDocumentAsync(Resource doc, Context env)
        {
            String docPath = doc.GetAccessUrl();
            QueryResult qr = await findPlayersAsync(docPath, env);
            List<Resource> players = qr.Resources;
            // Each player's own file types are checked again here, not only the query rule.
            Resource player = findBestPlayer(players, getFileExtension(docPath));
            if (player != null)
            {
                // The FTALaunch wraps the player's launch object itself, so the document launches
                // through that player.
                doc.SetLaunch(new FTALaunch(player.GetLaunch(), docPath));
                doc.SetResourceTypes(new String[] { "Obrotro.MPS.Document", "Obrotro.MPS.Application" });
                doc.SetAccessClientTypes(player.GetAccessClientTypes());
            }
            // The player query's status is returned whether or not a player was found. With no
            // extension the query is skipped and the empty result's status is returned.
            return qr.Status;
        }

        /// <summary>
        /// Converts a single Document resource into an Application resource, giving it a launch that
        /// is insensitive to the document type (as opposed to an application resource). We assume here
        /// the Resource "doc" actually has type Document - note this is not a precondition, since
        /// when FTAProvider users receive a document resource, it may have already been converted.
        /// Note on synchronization: this method is meant to be called in a threadsafe manner. We do not
        /// lock here, since we have guaranteed mutual exclusion in the caller.
        /// 
        /// Returns a SearchStatus object representing whether or not we successfully transformed, or whether
        /// whether or not there was partial result.
        /// </summary>
        private SearchStatus convertDocument(Resource doc, Context env)
        {
            // Same steps as convertDocumentAsync, so keep the two in step.
            String docPath = doc.GetAccessUrl();
            QueryResult qr = findPlayers(docPath, env);
            List<Resource> players = qr.Resources;
            Resource player = findBestPlayer(players, getFileExtension(docPath));
            if (player != null)
            {
                doc.SetLaunch(new FTALaunch(player.GetLaunch(), docPath));
                doc.SetResourceTypes(new String[] { "Obrotro.MPS.Document", "Obrotro.MPS.Application" });
                doc.SetAccessClientTypes(player.GetAccessClientTypes());
            }
            return qr.Status;
        }

        /// <summary>
        /// Find set of resources that can play a given document.
        /// </summary>        
        private async Task<QueryResult> findPlayersAsync(String path, Context env)
        {
            String docFileExt = getFileExtension(path);

            // No extension means no query is made.
            return docFileExt == null ? QueryResult.empty() : await Source.findResourcesAsync(constructPlayerQuery(docFileExt), env);
        }

        /// <summary>
        /// Find set of resources that can play a given document.
        /// </summary>        
        private QueryResult findPlayers(String path, Context env)
        {
            String docFileExt = getFileExtension(path);

            // No extension means no query is made.
            return docFileExt == null ? QueryResult.empty() : Source.findResources(constructPlayerQuery(docFileExt), env);
        }
    }
}

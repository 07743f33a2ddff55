using System;
using System.Threading.Tasks;

namespace com.obrotro.wing.core.mpssource
{
    /// <summary>
    /// A source of resources that answers queries.
    /// </summary>
    public interface IProvider
    {
        /// <summary>The resources matching the query.</summary>
        QueryResult findResources(Query query, Context env);

        /// <summary>The resources matching the query.</summary>
        Task<QueryResult> findResourcesAsync(Query query, Context env);
    }

    /// <summary>
    /// A provider that transforms the resources of another provider, its source.
    /// </summary>
    public interface ITransformer : IProvider, IDisposable
    {
        /// <summary>The provider whose resources are transformed.</summary>
        IProvider Source { get; }
    }

    /// <summary>
    /// The environment of a query (the user's session in the pipeline); handed through to the providers and launches.
    /// </summary>
    public class Context
    {
    }

    /// <summary>
    /// A behavior attached to a resource, such as the way it is launched.
    /// </summary>
    public interface Behavior
    {
    }

    /// <summary>
    /// How a resource is launched.
    /// </summary>
    public interface MPSLaunch
    {
        /// <summary>The launch information for the resource.</summary>
        CommonAppLaunchInfo Launch(System.Collections.Generic.Dictionary<object, object> parameters, Context env, AppLaunchParams appLaunchParams);
    }
}

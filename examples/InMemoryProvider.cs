using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using com.obrotro.wing;
using com.obrotro.wing.core.mpssource;
using com.obrotro.wing.InternalAPI.MPSSourceApi;
using com.obrotro.wing.webpn;

/// <summary>
/// The source provider that the WING pipeline hands to the FTA transformer, as the examples and tests play it:
/// resources held in memory, answering a query with those that every rule matches.
/// </summary>
public class InMemoryProvider : IProvider
{
    public readonly List<Resource> Resources = new List<Resource>();
    public SearchStatus Status = SearchStatus.OK;

    public QueryResult findResources(Query query, Context env)
    {
        return new QueryResult(Resources.Where(r => query.Rules.All(rule => Matches(r, rule))).ToList(), Status);
    }

    public Task<QueryResult> findResourcesAsync(Query query, Context env)
    {
        return Task.Run(() => findResources(query, env));
    }

    private static bool Matches(Resource resource, QueryRule rule)
    {
        switch (rule.Name)
        {
            case "Obrotro.ResourceType":
                return resource.GetResourceTypes().Contains(rule.Value);
            case "Obrotro.MPS.PlaysFileExtension":
                return resource.GetFileTypes() != null && resource.GetFileTypes().Any(t => t.supportsExtension(rule.Value));
            default:
                return false;
        }
    }
}

/// <summary>
/// A player's launch: the player application started with its own command line.
/// </summary>
public class PlayerLaunch : MPSLaunch
{
    private readonly string player;

    public PlayerLaunch(string player)
    {
        this.player = player;
    }

    public CommonAppLaunchInfo Launch(Dictionary<object, object> parameters, Context env, AppLaunchParams appLaunchParams)
    {
        return new AppLaunchInfo { FriendlyName = player, CommandLine = player + ".exe" };
    }
}

using System;
using System.Collections.Generic;
using com.obrotro.wing.webpn;

namespace com.obrotro.wing.core.mpssource
{
    /// <summary>
    /// A query for resources: every rule must hold.
    /// </summary>
    public class Query
    {
        public Query()
        {
            // Starts with no rules. Under the rule that every rule must hold, an empty list sets
            // no condition.
            Rules = new List<QueryRule>();
        }

        /// <summary>
        /// The list itself is handed out, so rules are added to it directly.
        /// </summary>
        public List<QueryRule> Rules { get; private set; }
    }

    /// <summary>
    /// How a query rule compares a resource's value with the rule's.
    /// </summary>
    public enum QueryOperator
    {
        /// <summary>The resource has the value.</summary>
        MATCHES
    }

    /// <summary>
    /// One rule of a query: the resource's value of the given name compared with a value.
    /// </summary>
    public class QueryRule
    {
        public QueryRule(String name, QueryOperator queryOperator, String value)
        {
            Name = name;
            Operator = queryOperator;
            Value = value;
        }

        public String Name { get; private set; }

        public QueryOperator Operator { get; private set; }

        public String Value { get; private set; }
    }

    /// <summary>
    /// The resources a query found and whether the search was complete.
    /// </summary>
    public class QueryResult
    {
        public QueryResult(List<Resource> resources, SearchStatus status)
        {
            // The list is kept as given, not copied.
            Resources = resources;
            Status = status;
        }

        public List<Resource> Resources { get; private set; }

        public SearchStatus Status { get; private set; }

        /// <summary>A complete search that found nothing.</summary>
        public static QueryResult empty()
        {
            // A new list on each call, so adding to one empty result never changes another.
            return new QueryResult(new List<Resource>(), SearchStatus.OK);
        }
    }
}

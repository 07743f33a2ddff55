using System;
using System.Collections.Generic;
using System.Linq;

namespace Obrotro.DeliveryServices.CoreUtilities
{
    /// <summary>
    /// Why a URL was refused; None for a valid one.
    /// </summary>
    public enum UrlValidatorResultCode
    {
        None,
        Empty,
        NotAbsolute,
        UnsupportedScheme,
        QueryStringNotAllowed
    }

    /// <summary>
    /// Checks that a URL is an absolute http or https URL.
    /// </summary>
    public class UrlValidator
    {
        /// <summary>Whether a query string is accepted.</summary>
        public bool AllowQueryString { get; set; }

        public UrlValidatorResultCode Validate(string url)
        {
            if (string.IsNullOrEmpty(url))
            {
                return UrlValidatorResultCode.Empty;
            }
            Uri uri;
            // A relative or malformed string fails here, so NotAbsolute covers both cases.
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri))
            {
                return UrlValidatorResultCode.NotAbsolute;
            }
            if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
            {
                return UrlValidatorResultCode.UnsupportedScheme;
            }
            // Query holds the leading "?" when a query is present, so any non-empty value means
            // the URL has one.
            if (!AllowQueryString && uri.Query.Length > 0)
            {
                return UrlValidatorResultCode.QueryStringNotAllowed;
            }
            return UrlValidatorResultCode.None;
        }
    }

    /// <summary>
    /// The clock.
    /// </summary>
    public static class SystemTime
    {
        /// <summary>The current time, in UTC.</summary>
        public static DateTime Now
        {
            get { return DateTime.UtcNow; }
        }
    }

    /// <summary>
    /// Extension methods on collections.
    /// </summary>
    public static class CollectionExtensions
    {
        /// <summary>The values as "[a, b, c]".</summary>
        public static string ToArrayString(this IEnumerable<string> values)
        {
            // Null items become empty text, so { "a", null, "c" } gives "[a, , c]". A null
            // sequence throws.
            return "[" + string.Join(", ", values) + "]";
        }

        /// <summary>Whether there are no items (or no collection).</summary>
        public static bool IsNullOrEmpty<T>(this IEnumerable<T> items)
        {
            // Any() stops at the first item, so a long or lazy sequence is never fully enumerated
            // here.
            return items == null || !items.Any();
        }

        /// <summary>Each item converted.</summary>
        public static TOutput[] ConvertArray<TInput, TOutput>(this TInput[] items, Converter<TInput, TOutput> converter)
        {
            // Array.ConvertAll throws ArgumentNullException when the array or the converter is
            // null.
            return Array.ConvertAll(items, converter);
        }

        /// <summary>Calls the action for each item.</summary>
        public static void ForEach<T>(this IEnumerable<T> items, Action<T> action)
        {
            // A null sequence throws NullReferenceException when the loop starts. Items are
            // visited in enumeration order.
            foreach (T item in items)
            {
                action(item);
            }
        }
    }
}

using System;
using System.Globalization;

namespace com.obrotro.wing.Utilities
{
    /// <summary>
    /// Helpers for culture names.
    /// </summary>
    public static class CultureInfoUtilities
    {
        /// <summary>The culture of the given name (such as "en" or "fr-FR"), or null for an empty or unknown name.</summary>
        public static CultureInfo Parse(String name)
        {
            if (String.IsNullOrEmpty(name))
            {
                return null;
            }
            try
            {
                // Unknown names throw CultureNotFoundException, which becomes null. A predefined
                // name returns a cached, read-only instance.
                return CultureInfo.GetCultureInfo(name);
            }
            catch (CultureNotFoundException)
            {
                return null;
            }
        }
    }
}

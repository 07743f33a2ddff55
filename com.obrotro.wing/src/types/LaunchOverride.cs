using System;
using System.Collections.Generic;

namespace com.obrotro.wing.types
{
    /// <summary>
    /// Launch settings that override an application's published ones, by ICA entry name.
    /// </summary>
    public class LaunchOverride
    {
        /// <summary>
        /// Keys ignore case, so "DesiredColor" and "desiredcolor" are one entry, and the later
        /// write wins.
        /// </summary>
        private readonly Dictionary<String, String> values = new Dictionary<String, String>(StringComparer.OrdinalIgnoreCase);

        public LaunchOverride()
        {
        }

        /// <summary>
        /// The dictionary must not be null: UpdateWith enumerates it without a check.
        /// </summary>
        public LaunchOverride(IDictionary<String, String> values)
        {
            UpdateWith(values);
        }

        /// <summary>The overriding values.</summary>
        public IDictionary<String, String> Values
        {
            // This is the live dictionary, not a copy: writes through it change this override.
            get { return values; }
        }

        /// <summary>Merges another override into this one, its values winning.</summary>
        public void UpdateWith(LaunchOverride other)
        {
            // Merging a null override changes nothing.
            if (other != null)
            {
                UpdateWith(other.values);
            }
        }

        private void UpdateWith(IDictionary<String, String> newValues)
        {
            foreach (KeyValuePair<String, String> entry in newValues)
            {
                values[entry.Key] = entry.Value;
            }
        }
    }
}

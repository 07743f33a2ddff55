/*
 * Holds an ICA file as case-insensitive sections of case-insensitive name=value entries. Parse
 * builds it from text, and overrideWith merges another file's entries over this one's. setAppName
 * and convertToLaunchOverride find the application through AppName, the first key of
 * [ApplicationServers]. ToString writes the sections back with CRLF line ends. Section creates
 * missing sections on demand, so merging and renaming add sections rather than fail.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace com.obrotro.wing.types
{
    /// <summary>
    /// An ICA file: sections of name=value entries. The [ApplicationServers] section names the application,
    /// whose own section holds its settings.
    /// </summary>
    public class ICAFile
    {
        private const String ApplicationServersSection = "ApplicationServers";

        private readonly Dictionary<String, Dictionary<String, String>> sections =
            new Dictionary<String, Dictionary<String, String>>(StringComparer.OrdinalIgnoreCase);

        private ICAFile()
        {
        }

        /// <summary>Copy constructor.</summary>
        public ICAFile(ICAFile other)
        {
            // Merging into an empty file copies every section into new dictionaries, so later
            // edits to either file leave the other alone.
            overrideWith(other);
        }

        /// <summary>Reads an ICA file from its text.</summary>
        public static ICAFile Parse(String text)
        {
            var ica = new ICAFile();
            // Stays null until the first header, so entries before any [section] line are dropped.
            Dictionary<String, String> section = null;
            using (var reader = new StringReader(text))
            {
                String line;
                while ((line = reader.ReadLine()) != null)
                {
                    line = line.Trim();
                    // Splits at the first '=', so values may contain '='; "  Address = host:1494 "
                    // gives key "Address" and value "host:1494".
                    int equals = line.IndexOf('=');
                    // A bracketed line is a header even if it contains '='.
                    if (line.StartsWith("[") && line.EndsWith("]"))
                    {
                        // A repeated header reuses the existing section, so later entries
                        // overwrite earlier ones with the same name.
                        section = ica.Section(line.Substring(1, line.Length - 2).Trim());
                    }
                    else if (section != null && equals > 0)
                    {
                        // equals > 0 skips lines with no '=' and lines with an empty name such as
                        // "=x".
                        section[line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
                    }
                }
            }
            return ica;
        }

        /// <summary>Names the file's application appId: its section is renamed and [ApplicationServers] lists appId alone.</summary>
        public void setAppName(String appId)
        {
            String current = AppName;
            Dictionary<String, String> appSection;
            // When there is no current application or no section for it, only [ApplicationServers]
            // is rewritten; a section already named appId is replaced by the moved one.
            if (current != null && sections.TryGetValue(current, out appSection))
            {
                sections.Remove(current);
                sections[appId] = appSection;
            }
            Dictionary<String, String> servers = Section(ApplicationServersSection);
            // Cleared so that AppName, which reads the first key, returns appId.
            servers.Clear();
            servers[appId] = "";
        }

        /// <summary>Overrides this file's entries with another's: its entries win. Null changes nothing.</summary>
        public void overrideWith(ICAFile other)
        {
            if (other == null)
            {
                return;
            }
            foreach (KeyValuePair<String, Dictionary<String, String>> section in other.sections)
            {
                Dictionary<String, String> mine = Section(section.Key);
                foreach (KeyValuePair<String, String> entry in section.Value)
                {
                    mine[entry.Key] = entry.Value;
                }
            }
        }

        /// <summary>The settings of the application's section (the section named appId, else the file's application) as a LaunchOverride.</summary>
        public LaunchOverride convertToLaunchOverride(String appId)
        {
            Dictionary<String, String> appSection;
            // Looks up appId first (null is tried as ""), then the file's own application; if
            // neither section exists, an empty LaunchOverride is returned.
            if (!sections.TryGetValue(appId ?? "", out appSection) && (AppName == null || !sections.TryGetValue(AppName, out appSection)))
            {
                return new LaunchOverride();
            }
            return new LaunchOverride(appSection);
        }

        /// <summary>The ICA file's text.</summary>
        public override String ToString()
        {
            var text = new StringBuilder();
            foreach (KeyValuePair<String, Dictionary<String, String>> section in sections)
            {
                text.Append('[').Append(section.Key).Append("]\r\n");
                foreach (KeyValuePair<String, String> entry in section.Value)
                {
                    text.Append(entry.Key).Append('=').Append(entry.Value).Append("\r\n");
                }
            }
            return text.ToString();
        }

        private String AppName
        {
            get
            {
                Dictionary<String, String> servers;
                // Null when there is no [ApplicationServers] section or it has no entries.
                return sections.TryGetValue(ApplicationServersSection, out servers) ? servers.Keys.FirstOrDefault() : null;
            }
        }

        private Dictionary<String, String> Section(String name)
        {
            Dictionary<String, String> section;
            if (!sections.TryGetValue(name, out section))
            {
                section = new Dictionary<String, String>(StringComparer.OrdinalIgnoreCase);
                sections[name] = section;
            }
            return section;
        }
    }
}

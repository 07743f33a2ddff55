using System;

namespace com.obrotro.wing.types
{
    /// <summary>
    /// A file type a player application plays: its file extensions, and whether the application is the farm's default player for it.
    /// </summary>
    public sealed class FileType
    {
        private readonly String[] extensions;

        /// <param name="name">the file type's name</param>
        /// <param name="isFarmDefault">whether the player is the farm's default for this type</param>
        /// <param name="extensions">the extensions, with their dot (".docx")</param>
        public FileType(String name, bool isFarmDefault, params String[] extensions)
        {
            Name = name;
            IsFarmDefault = isFarmDefault;
            // The array is stored as given, not copied, so later changes the caller makes to it
            // show here.
            this.extensions = extensions;
        }

        public String Name { get; private set; }

        public bool IsFarmDefault { get; private set; }

        /// <summary>Whether the type has the extension (with its dot), in any case.</summary>
        public bool supportsExtension(String extension)
        {
            // Whole strings only, ignoring case. ".DOCX" matches ".docx", but "docx" without its
            // dot does not.
            return Array.Exists(extensions, e => String.Equals(e, extension, StringComparison.OrdinalIgnoreCase));
        }
    }
}

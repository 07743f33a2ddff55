using System.Runtime.CompilerServices;
using com.obrotro.wing.core.mpssource;
using com.obrotro.wing.types;

namespace com.obrotro.wing.InternalAPI.MPSSourceApi
{
    /// <summary>
    /// The file types a player resource plays, kept with the resource.
    /// </summary>
    public static class MPSResourceExtensions
    {
        /// <summary>
        /// Weak keys: an entry goes away with its resource and never keeps the resource alive.
        /// </summary>
        private static readonly ConditionalWeakTable<Resource, FileType[]> fileTypes = new ConditionalWeakTable<Resource, FileType[]>();

        /// <summary>The file types the resource plays, or null for none.</summary>
        public static FileType[] GetFileTypes(this Resource resource)
        {
            FileType[] types;
            return fileTypes.TryGetValue(resource, out types) ? types : null;
        }

        public static void SetFileTypes(this Resource resource, FileType[] types)
        {
            // Add throws for a key already present, hence the removal first. A reader between the
            // two calls sees null.
            fileTypes.Remove(resource);
            fileTypes.Add(resource, types);
        }
    }
}

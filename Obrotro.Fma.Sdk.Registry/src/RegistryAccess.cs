namespace Obrotro.Fma.Sdk.Registry
{
    using System;
    using System.Collections.Generic;
    using Microsoft.Win32;

    /// <summary>
    /// Reads and writes the values under a registry root, a policy root's values taking precedence over the root's.
    /// Keys are opened for each access and closed after it, so that every reader sees what any writer has stored.
    /// </summary>
    public class RegistryAccess : IRegistryAccess
    {
        private readonly RegistryHive hive;
        /// <summary>
        /// Keys ignore case, as registry names do. A missing value is cached as null too, so
        /// ReadOnce does not look it up again.
        /// </summary>
        private readonly Dictionary<string, object> cachedValues = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        private RegistryKey baseKey;
        private string rootPath;
        private string policyRootPath;
        private bool isWritable;

        public RegistryAccess(RegistryHive hive)
        {
            this.hive = hive;
        }

        /// <summary>
        /// Opens the hive and notes the root (created when writable) and the policy root, if any.
        /// </summary>
        public void Initialize(string registryRootPath, string policyRegistryRootPath, bool writable)
        {
            baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Default);
            rootPath = registryRootPath;
            policyRootPath = policyRegistryRootPath;
            isWritable = writable;
            if (writable)
            {
                // Creates the root and any missing parents, then closes it at once, because every
                // access reopens its key.
                baseKey.CreateSubKey(rootPath).Close();
            }
        }

        public object ReadValue(string valuePath, RegistryAccessCacheSetting cache)
        {
            return ReadValue(valuePath, cache, null);
        }

        /// <summary>
        /// Reads a value ("name" or "subkey\name"), the policy root's first. ReadOnce keeps the first value read;
        /// AlwaysRead and Automatic read the registry each time (Mono has no change notification to refresh a cache from).
        /// </summary>
        public object ReadValue(string valuePath, RegistryAccessCacheSetting cache, object defaultValue)
        {
            object value;
            if (cache == RegistryAccessCacheSetting.ReadOnce && cachedValues.TryGetValue(valuePath, out value))
            {
                // A cached null yields the default passed to this call, not the default of the
                // first call.
                return value ?? defaultValue;
            }
            // The policy root wins. A missing policy root, key or value falls back to the root.
            value = ReadValue(policyRootPath, valuePath) ?? ReadValue(rootPath, valuePath);
            if (cache == RegistryAccessCacheSetting.ReadOnce)
            {
                // Only ReadOnce fills the cache; the other settings read the registry every time.
                cachedValues[valuePath] = value;
            }
            return value ?? defaultValue;
        }

        /// <summary>
        /// Writes a value ("name" or "subkey\name") under the root.
        /// </summary>
        public void WriteValue(string valuePath, object value, RegistryValueKind kind)
        {
            string name;
            string keyPath = KeyPath(rootPath, valuePath, out name);
            // When writable, any missing subkeys on the path are created.
            using (var key = isWritable ? baseKey.CreateSubKey(keyPath) : baseKey.OpenSubKey(keyPath))
            {
                key.SetValue(name, value, kind);
            }
            // Dropped from the cache so the next ReadOnce read sees the new value. A policy value
            // for the same path still takes precedence.
            cachedValues.Remove(valuePath);
        }

        public string[] GetKeys()
        {
            using (var root = baseKey.OpenSubKey(rootPath))
            {
                // A missing root gives an empty list.
                return root == null ? new string[0] : root.GetSubKeyNames();
            }
        }

        public void CreateKey(string name)
        {
            using (var root = baseKey.OpenSubKey(rootPath, isWritable))
            {
                root.CreateSubKey(name).Close();
            }
        }

        public void Dispose()
        {
            if (baseKey != null)
            {
                baseKey.Close();
            }
        }

        private object ReadValue(string keyRootPath, string valuePath)
        {
            // An empty policy root reads nothing, so the caller falls back to the root.
            if (string.IsNullOrEmpty(keyRootPath))
            {
                return null;
            }
            string name;
            using (var key = baseKey.OpenSubKey(KeyPath(keyRootPath, valuePath, out name)))
            {
                return key == null ? null : key.GetValue(name);
            }
        }

        private static string KeyPath(string keyRootPath, string valuePath, out string name)
        {
            // LastIndexOf splits at the last backslash: with root "R", "A\B\N" gives key "R\A\B"
            // and name "N", and "N" gives key "R" and name "N".
            int separator = valuePath.LastIndexOf('\\');
            name = valuePath.Substring(separator + 1);
            return separator < 0 ? keyRootPath : keyRootPath + "\\" + valuePath.Substring(0, separator);
        }
    }
}

/*
 * Wraps one registry key, named by hive and path, and reopens it for every operation through Open,
 * which throws RegKeyDeletedException once the path no longer exists. Opening or creating a subkey
 * yields a new wrapper over the combined path, not a handle. Change waiting polls a text snapshot
 * of the key's values, and optionally its subtree, against the first one taken, while the event
 * and the closed flag let AbortWait and Close end a wait early.
 */
namespace Obrotro.Fma.Sdk.Registry
{
    using System;
    using System.Linq;
    using System.Text;
    using System.Threading;
    using Microsoft.Win32;

    /// <summary>
    /// A Microsoft.Win32.RegistryKey as an IRegistryKey. The key is opened afresh for each call and closed after it:
    /// Mono's registry gives a long-held key neither other handles' changes nor, once another handle closed, its values.
    /// </summary>
    public class Win32RegistryKey : IRegistryKey
    {
        /// <summary>
        /// Bounds how long a change goes unnoticed; every tick rereads the key, and with
        /// watchSubtree its whole subtree.
        /// </summary>
        private const int WatchIntervalMilliseconds = 100;
        private readonly RegistryHive hive;
        private readonly string path;
        private readonly bool writable;
        /// <summary>
        /// Auto-reset: one Set ends one wait, present or next, and is then spent; with several
        /// concurrent waits only one is freed, and Close's flag reaches the rest within an
        /// interval.
        /// </summary>
        private readonly AutoResetEvent abortWait = new AutoResetEvent(false);
        /// <summary>
        /// Volatile so the polling loop on another thread sees Close without a lock.
        /// </summary>
        private volatile bool closed;

        public Win32RegistryKey(RegistryHive hive, string path, bool writable)
        {
            this.hive = hive;
            this.path = path;
            this.writable = writable;
        }

        public string Name
        {
            get
            {
                using (var key = Open())
                {
                    return key.Name;
                }
            }
        }

        public IRegistryKey CreateSubkey(string name)
        {
            using (var key = Open())
            {
                // The new key's handle is closed at once; the returned wrapper keeps only the
                // combined path and opens it writable on each call.
                key.CreateSubKey(name).Close();
            }
            return new Win32RegistryKey(hive, SubkeyPath(name), true);
        }

        public IRegistryKey OpenSubkey(string subkeyName)
        {
            return OpenSubkey(subkeyName, false);
        }

        /// <summary>
        /// Opens a subkey, or answers null when it is missing.
        /// </summary>
        public IRegistryKey OpenSubkey(string subkeyName, bool writable)
        {
            // The subkey is opened read-only just to test that it exists, whatever writable asks;
            // a missing write permission therefore surfaces on the wrapper's first call, not here.
            using (var key = Open())
            using (var subkey = key.OpenSubKey(subkeyName))
            {
                return subkey == null ? null : new Win32RegistryKey(hive, SubkeyPath(subkeyName), writable);
            }
        }

        public object GetValue(string valueName)
        {
            return GetValue(valueName, null);
        }

        public object GetValue(string valueName, object defaultValue)
        {
            return GetValue(valueName, defaultValue, RegistryValueOptions.None);
        }

        public object GetValue(string valueName, object defaultValue, RegistryValueOptions options)
        {
            using (var key = Open())
            {
                return key.GetValue(valueName, defaultValue, options);
            }
        }

        public RegistryValueKind GetValueKind(string valueName)
        {
            using (var key = Open())
            {
                return key.GetValueKind(valueName);
            }
        }

        public void SetValue(string valueName, object value)
        {
            using (var key = Open())
            {
                key.SetValue(valueName, value);
            }
        }

        public void SetValue(string valueName, object value, RegistryValueKind valueKind)
        {
            using (var key = Open())
            {
                key.SetValue(valueName, value, valueKind);
            }
        }

        public void DeleteValue(string valueName)
        {
            using (var key = Open())
            {
                key.DeleteValue(valueName);
            }
        }

        public void DeleteSubkey(string subkeyName)
        {
            using (var key = Open())
            {
                key.DeleteSubKey(subkeyName);
            }
        }

        public void DeleteSubkeyTree(string subkeyName)
        {
            using (var key = Open())
            {
                key.DeleteSubKeyTree(subkeyName);
            }
        }

        public string[] GetSubkeyNames()
        {
            using (var key = Open())
            {
                return key.GetSubKeyNames();
            }
        }

        public string[] GetValueNames()
        {
            using (var key = Open())
            {
                return key.GetValueNames();
            }
        }

        /// <summary>
        /// Waits until the key's values (and, with watchSubtree, its subkeys) change: true; or until AbortWait (also one
        /// called before the wait began) or Close: false.
        /// Mono has no registry change notification, so the key is compared with a snapshot taken at the start.
        /// </summary>
        public bool WaitForKeyValuesChange(bool watchSubtree, RegistryNotifyFilters filter)
        {
            string snapshot = Snapshot(watchSubtree);
            // WaitOne returning true means AbortWait was signalled, which ends the wait with
            // false; a timeout means one interval passed and the key is compared again.
            while (!closed && !abortWait.WaitOne(WatchIntervalMilliseconds))
            {
                // Example: a value Port going from 80 to 81 turns its part of the snapshot from
                // "Port=80;" into "Port=81;". A change undone between two ticks is missed.
                if (Snapshot(watchSubtree) != snapshot)
                {
                    return true;
                }
            }
            return false;
        }

        public void AbortWait()
        {
            abortWait.Set();
        }

        public void Close()
        {
            closed = true;
            AbortWait();
        }

        public void Dispose()
        {
            Close();
        }

        private RegistryKey Open()
        {
            RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Default);
            // With an empty path the base key itself is returned, and the caller's using closes
            // it.
            if (path.Length == 0)
            {
                return baseKey;
            }
            using (baseKey)
            {
                RegistryKey key = baseKey.OpenSubKey(path, writable);
                if (key == null)
                {
                    // Reached when the path no longer exists; the message shows the full name,
                    // such as HKEY_CURRENT_USER\Software\Vendor.
                    throw new RegKeyDeletedException("Registry key " + baseKey.Name + "\\" + path + " was deleted");
                }
                return key;
            }
        }

        private string SubkeyPath(string name)
        {
            return path.Length == 0 ? name : path + "\\" + name;
        }

        private string Snapshot(bool watchSubtree)
        {
            using (var key = Open())
            {
                return Snapshot(key, watchSubtree);
            }
        }

        private static string Snapshot(RegistryKey key, bool watchSubtree)
        {
            var snapshot = new StringBuilder();
            foreach (string name in key.GetValueNames())
            {
                object value = key.GetValue(name);
                // Array values such as string[] or byte[] are joined with commas so their contents
                // enter the snapshot; appended as objects they would show only their type name,
                // hiding edits.
                var values = value as Array;
                snapshot.Append(name).Append('=').Append(values != null ? string.Join(",", values.Cast<object>()) : value).Append(';');
            }
            if (watchSubtree)
            {
                // Each subkey's own snapshot is nested in brackets with its name, at every depth,
                // so adding or removing a subkey changes the text too.
                foreach (string name in key.GetSubKeyNames())
                {
                    using (RegistryKey subkey = key.OpenSubKey(name))
                    {
                        // A subkey deleted since the names were listed is left out, as a change.
                        if (subkey != null)
                        {
                            snapshot.Append('[').Append(name).Append(':').Append(Snapshot(subkey, true)).Append(']');
                        }
                    }
                }
            }
            return snapshot.ToString();
        }
    }
}

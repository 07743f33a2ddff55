/*
 * Presents the machine's registry through IRegistry: every hive property builds a new
 * Win32RegistryKey rooted at that hive, and the value methods hand full key names, hive name
 * included, straight to the static Microsoft.Win32.Registry helpers. No handle is held here; each
 * access relies on the per-call opening that Win32RegistryKey does.
 */
namespace Obrotro.Fma.Sdk.Registry
{
    using Microsoft.Win32;

    /// <summary>
    /// The machine's registry, its hives as IRegistryKey.
    /// </summary>
    public class Win32Registry : IRegistry
    {
        public IRegistryKey ClassesRoot
        {
            get { return OpenHive(RegistryHive.ClassesRoot); }
        }

        public IRegistryKey CurrentConfig
        {
            get { return OpenHive(RegistryHive.CurrentConfig); }
        }

        public IRegistryKey CurrentUser
        {
            get { return OpenHive(RegistryHive.CurrentUser); }
        }

        public IRegistryKey LocalMachine
        {
            get { return OpenHive(RegistryHive.LocalMachine); }
        }

        public IRegistryKey PerformanceData
        {
            get { return OpenHive(RegistryHive.PerformanceData); }
        }

        public IRegistryKey Users
        {
            get { return OpenHive(RegistryHive.Users); }
        }

        public object GetValue(string keyName, string valueName, object defaultValue)
        {
            return Microsoft.Win32.Registry.GetValue(keyName, valueName, defaultValue);
        }

        public void SetValue(string keyName, string valueName, object value)
        {
            Microsoft.Win32.Registry.SetValue(keyName, valueName, value);
        }

        public void SetValue(string keyName, string valueName, object value, RegistryValueKind valueKind)
        {
            Microsoft.Win32.Registry.SetValue(keyName, valueName, value, valueKind);
        }

        private static IRegistryKey OpenHive(RegistryHive hive)
        {
            // An empty path makes the wrapper open the hive's base key itself on each call, where
            // the writable flag plays no part; each property read returns a separate wrapper.
            return new Win32RegistryKey(hive, string.Empty, true);
        }
    }
}

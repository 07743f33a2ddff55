/*
 * Implements IRegistrySettings over an IRegistryAccess, which is either built over
 * HKEY_LOCAL_MACHINE from root paths or injected. Every typed getter goes through GetValue<T>. It
 * reads with the Automatic cache setting and falls back to the caller's default on any exception.
 * Every typed setter goes through SetValue, which tags the value with a RegistryValueKind and
 * rethrows failures after tracing them. So a failed read is visible only as a trace, while a
 * failed write reaches the caller.
 */
namespace Obrotro.Fma.Sdk.Registry
{
    using System;
    using Microsoft.Win32;
    using Obrotro.Fma.Sdk.Utilities;
    using System.Collections.Generic;

    public class RegistrySettings : IRegistrySettings
    {
        /// <summary>
        /// Set once by a constructor and shared by every getter, setter and key operation.
        /// </summary>
        private readonly IRegistryAccess registry;

        protected IRegistryAccess Registry
        {
            get
            {
                return registry;
            }
        }

        protected RegistrySettings(string registryRoot, string policyRegistryRoot, bool writable)
        {
            // Always targets the LocalMachine hive. Initialize runs immediately, so the accessor
            // is ready before any getter or setter can be called.
            registry = new RegistryAccess(RegistryHive.LocalMachine);
            registry.Initialize(registryRoot, policyRegistryRoot, writable);
        }

        /// <summary>
        /// Same as the three-argument form, with a null policy root.
        /// </summary>
        protected RegistrySettings(string registryRoot, bool writable)
            : this(registryRoot, null, writable)
        {
        }

        /// <summary>
        /// allows unit test to inject a fake registry
        /// </summary>
        /// <param name="importedRegistry">the registry to use</param>
        protected RegistrySettings(IRegistryAccess importedRegistry)
        {
            // Initialize is not called here, so the injected accessor is used exactly as supplied.
            this.registry = importedRegistry;
        }

        public int GetInt(string name, int defaultValue, int? minValue, int? maxValue)
        {
            // Clamps the read value into the optional bounds, applying min before max. For 500
            // with bounds 1..100 the result is 100. If min exceeds max, max wins: 7 with 10..5
            // becomes 10, then 5.
            var value = GetValue<int>("GetInt", name, defaultValue);

            if (minValue.HasValue && value < minValue)
            {
                value = minValue.Value;
            }

            if (maxValue.HasValue && value > maxValue)
            {
                value = maxValue.Value;
            }

            return value;
        }

        public long GetLong(string name, long defaultValue, long? minValue, long? maxValue)
        {
            // Same clamping as GetInt, on 64-bit values.
            var value = GetValue<long>("GetLong", name, defaultValue);

            if (minValue.HasValue && value < minValue)
            {
                value = minValue.Value;
            }

            if (maxValue.HasValue && value > maxValue)
            {
                value = maxValue.Value;
            }

            return value;
        }

        public bool GetBool(string name, bool defaultValue)
        {
            // Booleans are stored as integers. The default maps to 1 or 0, and any nonzero stored
            // value, such as 2, reads as true.
            int intDefaultValue = defaultValue ? 1 : 0;
            var valueInt = GetValue<int>("GetBool", name, intDefaultValue);

            return valueInt != 0;
        }

        public string GetString(string name, string defaultValue)
        {
            return GetValue<string>("GetString", name, defaultValue);
        }

        public byte[] GetBinary(string name, byte[] defaultValue)
        {
            return GetValue<byte[]>("GetBinary", name, defaultValue);
        }

        private T GetValue<T>(string caller, string name, T defaultValue)
        {
            try
            {
                // The cast unboxes the returned object. A value of the wrong type throws, as does
                // null when T is a value type; both are caught below and the default is returned.
                // For string or byte[], a null result passes through as null.
                return (T)registry.ReadValue(name, RegistryAccessCacheSetting.Automatic, defaultValue);
            }
            catch (Exception ex)
            {
                // Failures are traced with the caller and setting name instead of being
                // propagated.
                Log.TraceMsg("RegistrySettings.{0}({1}) failed: {2}", caller, name, ex);
            }
            return defaultValue;
        }

        public void SetInt(string name, object value)
        {
            SetValue("SetInt", name, value, RegistryValueKind.DWord);
        }

        public void SetLong(string name, object value)
        {
            SetValue("SetLong", name, value, RegistryValueKind.QWord);
        }

        public void SetBool(string name, object value)
        {
            // The cast runs outside SetValue's try, so a non-bool or null value throws without a
            // trace. True is written as DWORD 1 and false as 0.
            int valueInt = (bool)value ? 1 : 0;
            SetValue("SetBool", name, valueInt, RegistryValueKind.DWord);
        }

        public void SetString(string name, object value)
        {
            SetValue("SetString", name, value, RegistryValueKind.String);
        }

        public void SetBinary(string name, byte[] value)
        {
            SetValue("SetBinary", name, value, RegistryValueKind.Binary);
        }

        private void SetValue(string caller, string name, object value, RegistryValueKind kind)
        {
            try
            {
                // Unlike reads, write failures are traced and then rethrown with their original
                // stack.
                registry.WriteValue(name, value, kind);
            }
            catch (Exception ex)
            {
                Log.TraceMsg("RegistrySettings.{0}({1},{2}) failed: {3}", caller, name, value, ex);
                throw;
            }
        }

        public IEnumerable<string> Keys
        {
            get
            {
                // Returns the accessor's string array directly as the enumerable.
                return registry.GetKeys();
            }
        }

        public void CreateKey(string name)
        {
            try
            {
                // Failures are traced and then rethrown, as with writes.
                registry.CreateKey(name);
            }
            catch (Exception ex)
            {
                Log.TraceMsg("RegistrySettings.CreateKey({0}) failed: {1}", name, ex);
                throw;
            }
        }
    }
}

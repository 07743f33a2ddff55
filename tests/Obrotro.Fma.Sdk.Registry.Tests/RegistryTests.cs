/*
 * Tests the registry helpers against real HKLM keys under a fresh path for each test instance, and
 * Dispose deletes that path with all its subkeys. A trace listener added in the constructor and
 * removed in Dispose captures trace output in a StringWriter, so tests can assert on logged
 * failures. The tests cover typed settings with bounds and a policy override, the handling of
 * failed reads and writes, the cache modes of raw registry access, ending a key-change wait, and a
 * debugger wait whose timeout comes from the registry.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Win32;
using Obrotro.Fma.Sdk.Registry;
using Xunit;

namespace Obrotro.Fma.Sdk.Registry.Tests
{
    public class RegistryTests : IDisposable
    {
        /// <summary>
        /// A GUID per instance keeps concurrent tests and leftovers from other runs apart.
        /// </summary>
        private readonly string root = @"SOFTWARE\ObrotroTests\" + Guid.NewGuid().ToString("N");
        private readonly StringWriter log = new StringWriter();
        private readonly TextWriterTraceListener listener;

        /// <summary>
        /// Subclasses RegistrySettings to make its Registry property reachable from the tests.
        /// </summary>
        private class Settings : RegistrySettings
        {
            public Settings(string root, string policyRoot, bool writable) : base(root, policyRoot, writable)
            {
            }

            public IRegistryAccess Access
            {
                get { return Registry; }
            }
        }

        public RegistryTests()
        {
            listener = new TextWriterTraceListener(log);
            Trace.Listeners.Add(listener);
        }

        public void Dispose()
        {
            Trace.Listeners.Remove(listener);
            // Passing false stops the cleanup from throwing when a test never created the key.
            Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree(root, false);
        }

        [Fact]
        public void TypedSettingsReadAndWriteUnderTheRoot()
        {
            var settings = new Settings(root + @"\App", root + @"\Policy", true);
            settings.SetInt("Int", 42);
            settings.SetLong("Long", 5000000000L);
            settings.SetBool("Bool", true);
            settings.SetString("String", "text");
            settings.SetBinary("Binary", new byte[] { 1, 2 });
            settings.CreateKey("Child");

            Assert.Equal(42, settings.GetInt("Int", 0, null, null));
            // The fourth argument caps the value, so 42 with a cap of 40 reads as 40.
            Assert.Equal(40, settings.GetInt("Int", 0, null, 40));
            // The third argument is a floor, so 42 with a floor of 50 reads as 50; likewise the
            // long 5000000000 passes a floor of 1, and a cap of 7 gives 7.
            Assert.Equal(50, settings.GetInt("Int", 0, 50, null));
            Assert.Equal(5000000000L, settings.GetLong("Long", 0, 1, null));
            Assert.Equal(7L, settings.GetLong("Long", 0, null, 7));
            Assert.True(settings.GetBool("Bool", false));
            Assert.Equal("text", settings.GetString("String", null));
            Assert.Equal(new byte[] { 1, 2 }, settings.GetBinary("Binary", null));
            Assert.Equal(9, settings.GetInt("Missing", 9, null, null));
            Assert.True(settings.GetBool("Missing", true));
            // CreateKey added a subkey, and Keys lists it; names are compared ignoring case.
            Assert.Equal(new[] { "child" }, settings.Keys, StringComparer.OrdinalIgnoreCase);

            using (var policy = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(root + @"\Policy"))
            {
                policy.SetValue("String", "from policy");
            }
            // A value under the policy root takes precedence over the same name under the app
            // root.
            Assert.Equal("from policy", settings.GetString("String", null));
            // A value the policy does not set is still read from the app root.
            Assert.Equal(42, settings.GetInt("Int", 0, null, null));
        }

        [Fact]
        public void FailingReadLogsAndGivesTheDefaultAndFailingWriteLogsAndThrows()
        {
            // A writable instance creates the value first, so the later read finds something to
            // fail on.
            new Settings(root, null, true).SetInt("Int", 1);
            var settings = new Settings(root, null, false);

            // Reading the DWORD written by SetInt through GetLong fails; the failure is logged
            // with the method and value name, and the default -1 is returned.
            Assert.Equal(-1L, settings.GetLong("Int", -1, null, null));
            Assert.Contains("RegistrySettings.GetLong(Int) failed", log.ToString());

            // The instance was opened read-only, so the write throws after logging the method with
            // its arguments.
            Assert.ThrowsAny<Exception>(() => settings.SetString("String", "x"));
            Assert.Contains("RegistrySettings.SetString(String,x) failed", log.ToString());
        }

        [Fact]
        public void ReadOnceCachesWhileAlwaysReadAndAutomaticSeeChanges()
        {
            var access = new Settings(root, null, true).Access;
            access.WriteValue("Value", 1, RegistryValueKind.DWord);
            // ReadOnce keeps the first value read.
            Assert.Equal(1, access.ReadValue("Value", RegistryAccessCacheSetting.ReadOnce));

            using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(root, true))
            {
                key.SetValue("Value", 2);
            }
            // The change was made directly to the key, so the ReadOnce cache still answers 1.
            Assert.Equal(1, access.ReadValue("Value", RegistryAccessCacheSetting.ReadOnce));
            Assert.Equal(2, access.ReadValue("Value", RegistryAccessCacheSetting.AlwaysRead));
            // AlwaysRead and Automatic both see the new value 2.
            Assert.Equal(2, access.ReadValue("Value", RegistryAccessCacheSetting.Automatic));
            // A path through a subkey that does not exist yields the supplied default.
            Assert.Equal("none", access.ReadValue(@"Sub\Value", RegistryAccessCacheSetting.AlwaysRead, "none"));
        }

        [Fact]
        public void WaitForKeyValuesChangeEndsAtAnAbortAskedForBeforeItOrAClose()
        {
            new Settings(root, null, true).SetInt("Value", 1);
            var key = new Win32RegistryKey(RegistryHive.LocalMachine, root, true);
            // Each wait runs on a task and gets five seconds; null means it did not end in time,
            // and Assert.False fails on null.
            Func<bool?> wait = () =>
            {
                var waiting = Task.Run(() => key.WaitForKeyValuesChange(false, RegistryNotifyFilters.ValueChange));
                return waiting.Wait(5000) ? waiting.Result : (bool?)null;
            };
            // The abort is requested before any wait starts, yet the next wait still returns false
            // at once.
            key.AbortWait();
            Assert.False(wait());
            key.Close();
            Assert.False(wait());
            // Waiting again after Close keeps returning false instead of blocking.
            Assert.False(wait());
        }

        [Fact]
        public void WaitForDebuggerAttachedFollowsTheRegistryTimeout()
        {
            // With the key missing, the call returns without waiting; the same holds below for a
            // key with no timeout value and for a timeout of 0, and all three calls together take
            // under a second.
            DebugSupport.RegistryPath = root + @"\Missing";
            var watch = Stopwatch.StartNew();
            DebugSupport.WaitForDebuggerAttached();

            var settings = new Settings(root, null, true);
            DebugSupport.RegistryPath = root;
            DebugSupport.WaitForDebuggerAttached();
            settings.SetInt(DebugSupport.WaitForDebuggerAttachedTimeoutSecondsValue, 0);
            DebugSupport.WaitForDebuggerAttached();
            Assert.True(watch.Elapsed.TotalSeconds < 1);

            settings.SetInt(DebugSupport.WaitForDebuggerAttachedTimeoutSecondsValue, 2);
            settings.SetInt(DebugSupport.WaitForDebuggerAttachedIntervalMillisecondsValue, 100);
            watch.Restart();
            // With no debugger attached, a 2 second timeout polled every 100 ms makes the call
            // wait about two seconds, and it logs that timeout.
            DebugSupport.WaitForDebuggerAttached();
            Assert.InRange(watch.Elapsed.TotalSeconds, 1.9, 3);
            Assert.Contains("will timeout in 2 seconds", log.ToString());
        }
    }
}

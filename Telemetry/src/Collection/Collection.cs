/*
 * Declares start/stop and interrupt contracts, and checks, ignoring case, whether a listener name
 * appears in the Listeners of freshly loaded telemetry configuration.
 */
using System;

namespace Telemetry.Collection
{
    public interface IRunnable
    {
        void Start();

        void Stop();
    }

    public interface IInterruptable
    {
        void Interrupt();
    }

    public static class ListenerParameterParser
    {
        public static bool IsListenerEnabled(string name)
        {
            return Configuration.Current.Listeners.Exists(listener => string.Equals(listener, name, StringComparison.OrdinalIgnoreCase));
        }
    }
}

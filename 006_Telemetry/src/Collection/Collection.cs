using System;

namespace Telemetry.Collection
{
    /// <summary>
    /// A part of the service that runs from Start to Stop.
    /// </summary>
    public interface IRunnable
    {
        void Start();

        void Stop();
    }

    /// <summary>
    /// A part of the service told when its configuration changed.
    /// </summary>
    public interface IInterruptable
    {
        void Interrupt();
    }

    /// <summary>
    /// Which listeners the configuration turns on.
    /// </summary>
    public static class ListenerParameterParser
    {
        public static bool IsListenerEnabled(string name)
        {
            return Configuration.Current.Listeners.Exists(listener => string.Equals(listener, name, StringComparison.OrdinalIgnoreCase));
        }
    }
}

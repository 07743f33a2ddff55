namespace Obrotro.Fma.Sdk.Utilities
{
    using System.Diagnostics;
    using System.Globalization;

    /// <summary>
    /// Writes the SDK's diagnostic messages to the trace.
    /// </summary>
    public static class Log
    {
        /// <summary>
        /// Writes the formatted message as one line to the trace listeners.
        /// </summary>
        public static void TraceMsg(string format, params object[] args)
        {
            // InvariantCulture formats numbers the same on every machine. The format is parsed
            // even with no args, so literal braces must be doubled.
            Trace.WriteLine(string.Format(CultureInfo.InvariantCulture, format, args));
        }
    }
}

using System.Diagnostics;
using System.Globalization;
using System.Web;

namespace Obrotro.DeliveryServices.Diagnostics
{
    /// <summary>
    /// Writes a component's messages to the trace, as its switch allows (warnings and errors by default;
    /// the level is set by the switch of the component's name in the application's configuration).
    /// </summary>
    public class Tracer
    {
        private readonly TraceSwitch traceSwitch;

        public Tracer(string name)
        {
            // "Warning" is used when the configuration has no switch of this name. The name also
            // serves as the trace category.
            traceSwitch = new TraceSwitch(name, name, TraceLevel.Warning.ToString());
        }

        /// <summary>Whether verbose messages are written.</summary>
        public bool TraceVerbose
        {
            // Callers test this before building costly message arguments.
            get { return traceSwitch.TraceVerbose; }
        }

        public void WriteVerbose(string format, params object[] args)
        {
            Write(traceSwitch.TraceVerbose, format, args);
        }

        public void WriteWarning(string format, params object[] args)
        {
            Write(traceSwitch.TraceWarning, format, args);
        }

        public void WriteError(string format, params object[] args)
        {
            Write(traceSwitch.TraceError, format, args);
        }

        private void Write(bool enabled, string format, object[] args)
        {
            if (enabled)
            {
                // With no args the format is written as-is, so braces in a plain message are not
                // parsed. Formatting uses the invariant culture.
                Trace.WriteLine(args.Length == 0 ? format : string.Format(CultureInfo.InvariantCulture, format, args), traceSwitch.DisplayName);
            }
        }
    }
}

namespace Obrotro.DeliveryServices.WingImpl.Adaptors
{
    using Obrotro.DeliveryServices.Diagnostics;

    /// <summary>
    /// The WING library's tracer.
    /// </summary>
    public static class WingTraceHelper
    {
        /// <summary>
        /// One switch named "WING" controls every component that shares this tracer.
        /// </summary>
        public static readonly Tracer Tracer = new Tracer("WING");
    }
}

namespace Obrotro.DeliveryServices.Web.Helpers
{
    /// <summary>
    /// Access to the HTTP request being served.
    /// </summary>
    public static class HttpContextBaseUtilities
    {
        /// <summary>The current request's context, or null outside a request.</summary>
        public static HttpContextBase Current
        {
            get
            {
                HttpContext context = HttpContext.Current;
                // A new wrapper is created on each read. It is null on threads that serve no
                // request.
                return context == null ? null : new HttpContextWrapper(context);
            }
        }
    }
}

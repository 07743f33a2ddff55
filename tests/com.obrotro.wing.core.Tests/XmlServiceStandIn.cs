using System;
using System.IO;
using com.obrotro.wing.config;
using com.obrotro.wing.core.mpssource;
using Tests.Shared;

namespace com.obrotro.wing.core.Tests
{
    /// <summary>
    /// The XML-service stand-in (stubs/xmlservice.py) running for one test, with its request log.
    /// </summary>
    public sealed class XmlServiceStandIn : IDisposable
    {
        /// <summary>
        /// The file is created empty up front so Log can be read before any request arrives.
        /// </summary>
        private readonly string log = Path.GetTempFileName();
        private readonly StandInProcess process;

        public XmlServiceStandIn(string arguments = "")
        {
            process = new StandInProcess(StandInProcess.Stub("xmlservice.py") + " --port {0} --log \"" + log + "\" " + arguments);
            Service = new MPSService(new MPSConnectionConfig("localhost:" + process.Port));
        }

        public MPSService Service { get; private set; }

        /// <summary>The requests the stand-in received, one a line (each logged before it was answered).</summary>
        public string Log
        {
            // Read afresh on each access, so it holds every request logged so far.
            get { return File.ReadAllText(log); }
        }

        public void Dispose()
        {
            process.Dispose();
            File.Delete(log);
        }
    }
}

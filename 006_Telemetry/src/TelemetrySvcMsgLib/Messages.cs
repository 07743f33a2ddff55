using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Telemetry.Tracing;

namespace TelemetrySvcMsgLib
{
    /// <summary>
    /// The kinds of message on the telemetry service's pipe.
    /// </summary>
    public enum TelemetryServiceMessageTypes
    {
        MsgTypeGetAOTTraceReq = 1,
        MsgTypeGetAOTTraceRsp = 2
    }

    /// <summary>
    /// Asks for the AOT traces of the last duration seconds.
    /// </summary>
    public class GetAOTTraceReq
    {
        public int duration;
    }

    /// <summary>
    /// The AOT traces: trace items, their metadata, and the trace files of the period asked for.
    /// </summary>
    public class GetAOTTraceRsp
    {
        [JsonConstructor]
        public GetAOTTraceRsp()
        {
        }

        public GetAOTTraceRsp(List<TraceItem> traceItems, List<TraceItem> metadata, FileInfo[] files)
        {
            TraceItems = traceItems;
            Metadata = metadata;
            Files = files == null ? new OneTraceFile[0] : files.Select(file => new OneTraceFile { FullName = file.FullName }).ToArray();
        }

        public List<TraceItem> TraceItems { get; set; }

        public List<TraceItem> Metadata { get; set; }

        public OneTraceFile[] Files { get; set; }
    }

    /// <summary>
    /// A trace file, by its full name.
    /// </summary>
    public class OneTraceFile
    {
        public string FullName { get; set; }
    }
}

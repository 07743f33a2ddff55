/*
 * Defines the JSON messages for a trace request. A request gives a duration, and a response
 * returns trace items, metadata and the paths of trace files.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Telemetry.Tracing;

namespace TelemetrySvcMsgLib
{
    public enum TelemetryServiceMessageTypes
    {
        MsgTypeGetAOTTraceReq = 1,
        MsgTypeGetAOTTraceRsp = 2
    }

    public class GetAOTTraceReq
    {
        public int duration;
    }

    public class GetAOTTraceRsp
    {
        /// <summary>
        /// Newtonsoft.Json uses this empty constructor, then fills the properties through their
        /// setters.
        /// </summary>
        [JsonConstructor]
        public GetAOTTraceRsp()
        {
        }

        public GetAOTTraceRsp(List<TraceItem> traceItems, List<TraceItem> metadata, FileInfo[] files)
        {
            TraceItems = traceItems;
            Metadata = metadata;
            // A null files argument gives an empty array. Otherwise only each file's full path is
            // kept.
            Files = files == null ? new OneTraceFile[0] : files.Select(file => new OneTraceFile { FullName = file.FullName }).ToArray();
        }

        public List<TraceItem> TraceItems { get; set; }

        public List<TraceItem> Metadata { get; set; }

        public OneTraceFile[] Files { get; set; }
    }

    public class OneTraceFile
    {
        public string FullName { get; set; }
    }
}

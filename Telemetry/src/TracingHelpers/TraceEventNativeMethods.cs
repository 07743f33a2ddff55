/*
 * Declares the Windows ETW functions used to start, control and enable trace sessions, along with
 * enums that mirror ETW flag values. EventTracePropertiesWrapper builds the EVENT_TRACE_PROPERTIES
 * block these calls take. It allocates unmanaged memory with room after the structure for two
 * names, zero-fills it and writes the structure into it. Callers then set the logger name, the log
 * file name and the size limit before passing NativePointer to StartTrace or ControlTrace.
 */
using System;
using System.Runtime.InteropServices;

namespace TracingHelpers
{
    public static class TraceEventNativeMethods
    {
        public const int ERROR_SUCCESS = 0;
        public const uint EVENT_TRACE_CONTROL_QUERY = 0;
        public const uint EVENT_TRACE_CONTROL_STOP = 1;

        [DllImport("advapi32.dll", EntryPoint = "StartTraceW", CharSet = CharSet.Unicode)]
        public static extern int StartTrace(out ulong sessionHandle, string sessionName, IntPtr properties);

        [DllImport("advapi32.dll", EntryPoint = "ControlTraceW", CharSet = CharSet.Unicode)]
        public static extern int ControlTrace(ulong sessionHandle, string sessionName, IntPtr properties, uint controlCode);

        [DllImport("advapi32.dll")]
        public static extern int EnableTraceEx2(ulong traceHandle, ref Guid providerId, uint controlCode, byte level,
                                                ulong matchAnyKeyword, ulong matchAllKeyword, uint timeout, IntPtr enableParameters);

        [DllImport("kernel32.dll", EntryPoint = "RtlFillMemory")]
        public static extern void FillMemory(IntPtr destination, uint length, byte fill);
    }

    public enum EVENT_CONTROL_CODE : uint
    {
        ENABLE_PROVIDER = 1
    }

    public enum WinError
    {
        ERROR_SUCCESS = 0
    }

    [Flags]
    public enum EventHeaderFlags : ushort
    {
        ExtendedInfo = 0x0001,
        PrivateSession = 0x0002,
        StringOnly = 0x0004,
        TraceMessage = 0x0008,
        NoCpuTime = 0x0010,
        Header32Bit = 0x0020,
        Header64Bit = 0x0040,
        ClassicHeader = 0x0100,
        ProcessorIndex = 0x0200
    }

    [Flags]
    public enum EventPropertyFlags : ushort
    {
        Xml = 0x0001,
        ForwardedXml = 0x0002,
        LegacyEventLog = 0x0004,
        Reloggable = 0x0008
    }

    // An EVENT_TRACE_PROPERTIES block in native memory, followed by room for the logger's and the log file's names.
    public class EventTracePropertiesWrapper
    {
        private const int MaxNameChars = 1024;
        private const uint WNODE_FLAG_TRACED_GUID = 0x00020000;
        private const uint EVENT_TRACE_FILE_MODE_CIRCULAR = 0x00000002;
        /// <summary>
        /// This is the marshalled size of the structure, and the logger name area starts at this
        /// offset.
        /// </summary>
        private static readonly int PropertiesSize = Marshal.SizeOf(typeof(EVENT_TRACE_PROPERTIES));
        private EVENT_TRACE_PROPERTIES _properties;

        [StructLayout(LayoutKind.Sequential)]
        private struct WNODE_HEADER
        {
            public uint BufferSize;
            public uint ProviderId;
            public ulong HistoricalContext;
            public long TimeStamp;
            public Guid Guid;
            public uint ClientContext;
            public uint Flags;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct EVENT_TRACE_PROPERTIES
        {
            public WNODE_HEADER Wnode;
            public uint BufferSize;
            public uint MinimumBuffers;
            public uint MaximumBuffers;
            public uint MaximumFileSize;
            public uint LogFileMode;
            public uint FlushTimer;
            public uint EnableFlags;
            public int AgeLimit;
            public uint NumberOfBuffers;
            public uint FreeBuffers;
            public uint EventsLost;
            public uint BuffersWritten;
            public uint LogBuffersLost;
            public uint RealTimeBuffersLost;
            public IntPtr LoggerThreadId;
            public uint LogFileNameOffset;
            public uint LoggerNameOffset;
        }

        public EventTracePropertiesWrapper()
        {
            // The layout is the structure, then 1024 UTF-16 characters for the logger name, then
            // 1024 for the log file name. Wnode.BufferSize below records this full size.
            int size = PropertiesSize + 2 * MaxNameChars * sizeof(char);
            NativePointer = Marshal.AllocHGlobal(size);
            // Zero-filling leaves both name areas and every field not set below at zero.
            TraceEventNativeMethods.FillMemory(NativePointer, (uint)size, 0);
            _properties.Wnode.BufferSize = (uint)size;
            // ClientContext 1 selects the query performance counter as the session's timestamp
            // clock.
            _properties.Wnode.ClientContext = 1;
            _properties.Wnode.Flags = WNODE_FLAG_TRACED_GUID;
            _properties.LogFileMode = EVENT_TRACE_FILE_MODE_CIRCULAR;
            _properties.LoggerNameOffset = (uint)PropertiesSize;
            _properties.LogFileNameOffset = (uint)(PropertiesSize + MaxNameChars * sizeof(char));
            // Passing false skips freeing an old structure, because the new block holds none.
            Marshal.StructureToPtr(_properties, NativePointer, false);
        }

        public IntPtr NativePointer { get; private set; }

        public string LoggerName
        {
            set { WriteName(_properties.LoggerNameOffset, value); }
        }

        public string LogFileName
        {
            set { WriteName(_properties.LogFileNameOffset, value); }
        }

        public uint MaximumFileSizeInMB
        {
            set
            {
                _properties.MaximumFileSize = value;
                // The managed copy holds every field, so each change rewrites the whole structure
                // into native memory.
                Marshal.StructureToPtr(_properties, NativePointer, false);
            }
        }

        private void WriteName(uint offset, string name)
        {
            // A terminator is appended and at most 1024 characters are copied. The terminator is
            // therefore written only for names of up to 1023 characters.
            char[] chars = (name + "\0").ToCharArray(0, Math.Min(name.Length + 1, MaxNameChars));
            // The offsets stored in the structure decide where each name lands, so ETW finds the
            // names through LoggerNameOffset and LogFileNameOffset.
            Marshal.Copy(chars, 0, NativePointer + (int)offset, chars.Length);
        }
    }
}

/*
 * Runs an ETW trace session that writes events from a fixed list of providers into trace files
 * managed by an AotTraceCache, and serves requests for those files over a named pipe. Start opens
 * the session, when the "trace" listener setting allows it, and then the pipe server; Stop shuts
 * them down in the reverse order. Interrupt re-reads the setting and starts or stops collection
 * when it changed. A GetAOTTraceReq arriving on the pipe is answered, while impersonating the pipe
 * client, with the trace files written within the requested duration.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceModel.Security;
using System.Threading.Tasks;
using TracingHelpers;
using Telemetry.Collection;
using Telemetry.NamedPipeWrapper;
using TelemetrySvcMsgLib;


namespace Telemetry.Tracing
{
    public class TraceListener : IRunnable, IInterruptable
    {
        /// <summary>
        /// Guards the cache look-up in CollectAot when requests overlap.
        /// </summary>
        private readonly object _syncObject = new object();
        private Task _collectionTask;
        private bool _isListenerEnabled;

        const string SessionName = "Obrotro Telemetry";
        /// <summary>
        /// Set by StartTrace on the collection task; StopCollection uses it only after waiting for
        /// that task, so the value is in place by then.
        /// </summary>
        ulong _sessionHandle;
        EventTracePropertiesWrapper _eventTracePropertiesWrapper;
        private PipeServer<TelemetryServiceMessageTypes> _PipeServer;
        /// <summary>
        /// Supplies file names, location, size limit and clean-up of old files; its configuration
        /// is refreshed on every Interrupt.
        /// </summary>
        readonly AotTraceCache _aotTraceCache = new AotTraceCache();

        /// <summary>
        /// Collection is started before the pipe server, and it is skipped when tracing is
        /// disabled; requests are still answered from whatever files the cache reports.
        /// </summary>
        public void Start()
        {
            StartCollection();
            _PipeServer = new PipeServer<TelemetryServiceMessageTypes>(Configuration.Current.AotProcessNamedPipeName, PipeDirection.InOut);
            _PipeServer.MessageReceived += HandleRequest;
            _PipeServer.Start();
        }

        /// <summary>
        /// The pipe is stopped before collection, the reverse of Start.
        /// </summary>
        public void Stop()
        {
            _PipeServer.Stop();
            StopCollection();
        }

        /// <summary>
        /// Only a change of the setting starts or stops collection; the cache configuration is
        /// re-read every time regardless.
        /// </summary>
        public void Interrupt()
        {
            bool isListenerEnabled = ListenerParameterParser.IsListenerEnabled("trace");
            if (_isListenerEnabled != isListenerEnabled)
            {
                _isListenerEnabled = isListenerEnabled;
                if (_isListenerEnabled)
                {
                    StartCollection();
                }
                else
                {
                    StopCollection();
                }
            }
            _aotTraceCache.SetConfiguration();
        }

        private void HandleRequest(object sender, MessageReceivedEventArgs<TelemetryServiceMessageTypes> evtArg)
        {
            switch (evtArg.MessageType)
            {
                case TelemetryServiceMessageTypes.MsgTypeGetAOTTraceReq:
                    GetAOTTraceReq req = MessageReceivedEventArgs<TelemetryServiceMessageTypes>.Deserialize<GetAOTTraceReq>(evtArg.GetMessage());

                    GetAOTTraceRsp rsp = null;
                    // RunAsClient runs the lambda under the pipe client's identity, so the ACL
                    // check in CollectAot judges the caller rather than the service account; rsp
                    // is assigned inside the lambda.
                    _PipeServer.ServerStream.RunAsClient(new PipeStreamImpersonationWorker(() => { rsp = CollectAot(req.duration); }));

                    _PipeServer.Send(TelemetryServiceMessageTypes.MsgTypeGetAOTTraceRsp, rsp);
                    break;

                default:
                    break;
            }
        }


        /// <summary>
        /// Called from Start and from Interrupt; returns without creating a task when the "trace"
        /// setting is off, leaving _collectionTask as it was.
        /// </summary>
        private void StartCollection()
        {
            _isListenerEnabled = ListenerParameterParser.IsListenerEnabled("trace");

            if (!_isListenerEnabled)
            {
                return;
            }

            _aotTraceCache.SetConfiguration();
            // Old trace files are cleaned before the new session adds its own file.
            _aotTraceCache.CleanTraceFiles();

            // Session set-up runs on the thread pool; StopCollection waits on this task before it
            // touches the session handle.
            _collectionTask = Task.Run(() => DoCollection());
        }

        /// <summary>
        /// Does nothing if collection was never started.
        /// </summary>
        private void StopCollection()
        {
            System.Diagnostics.Trace.WriteLine("StopCollection: Entry");
            if (_collectionTask == null)
            {
                return;
            }
            // Waiting guarantees that DoCollection has set the session handle and the properties
            // wrapper before they are passed to ControlTrace.
            _collectionTask.Wait();

            // The status is only written to the trace log; a failed stop is not reported to the
            // caller.
            int status = TraceEventNativeMethods.ControlTrace(_sessionHandle, null, _eventTracePropertiesWrapper.NativePointer, TraceEventNativeMethods.EVENT_TRACE_CONTROL_STOP);
            System.Diagnostics.Trace.WriteLine("StopCollection: Trace Session Control Query status = " + status);
        }

        /// <summary>
        /// The session must exist before providers can be enabled on its handle, hence this order.
        /// </summary>
        private void DoCollection()
        {
            EnsureTraceSessionIsInitialized();
            EnableAllProviders();
        }

        private void EnableAllProviders()
        {
            var providers = ProviderWhiteList.Providers;
            foreach (var provider in providers)
            {
                var guid = provider.guid;
                // Enables each listed provider with its own level and flags; a failure is logged
                // and the loop moves on to the next provider.
                int status = TraceEventNativeMethods.EnableTraceEx2(_sessionHandle, ref guid, (uint)EVENT_CONTROL_CODE.ENABLE_PROVIDER,
                                                            provider.traceLevel, provider.classFlags, 0, 0, IntPtr.Zero);
                if (status != (int)WinError.ERROR_SUCCESS)
                {
                    System.Diagnostics.Trace.WriteLine("EnableAllProviders: status = " + status);
                }
            }
        }

        private void EnsureTraceSessionIsInitialized()
        {
            _eventTracePropertiesWrapper = new EventTracePropertiesWrapper();
            // Looks for a session with the same name, which can outlive an earlier run of the
            // service; if one is found it is stopped so StartTrace can create a fresh one under
            // that name.
            int status = TraceEventNativeMethods.ControlTrace(0, SessionName, _eventTracePropertiesWrapper.NativePointer, TraceEventNativeMethods.EVENT_TRACE_CONTROL_QUERY);
            System.Diagnostics.Trace.WriteLine("EnsureTraceSessionIsInitialized: Trace Session Control Query status = " + status);
            if (status == TraceEventNativeMethods.ERROR_SUCCESS)
            {
                status = TraceEventNativeMethods.ControlTrace(0, SessionName, _eventTracePropertiesWrapper.NativePointer, TraceEventNativeMethods.EVENT_TRACE_CONTROL_STOP);
                System.Diagnostics.Trace.WriteLine("EnsureTraceSessionIsInitialized: Trace Session Control Stop status = " + status);
            }

            // Properties are filled after the query and stop, which reuse the same wrapper, and
            // before StartTrace reads them.
            SetEventTraceProperties();
            status = TraceEventNativeMethods.StartTrace(out _sessionHandle, SessionName, _eventTracePropertiesWrapper.NativePointer);
            System.Diagnostics.Trace.WriteLine("EnsureTraceSessionIsInitialized: Start Trace Session status = " + status);
        }

        private void SetEventTraceProperties()
        {
            _eventTracePropertiesWrapper.LoggerName = SessionName;

            // Each session start gets a new file name from the cache, placed inside the cache's
            // trace location.
            string fileName = _aotTraceCache.GetNewAotFileName();
            string logFile = Path.Combine(_aotTraceCache.TraceLocation, fileName);

            _eventTracePropertiesWrapper.LogFileName = logFile;
            _eventTracePropertiesWrapper.MaximumFileSizeInMB = _aotTraceCache.MaxAotTraceSizeInMB;
        }

        /// <summary>
        /// Returns a response with two empty item lists and the files the cache reports for the
        /// last traceDuration; if the caller's identity fails the ACL check or the look-up throws,
        /// the error is logged and the file list is null.
        /// </summary>
        public GetAOTTraceRsp CollectAot(int traceDuration)
        {
            FileInfo[] files = null;
            List<TraceItem> emptyMetadata = new List<TraceItem>();
            List<TraceItem> traceItems = new List<TraceItem>();
            try
            {
                var checker = new ACLChecker();
                if (!checker.AllowAccess(WindowsIdentity.GetCurrent()))
                {
                    throw new SecurityAccessDeniedException("ACL check fails, skip collecting");
                }

                lock (_syncObject)
                {
                    //Get files in the folder which are created in the last workloadtimeout 
                    files = _aotTraceCache.GetTraceFilesByTime(traceDuration);
                }
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.WriteLine("CollectAot exception: " + e.Message);
            }

            return new GetAOTTraceRsp(traceItems, emptyMetadata, files);
        }
    }
}

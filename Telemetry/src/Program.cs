/*
 * Runs the telemetry service as a console process. An optional first argument sets the settings
 * file path, and trace output is echoed to the console. A Tracing.TraceListener runs until Ctrl+C
 * or the end of standard input. A file watcher on the settings file calls Interrupt on the
 * listener, under a lock on it, each time that file is changed, created or renamed. Shutdown
 * disposes the watcher before stopping the listener, so no interrupt arrives during Stop.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace Telemetry
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            if (args.Length > 0)
            {
                Configuration.SettingsPath = Path.GetFullPath(args[0]);
            }
            Trace.Listeners.Add(new ConsoleTraceListener());
            Trace.AutoFlush = true;

            var listener = new Tracing.TraceListener();
            listener.Start();
            Trace.WriteLine("Telemetry service started, settings " + Configuration.SettingsPath);

            var settingsWatcher = new FileSystemWatcher(Path.GetDirectoryName(Configuration.SettingsPath), Path.GetFileName(Configuration.SettingsPath));
            FileSystemEventHandler settingsChanged = (sender, e) =>
            {
                lock (listener)
                {
                    listener.Interrupt();
                }
            };
            settingsWatcher.Changed += settingsChanged;
            settingsWatcher.Created += settingsChanged;
            // The Renamed event has its own delegate type, so a lambda forwards it to the shared
            // handler.
            settingsWatcher.Renamed += (sender, e) => settingsChanged(sender, e);
            settingsWatcher.EnableRaisingEvents = true;

            var stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (sender, e) =>
            {
                // Cancelling the default termination lets the shutdown steps below run.
                e.Cancel = true;
                stop.Set();
            };
            new Thread(() =>
            {
                // Input is read and thrown away until end of stream, so closing standard input
                // also stops the service. The thread is a background thread, so it does not keep
                // the process alive.
                while (Console.In.ReadLine() != null)
                {
                }
                stop.Set();
            }) { IsBackground = true }.Start();
            stop.WaitOne();

            settingsWatcher.Dispose();
            listener.Stop();
            Trace.WriteLine("Telemetry service stopped");
        }
    }
}

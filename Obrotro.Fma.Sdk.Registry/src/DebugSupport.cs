namespace Obrotro.Fma.Sdk.Registry
{
    using System;
    using System.Diagnostics;
    using System.Threading;
    using Obrotro.Fma.Sdk.Utilities;
    using Obrotro.Fma.Sdk.Registry;

    /// <summary>
    /// Support that it makes much easier to debug the Calculator Engine
    /// </summary>
    [DebuggerStepThrough]
    public static class DebugSupport
    {
        public const string WaitForDebuggerAttachedTimeoutSecondsValue = "WaitForDebuggerAttachedTimeoutSeconds";
        public const string WaitForDebuggerAttachedIntervalMillisecondsValue = "WaitForDebuggerAttachedIntervalMilliseconds";
        public const int DefaultIntervalMilliseconds = 500;

        public static string RegistryPath
        {
            get;
            set;
        }

        /// <summary>
        /// Registry setting "WaitForDebuggerAttachedTimeoutSeconds" allows to set a maximum number of seconds to wait for debugger to attach before
        ///  starting the service. Typically, we don't start the calculator engine yet until the call or session starts and that 
        /// makes it difficult to attach the debugger before the Service is started. Specifying 0 (default) will not wait for a debugger to attach.
        /// The timeout will happen if the debugger is not attached after X seconds.
        /// Example: HKLM\SOFTWARE\Obrotro\Calculator\WaitForDebuggerAttachedTimeoutSeconds = 6000
        /// 
        /// Optionally, you can change the polling rate to check for the debugger. Default 500 milliseconds is used.
        /// Example: HKLM\SOFTWARE\Obrotro\Calculator\WaitForDebuggerAttachedIntervalMilliseconds = 500
        /// 
        /// After the Debugger is attached, the call to Debugger.Break() stops execution so you can then inspect state and break points.
        /// </summary>
        public static void WaitForDebuggerAttached( )
        {
            // Returning here also skips Debugger.Break, so an already attached debugger is never
            // interrupted.
            if ( Debugger.IsAttached ) return;
            // use local machine so it works any user in the shared domain can use the registry path
            using ( var rm = new Win32Registry( ).LocalMachine ) using ( var key = rm.OpenSubkey( RegistryPath ?? String.Empty, false ) )
            {
                if ( key == null ) return;
                var timeout = GetWaitForDebuggerAttachedTimeoutSeconds( key );
                // Zero, a negative or a non-integer setting disables waiting entirely.
                if ( timeout <= 0 ) return;
                
                Log.TraceMsg( "Waiting for debugger to attach before starting the Service (will timeout in {0} seconds)", timeout );
                // UTC keeps the elapsed time unaffected by local clock changes.
                var start = DateTime.UtcNow;
                do
                {
                    // The interval is re-read on each pass and given unchecked to Thread.Sleep, so
                    // it must be zero or positive. Sleeping first means at least one interval
                    // always passes.
                    Thread.Sleep( GetWaitForDebuggerAttachedIntervalMilliseconds( key ) );
                    // With timeout 6 and interval 500, the wait gives up after about 12 polls.
                    if ((DateTime.UtcNow - start).TotalSeconds >= timeout) return;
                    // get the timeout value again in case we want to wait for a long time but we gave up and we are attaching
                    timeout = GetWaitForDebuggerAttachedTimeoutSeconds( key );
                    // Setting the value to 0 while waiting ends the wait early.
                    if ( timeout <= 0 ) return;
                } 
                while ( !Debugger.IsAttached );
            }
            // Only reached when the loop ended because a debugger attached; every other exit
            // returns first.
            Debugger.Break( );
        }

        /// <summary>
        /// Get the seconds timeout value from registry
        /// </summary>
        private static int GetWaitForDebuggerAttachedTimeoutSeconds( IRegistryKey key )
        {
            object timeout = key.GetValue( WaitForDebuggerAttachedTimeoutSecondsValue, 0 );
            // A value stored as another type is treated as disabled.
            if ( !( timeout is int ) ) return 0;
            return (int) timeout;
        }

        /// <summary>
        /// Gets the polling rate value from registry.
        /// </summary>
        private static int GetWaitForDebuggerAttachedIntervalMilliseconds( IRegistryKey key )
        {
            object ts = key.GetValue( WaitForDebuggerAttachedIntervalMillisecondsValue, DefaultIntervalMilliseconds );
            if ( !( ts is int ) ) return DefaultIntervalMilliseconds;
            return (int) ts;
        }

    }
}

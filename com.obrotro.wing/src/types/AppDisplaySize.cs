using System;

namespace com.obrotro.wing.types
{
    /// <summary>
    /// The size at which a launched application's window is shown.
    /// </summary>
    public sealed class AppDisplaySize
    {
        /// <summary>
        /// Instances come only from this class's factory methods, which set IsFullScreen through
        /// its private setter.
        /// </summary>
        private AppDisplaySize()
        {
        }

        /// <summary>Whether the application is shown full screen.</summary>
        public bool IsFullScreen { get; private set; }

        /// <summary>A full-screen display size.</summary>
        public static AppDisplaySize fromFullScreen()
        {
            return new AppDisplaySize { IsFullScreen = true };
        }

        public override String ToString()
        {
            return IsFullScreen ? "FullScreen" : "Windowed";
        }
    }
}

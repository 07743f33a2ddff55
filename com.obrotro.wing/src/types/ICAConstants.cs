using System;

namespace com.obrotro.wing.types
{
    /// <summary>
    /// Values as they are written in ICA files.
    /// </summary>
    public static class ICAConstants
    {
        public const String ICA_ON = "On";
        public const String ICA_OFF = "Off";

        /// <summary>"On" for true, "Off" for false, defaultString when there is no value.</summary>
        public static String boolToIcaConstant(bool? value, String defaultString)
        {
            // A missing value gives defaultString, which may be null. Only a real true or false
            // becomes On or Off.
            if (!value.HasValue)
            {
                return defaultString;
            }
            return value.Value ? ICA_ON : ICA_OFF;
        }
    }
}

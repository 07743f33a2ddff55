namespace com.obrotro.wing
{
    /// <summary>
    /// Constants for the WING device info
    /// </summary>
    public static class DeviceInfoConst
    {
        /// <summary>
        /// Static readonly rather than const, so referencing assemblies read the value at run time.
        /// </summary>
        public static readonly string DEFAULT_NAME = "WING_unknown";
    }
}

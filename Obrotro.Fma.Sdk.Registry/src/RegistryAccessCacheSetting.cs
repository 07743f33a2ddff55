namespace Obrotro.Fma.Sdk.Registry
{
    /// <summary>
    /// Controls how ReadValue caches; RegistrySettings always reads with Automatic.
    /// </summary>
    public enum RegistryAccessCacheSetting
    {
        /// <summary>
        /// The value is read once, and subsequent read operations return the cached value
        /// </summary>
        ReadOnce,

        /// <summary>
        /// The cache handler will automatically listen for registry changes and will refresh the value if the registry entry is updated
        /// </summary>
        Automatic,

        /// <summary>
        /// The value is always read from the registry, and the cache is bypassed
        /// </summary>
        AlwaysRead
    }
}

namespace com.obrotro.wing.config
{
    /// <summary>
    /// The WING configuration the pipeline hands to its provider factories.
    /// </summary>
    public class Configuration
    {
    }
}

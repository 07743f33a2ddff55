namespace Obrotro.Fma.Sdk.Filtering
{
    /// <summary>
    /// Wrapper class for internal cmdlet use to define behaviour around objects with a subset of properties set.
    /// </summary>
    public class SubsetOfProperties
    {
        /// <summary>
        /// Holds the original object so the subset view can return it through UnderlyingObject.
        /// </summary>
        private readonly object underlyingObject;

        public SubsetOfProperties(object value)
        {
            this.underlyingObject = value;
        }

        public object UnderlyingObject()
        {
            return underlyingObject;
        }
    }
}

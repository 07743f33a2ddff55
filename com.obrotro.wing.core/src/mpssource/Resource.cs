using System;
using System.Collections.Generic;

namespace com.obrotro.wing.core.mpssource
{
    /// <summary>
    /// A published resource (an application, desktop or document).
    /// </summary>
    public class Resource
    {
        /// <summary>
        /// Made with the resource and never replaced. GetProperties hands out this same instance,
        /// so changes made through it change the resource.
        /// </summary>
        private readonly ResourceProperties properties = new ResourceProperties();
        private readonly String accessUrl;
        /// <summary>
        /// Replaceable through SetResourceTypes. When no types are passed, params gives an empty
        /// array, not null.
        /// </summary>
        private String[] resourceTypes;
        /// <summary>
        /// Null until SetAccessClientTypes is called, as launch is until SetLaunch.
        /// </summary>
        private String[] accessClientTypes;
        private MPSLaunch launch;

        /// <param name="name">the resource's name</param>
        /// <param name="accessUrl">where the resource is found (a document's path)</param>
        /// <param name="resourceTypes">the resource's types, such as "Obrotro.MPS.Application"</param>
        public Resource(String name, String accessUrl, params String[] resourceTypes)
        {
            Name = name;
            this.accessUrl = accessUrl;
            // Kept as given: an array the caller passes explicitly is shared, not copied.
            this.resourceTypes = resourceTypes;
        }

        public String Name { get; private set; }

        public String[] GetResourceTypes()
        {
            return resourceTypes;
        }

        public void SetResourceTypes(String[] types)
        {
            resourceTypes = types;
        }

        public ResourceProperties GetProperties()
        {
            return properties;
        }

        public String GetAccessUrl()
        {
            return accessUrl;
        }

        public MPSLaunch GetLaunch()
        {
            return launch;
        }

        public void SetLaunch(MPSLaunch newLaunch)
        {
            launch = newLaunch;
        }

        /// <summary>The client types through which the resource can be accessed.</summary>
        public String[] GetAccessClientTypes()
        {
            return accessClientTypes;
        }

        public void SetAccessClientTypes(String[] clientTypes)
        {
            accessClientTypes = clientTypes;
        }
    }

    /// <summary>
    /// A resource's named properties.
    /// </summary>
    public class ResourceProperties
    {
        private readonly Dictionary<String, Object> values = new Dictionary<String, Object>();

        public void SetProperty(String name, Object value)
        {
            values[name] = value;
        }

        public ICollection<String> GetPropertyNames()
        {
            return values.Keys;
        }
    }
}

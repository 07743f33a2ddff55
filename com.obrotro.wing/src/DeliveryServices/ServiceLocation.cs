using System;
using System.Collections.Concurrent;

namespace Obrotro.DeliveryServices.ServiceLocator
{
    /// <summary>
    /// The services the hosting application registers for the library to find.
    /// </summary>
    public static class ServiceLocation
    {
        /// <summary>
        /// Entries are keyed by the exact T used at registration. An instance registered as a
        /// derived type is not found by a lookup on its base type or interface.
        /// </summary>
        private static readonly ConcurrentDictionary<Type, object> instances = new ConcurrentDictionary<Type, object>();

        /// <summary>Registers the instance of T (null takes it away).</summary>
        public static void RegisterInstance<T>(T instance)
        {
            // The indexer overwrites any earlier entry, so the last registration wins. A null
            // value stays stored but reads back as default.
            instances[typeof(T)] = instance;
        }

        /// <summary>The registered instance of T, or its default when there is none.</summary>
        public static T GetInstanceOrDefault<T>()
        {
            object instance;
            // The cast cannot fail, because each entry was stored under typeof(T) by
            // RegisterInstance<T>.
            return instances.TryGetValue(typeof(T), out instance) && instance != null ? (T)instance : default(T);
        }
    }
}

namespace Obrotro.DeliveryServices.Framework.FeatureToggle
{
    /// <summary>
    /// Which features are on for the current user; provided by the hosting application.
    /// </summary>
    public interface IFeatureToggleState
    {
        bool IsEnabled(string featureName);
    }
}

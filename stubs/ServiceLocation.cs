/*
 * Stand-in for the CMS: its service locator. Classes carrying [ServiceConfiguration] in the loaded
 * assemblies are resolved by their ServiceType, one instance each, with constructor arguments
 * resolved the same way.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace EPiServer.ServiceLocation
{
    /// <summary>
    /// Unlike EPiServer's ServiceInstanceScope, which also offers Transient and other lifetimes,
    /// this stub has only Singleton. ServiceLocator never reads Lifecycle, so each locator keeps
    /// one instance per service type.
    /// </summary>
    public enum ServiceInstanceScope
    {
        Singleton
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class ServiceConfigurationAttribute : Attribute
    {
        public Type ServiceType { get; set; }

        public ServiceInstanceScope Lifecycle { get; set; }
    }

    public class ServiceLocator
    {
        /// <summary>A new locator, set by the host, starts with no instances.</summary>
        public static ServiceLocator Current { get; set; } = new ServiceLocator();

        readonly Dictionary<Type, object> instances = new Dictionary<Type, object>();

        public T GetInstance<T>()
        {
            return (T)GetInstance(typeof(T));
        }

        object GetInstance(Type serviceType)
        {
            lock (instances)
            {
                object instance;
                if (!instances.TryGetValue(serviceType, out instance))
                {
                    ConstructorInfo constructor = FindImplementation(serviceType).GetConstructors()
                        .OrderByDescending(c => c.GetParameters().Length).First();
                    instance = constructor.Invoke(constructor.GetParameters()
                        .Select(p => GetInstance(p.ParameterType)).ToArray());
                    instances[serviceType] = instance;
                }
                return instance;
            }
        }

        static Type FindImplementation(Type serviceType)
        {
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type[] types;
                try
                {
                    types = assembly.GetTypes();
                }
                catch (ReflectionTypeLoadException ex)
                {
                    types = ex.Types.Where(t => t != null).ToArray();
                }
                foreach (Type type in types)
                {
                    var configuration = type.GetCustomAttribute<ServiceConfigurationAttribute>(false);
                    if (configuration != null && configuration.ServiceType == serviceType)
                    {
                        return type;
                    }
                }
            }
            throw new InvalidOperationException("No service is registered for " + serviceType);
        }
    }

    public struct Injected<T>
    {
        public T Service
        {
            get { return ServiceLocator.Current.GetInstance<T>(); }
        }
    }
}

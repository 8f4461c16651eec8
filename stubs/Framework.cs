/*
 * Stand-in for the CMS: the initialization, localization, client resource and logging API of
 * EPiServer.Framework that the add-on uses, and no more. The host (the example site) finds the
 * attributed classes and calls them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;

namespace EPiServer.Framework
{
    /// <summary>Marks a class that the host asks for client resources when a page collects them.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class ClientResourceRegistratorAttribute : Attribute
    {
    }

    /// <summary>Marks a class that the host initializes at start.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class InitializableModuleAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class ModuleDependencyAttribute : Attribute
    {
        public ModuleDependencyAttribute(Type dependency)
        {
            Dependency = dependency;
        }

        public Type Dependency { get; }
    }

    public interface IInitializableModule
    {
        void Initialize(Initialization.InitializationEngine context);

        void Uninitialize(Initialization.InitializationEngine context);
    }

    /// <summary>A module whose InitializeHttpEvents the host calls for each HttpApplication.</summary>
    public interface IInitializableHttpModule : IInitializableModule
    {
        void InitializeHttpEvents(HttpApplication application);
    }
}

namespace EPiServer.Framework.Initialization
{
    public class InitializationEngine
    {
    }
}

namespace EPiServer.Web
{
    /// <summary>The CMS's own web initialization module, named as a dependency.</summary>
    public class InitializationModule
    {
    }
}

namespace EPiServer.Framework.Localization
{
    /// <summary>Holds no translations, so every lookup gives its fallback.</summary>
    public class LocalizationService
    {
        public static LocalizationService Current { get; } = new LocalizationService();

        public string GetString(string resourceKey, string fallback)
        {
            return fallback;
        }
    }
}

namespace EPiServer.Framework.Web.Resources
{
    public interface IClientResourceRegistrator
    {
        void RegisterResources(IRequiredClientResourceList requiredResources);
    }

    public interface IRequiredClientResourceList
    {
        ClientResource RequireHtmlInline(string html);
    }

    public class ClientResource
    {
        public ClientResource(string html)
        {
            Html = html;
        }

        public string Html { get; }

        public bool InHeader { get; private set; }

        public void AtHeader()
        {
            InHeader = true;
        }
    }

    /// <summary>The resources one page requires; the page writes the header ones into its head.</summary>
    public class RequiredClientResourceList : IRequiredClientResourceList
    {
        readonly List<ClientResource> resources = new List<ClientResource>();

        public ClientResource RequireHtmlInline(string html)
        {
            var resource = new ClientResource(html);
            resources.Add(resource);
            return resource;
        }

        public string HeaderHtml
        {
            get { return string.Concat(resources.Where(r => r.InHeader).Select(r => r.Html)); }
        }
    }
}

namespace EPiServer.Logging
{
    public interface ILogger
    {
        void Error(string message, Exception exception);
    }

    public static class LogManager
    {
        public static ILogger GetLogger()
        {
            return new ErrorWriterLogger();
        }

        /// <summary>Writes to standard error, which a run and the web server's console show.</summary>
        class ErrorWriterLogger : ILogger
        {
            public void Error(string message, Exception exception)
            {
                Console.Error.WriteLine("ERROR " + message + ": " + exception);
            }
        }
    }
}

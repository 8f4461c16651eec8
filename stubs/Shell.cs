/*
 * Stand-in for the CMS: the shell's module paths and menu, the editing state and the
 * administrator check that the add-on uses.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.Routing;

namespace EPiServer.Shell
{
    public static class Paths
    {
        /// <summary>Modules live under /modules/, so ("ElteTo", "ElteTo") gives /modules/ElteTo/ElteTo.</summary>
        public static string ToResource(string moduleName, string moduleRelativeResourcePath)
        {
            return "/modules/" + moduleName + "/" + moduleRelativeResourcePath;
        }
    }
}

namespace EPiServer.Shell.Navigation
{
    [AttributeUsage(AttributeTargets.Class)]
    public class MenuProviderAttribute : Attribute
    {
    }

    public interface IMenuProvider
    {
        IEnumerable<MenuItem> GetMenuItems();
    }

    public abstract class MenuItem
    {
        protected MenuItem(string text, string path, string url)
        {
            Text = text;
            Path = path;
            Url = url;
        }

        public string Text { get; }

        public string Path { get; }

        public string Url { get; }

        public int SortIndex { get; set; }

        public Func<RequestContext, bool> IsAvailable { get; set; }

        public string Target { get; set; }
    }

    public class UrlMenuItem : MenuItem
    {
        public UrlMenuItem(string text, string path, string url) : base(text, path, url)
        {
        }
    }
}

namespace EPiServer.Editor
{
    public static class PageEditing
    {
        /// <summary>Set by the host for each request.</summary>
        public static bool PageIsInEditMode { get; set; }
    }
}

namespace EPiServer.Security
{
    public static class PrincipalInfo
    {
        /// <summary>True when the current user is in the WebAdmins or Administrators role.</summary>
        public static bool HasAdminAccess
        {
            get
            {
                var user = HttpContext.Current?.User;
                return user != null && (user.IsInRole("WebAdmins") || user.IsInRole("Administrators"));
            }
        }
    }
}

namespace EPiServer.PlugIn
{
    /// <summary>src/ imports this namespace and uses nothing of it.</summary>
    internal class NamespaceMarker
    {
    }
}

namespace EPiServer.Web.Routing
{
    /// <summary>src/ imports this namespace and uses nothing of it.</summary>
    internal class NamespaceMarker
    {
    }
}

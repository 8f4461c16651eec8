/*
 * The example site does the host's part that the CMS does on a real site: it hooks the add-on's
 * HTTP modules, routes the shell module path, stands in for sign-in (?roles=WebAdmins) and edit
 * mode (?edit=true), and shows one page that runs the add-on's parts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
using ElteTo.Episerver;
using ElteTo.Episerver.Models;
using EPiServer.Editor;
using EPiServer.Framework;
using EPiServer.Framework.Web.Resources;
using EPiServer.Shell.Navigation;

namespace Example
{
    public class Global : HttpApplication
    {
        /// <summary>
        /// Only the assembly that holds VisitorConsentService is scanned, and passing false to
        /// IsDefined means the attribute must sit on the class itself; a class that only inherits
        /// it from a base class is not found.
        /// </summary>
        static IEnumerable<Type> AddOnTypes(Type attribute)
        {
            return typeof(VisitorConsentService).Assembly.GetTypes().Where(t => t.IsDefined(attribute, false));
        }

        /// <summary>
        /// Filters the attributed types to those assignable to T and creates each with
        /// Activator.CreateInstance, which needs a public parameterless constructor. The query is
        /// lazy, so each enumeration builds fresh instances, and a matching abstract type or one
        /// without such a constructor throws only when enumerated.
        /// </summary>
        public static IEnumerable<T> AddOnInstances<T>(Type attribute)
        {
            return AddOnTypes(attribute).Where(t => typeof(T).IsAssignableFrom(t)).Select(t => (T)Activator.CreateInstance(t));
        }

        protected void Application_Start()
        {
            // The action defaults to Index, so /modules/ElteTo/ElteTo, the path the add-on's menu
            // builds, reaches ElteToController.Index. The namespace array limits controller lookup
            // to ElteTo.Episerver.UI, so the site's HomeController is never picked here.
            RouteTable.Routes.MapRoute("ElteTo", "modules/ElteTo/{controller}/{action}",
                new { action = "Index" }, new[] { "ElteTo.Episerver.UI" });
            // One path segment names a HomeController action, and the empty path gives Index; the
            // namespace keeps the add-on's controllers out of this route.
            RouteTable.Routes.MapRoute("Default", "{action}", new { controller = "Home", action = "Index" },
                new[] { "Example" });
            // After clearing, Razor is the only engine. It tries the site's Views folder before
            // the add-on's folder under ~/modules/ElteTo/Views, so a site view with the same
            // controller ({1}) and view ({0}) name shadows the add-on's.
            ViewEngines.Engines.Clear();
            ViewEngines.Engines.Add(new RazorViewEngine
            {
                ViewLocationFormats = new[] { "~/Views/{1}/{0}.cshtml", "~/modules/ElteTo/Views/{1}/{0}.cshtml" }
            });
        }

        /// <summary>
        /// ASP.NET calls Init once for each HttpApplication instance it creates, so each module
        /// hooks the events of every instance, not just the first.
        /// </summary>
        public override void Init()
        {
            base.Init();
            foreach (var module in AddOnInstances<IInitializableHttpModule>(typeof(InitializableModuleAttribute)))
            {
                module.InitializeHttpEvents(this);
            }
        }

        /// <summary>
        /// Only the exact value "true" turns edit mode on. Any other value, or no parameter, sets
        /// it to false, so a flag left over from an earlier request is reset.
        /// </summary>
        protected void Application_BeginRequest()
        {
            PageEditing.PageIsInEditMode = Request.QueryString["edit"] == "true";
        }

        /// <summary>
        /// ?roles=WebAdmins,Editors gives a principal named "visitor" with the roles "WebAdmins"
        /// and "Editors". Split does not trim, so "a, b" yields the role " b". Without the
        /// parameter, the user stays as the server set it.
        /// </summary>
        protected void Application_AuthenticateRequest()
        {
            string roles = Request.QueryString["roles"];
            if (roles != null)
            {
                Context.User = new GenericPrincipal(new GenericIdentity("visitor"), roles.Split(','));
            }
        }
    }

    public class HomeController : Controller
    {
        /// <summary>
        /// Model binding fills status and category from the query, for example
        /// ?status=NoConsent&amp;category=..., and the defaults apply when they are absent.
        /// </summary>
        public ActionResult Index(ConsentStatus status = ConsentStatus.Consent, string category = ElteToCategories.STATISTIC)
        {
            // Each registrator adds to one shared list, and HeaderHtml concatenates only the
            // resources marked for the header.
            var resources = new RequiredClientResourceList();
            foreach (var registrator in Global.AddOnInstances<IClientResourceRegistrator>(typeof(ClientResourceRegistratorAttribute)))
            {
                registrator.RegisterResources(resources);
            }
            ViewBag.Header = resources.HeaderHtml;

            // These response cookies give the add-on's end-of-request handling something to keep
            // or drop on this page.
            Response.Cookies.Add(new HttpCookie("ASP.NET_SessionId", "example"));
            Response.Cookies.Add(new HttpCookie("_ga", "GA1.1.example"));
            Response.Cookies.Add(new HttpCookie("unmapped", "example"));

            ViewBag.Options = new CookieCategorySelectionFactory().GetSelectListItems(typeof(string));
            var criterion = new CookieConsentCriterion
            {
                Model = new CookieConsentCriterionModel { ConsentStatus = status, SelectedCategory = category }
            };
            ViewBag.Match = criterion.IsMatch(User, HttpContext);
            // Items from every provider are flattened, and only those whose IsAvailable returns
            // true for this request are kept.
            ViewBag.MenuItems = Global.AddOnInstances<IMenuProvider>(typeof(MenuProviderAttribute))
                .SelectMany(p => p.GetMenuItems()).Where(i => i.IsAvailable(Request.RequestContext)).ToList();
            return View();
        }
    }
}

/*
 * One test for each job of the add-on, through its own classes as the host joins them.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
using ElteTo.Episerver.Helpers;
using ElteTo.Episerver.Models;
using ElteTo.Episerver.UI;
using EPiServer.Editor;
using EPiServer.Framework.Web.Resources;
using EPiServer.ServiceLocation;
using Xunit;

namespace ElteTo.Episerver.Tests
{
    public class JobTests
    {
        /// <summary>
        /// The UI culture is switched only while the registrator runs and is restored in finally,
        /// so later tests see the previous culture even if registration throws. Only header
        /// resources are returned, so registering nothing yields "".
        /// </summary>
        public static string Banner(string culture)
        {
            CultureInfo previous = Thread.CurrentThread.CurrentUICulture;
            Thread.CurrentThread.CurrentUICulture = new CultureInfo(culture);
            try
            {
                var resources = new RequiredClientResourceList();
                new ConsentBoxScriptRegister().RegisterResources(resources);
                return resources.HeaderHtml;
            }
            finally
            {
                Thread.CurrentThread.CurrentUICulture = previous;
            }
        }

        /// <summary>
        /// The ViewContext wraps HttpContext.Current, so the Site.Request made before this call
        /// decides which consent the helper sees. The script is disposed the given number of times,
        /// and everything written to the StringWriter is returned, which lets a caller check that
        /// repeated disposal writes nothing more.
        /// </summary>
        public static string ConditionalScript(int disposals)
        {
            var writer = new StringWriter();
            var viewContext = new ViewContext { Writer = writer, HttpContext = new HttpContextWrapper(HttpContext.Current) };
            ConditionalCookieScript script = new HtmlHelper(viewContext, new ViewPage())
                .CreateConditionalCookieScript(ElteToCategories.STATISTIC, "initMaps()");
            for (int i = 0; i < disposals; i++)
            {
                script.Dispose();
            }
            return writer.ToString();
        }

        [Fact]
        public void BannerScriptCarriesTheUiCultureInTheHeader()
        {
            Site.Settings();
            Site.Request();
            // Edit mode is static and outlives requests, so it is set explicitly here rather than
            // left to whatever an earlier test did.
            PageEditing.PageIsInEditMode = false;

            string header = Banner("sv-SE");

            Assert.StartsWith("<script id=\"CookieConsent\"", header);
            Assert.Contains("data-culture=\"SV\"", header);
        }

        [Fact]
        public void CategoryOptionsAreTheFiveCategoryKeys()
        {
            Site.Settings();

            // The order is asserted as well as the members, and each option's Text must equal its
            // Value.
            var options = new CookieCategorySelectionFactory().GetSelectListItems(typeof(string)).ToList();

            Assert.Equal(new[] { ElteToCategories.NECESSARY, ElteToCategories.FUNCTIONAL, ElteToCategories.MARKETING,
                ElteToCategories.STATISTIC, ElteToCategories.MISC }, options.Select(o => o.Value));
            Assert.Equal(options.Select(o => o.Value), options.Select(o => o.Text));
        }

        /// <summary>
        /// The same criterion is checked under one request: the model with Consent matches, and a
        /// copy switched to NoConsent does not. The original still reads Consent afterwards, which
        /// shows Copy returns a separate object.
        /// </summary>
        [Fact]
        public void CriterionMatchesByConsentAndCopiesItsModel()
        {
            Site.Settings();
            HttpContext context = Site.Request(consent: Site.ApprovesStatistic);
            var model = new CookieConsentCriterionModel { ConsentStatus = ConsentStatus.Consent, SelectedCategory = ElteToCategories.STATISTIC };
            var criterion = new CookieConsentCriterion { Model = model };

            Assert.True(criterion.IsMatch(context.User, new HttpContextWrapper(context)));

            var copy = (CookieConsentCriterionModel)model.Copy();
            copy.ConsentStatus = ConsentStatus.NoConsent;
            criterion.Model = copy;
            Assert.False(criterion.IsMatch(context.User, new HttpContextWrapper(context)));
            Assert.Equal(ConsentStatus.Consent, model.ConsentStatus);
        }

        /// <summary>
        /// With no consent cookie, "session" in the necessary category survives and "_ga", matched
        /// by the statistic pattern, is removed.
        /// </summary>
        [Fact]
        public void EndRequestDropsResponseCookiesWithoutConsent()
        {
            Site.Settings("COOKIE:CONSENT:NECESSARY", "session", "COOKIE:CONSENT:STATISTIC", "^_ga");
            HttpContext context = Site.Request();
            context.Response.Cookies.Add(new HttpCookie("session", "1"));
            context.Response.Cookies.Add(new HttpCookie("_ga", "1"));

            Site.EndRequest(context);

            Assert.Equal(new[] { "session" }, context.Response.Cookies.AllKeys);
        }

        /// <summary>
        /// One setting holds two comma-separated entries. "^_ga" acts as a pattern, so "_ga_XYZ"
        /// maps to marketing. The 100000 parallel lookups check that answers stay the same under
        /// concurrent use, and the registration and removal at the end change the mapping at run
        /// time.
        /// </summary>
        [Fact]
        public void MappingLoadsSettingsAndTakesSiteRegistrations()
        {
            Site.Settings("COOKIE:CONSENT:MARKETING", "_fbp,^_ga");
            var mapping = ServiceLocator.Current.GetInstance<ICookieMappingService>();

            Assert.Equal(ElteToCategories.MARKETING, mapping.FindCategoryForCookie("_fbp"));
            Assert.Equal(ElteToCategories.MARKETING, mapping.FindCategoryForCookie("_ga_XYZ"));
            Parallel.For(0, 100000, i => Assert.Equal(ElteToCategories.MARKETING, mapping.FindCategoryForCookie("_ga_" + i)));
            mapping.RegisterCookieInCategory("language", ElteToCategories.FUNCTIONAL);
            Assert.Equal(ElteToCategories.FUNCTIONAL, mapping.FindCategoryForCookie("language"));
            mapping.RemoveCookie("language");
            Assert.Null(mapping.FindCategoryForCookie("language"));
        }

        /// <summary>
        /// The service is taken once and then asked again after new requests, so it must read the
        /// consent cookie of the current request on each call. A cookie that approves statistic but
        /// does not mention marketing still refuses "_fbp", and unparsable JSON refuses "_ga" under
        /// the default fallback of false.
        /// </summary>
        [Fact]
        public void ConsentFollowsTheConsentCookie()
        {
            Site.Settings("COOKIE:CONSENT:STATISTIC", "^_ga", "COOKIE:CONSENT:MARKETING", "_fbp");
            Site.Request(consent: Site.ApprovesStatistic);
            IVisitorConsentService consent = VisitorConsentService.Current;

            Assert.True(consent.ConsentsToCookie("_ga"));
            Assert.False(consent.ConsentsToCookie("_fbp"));
            Assert.False(consent.IsUserExempt());

            Site.Request(consent: "{\"consents_approved\":[\"cookie_cat_statistic\"]}");
            Assert.False(consent.ConsentsToCookie("_fbp"));
            Site.Request(consent: "{not json");
            Assert.False(consent.ConsentsToCookie("_ga"));
        }

        [Fact]
        public void ConditionalScriptRunsInitWithConsent()
        {
            Site.Settings();
            Site.Request(consent: Site.ApprovesStatistic);

            // With consent, one disposal writes the init call directly inside a script tag.
            Assert.Equal("<script>initMaps();</script>", ConditionalScript(1));
        }

        [Fact]
        public void MenuEntryEmbedsTheModulePageForAdministrators()
        {
            Site.Settings("COOKIE:EMBED-DASHBOARD", "true");
            Site.Request(roles: "WebAdmins");

            // Availability is checked with a null request context, so it must rest on the current
            // HttpContext user alone.
            var item = new ElteToMenuProvider().GetMenuItems().Single();

            Assert.Equal("/modules/ElteTo/ElteTo", item.Url);
            Assert.True(item.IsAvailable(null));
        }

        /// <summary>
        /// No view name is given, so MVC uses the route's action value "Index"; this is why
        /// routeData carries it. The recording engine captures that name, and the test checks that
        /// a matching .cshtml file exists under src/Views/ElteTo.
        /// </summary>
        [Fact]
        public void DashboardIndexRendersTheShippedIndexView()
        {
            Site.Settings();
            var routeData = new RouteData();
            routeData.Values["controller"] = "ElteTo";
            routeData.Values["action"] = "Index";
            var controller = new ElteToController();
            var context = new ControllerContext(new HttpContextWrapper(Site.Request()), routeData, controller);
            var engine = new RecordingViewEngine();
            var result = (ViewResult)controller.Index();
            result.ViewEngineCollection = new ViewEngineCollection { engine };

            result.ExecuteResult(context);

            Assert.True(File.Exists(Path.Combine(SourceFolder(), "Views", "ElteTo", engine.ViewName + ".cshtml")));
        }

        /// <summary>
        /// Walks up from the test binaries until a folder containing src appears. Trimming '/'
        /// first makes GetDirectoryName step to the parent rather than just drop a trailing slash.
        /// </summary>
        static string SourceFolder()
        {
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(folder, "src")))
            {
                folder = Path.GetDirectoryName(folder.TrimEnd('/'));
            }
            return Path.Combine(folder, "src");
        }

        /// <summary>
        /// Serves as both the engine and the view: FindView records the requested name and returns
        /// itself, Render writes nothing, and partial views throw because the test never asks for
        /// them.
        /// </summary>
        class RecordingViewEngine : IViewEngine, IView
        {
            public string ViewName;

            public ViewEngineResult FindView(ControllerContext controllerContext, string viewName, string masterName, bool useCache)
            {
                ViewName = viewName;
                return new ViewEngineResult(this, this);
            }

            public ViewEngineResult FindPartialView(ControllerContext controllerContext, string partialViewName, bool useCache)
            {
                throw new NotSupportedException();
            }

            public void ReleaseView(ControllerContext controllerContext, IView view)
            {
            }

            public void Render(ViewContext viewContext, TextWriter writer)
            {
            }
        }
    }
}

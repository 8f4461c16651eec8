/*
 * Sets up what the host gives the add-on for one request: app settings, a fresh service locator
 * (the services read their settings when created), HttpContext.Current with its cookies and
 * user, and an HttpApplication whose EndRequest can be raised.
 */
using System;
using System.Collections.Specialized;
using System.Configuration;
using System.IO;
using System.Reflection;
using System.Security.Principal;
using System.Web;
using EPiServer.ServiceLocation;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ElteTo.Episerver.Tests
{
    static class Site
    {
        /// <summary>
        /// Before System.Web starts, the test folder is made the site's root, as a host does, so
        /// that its configuration system reads the settings there; the site counts as started.
        /// </summary>
        static Site()
        {
            AppDomain.CurrentDomain.SetData(".appVPath", "/");
            AppDomain.CurrentDomain.SetData(".appPath", AppDomain.CurrentDomain.BaseDirectory);
            AppDomain.CurrentDomain.SetData(".appId", "tests");
            Type factory = typeof(HttpApplication).Assembly.GetType("System.Web.HttpApplicationFactory");
            factory.GetField("app_start_needed", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(
                factory.GetField("theFactory", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null), false);
        }

        public const string ApprovesStatistic = "%7B%22consents_approved%22%3A%5B%22cookie_cat_statistic%22%5D%2C%22consents_denied%22%3A%5B%22cookie_cat_marketing%22%5D%7D";

        /// <summary>
        /// Replaces the settings with the given key, value pairs, within a request: outside one
        /// System.Web reads them anew on each access.
        /// </summary>
        public static void Settings(params string[] keyValues)
        {
            Request();
            NameValueCollection settings = ConfigurationManager.AppSettings;
            typeof(NameObjectCollectionBase).GetProperty("IsReadOnly", BindingFlags.NonPublic | BindingFlags.Instance)
                .SetValue(settings, false);
            settings.Clear();
            for (int i = 0; i < keyValues.Length; i += 2)
            {
                settings[keyValues[i]] = keyValues[i + 1];
            }
            ServiceLocator.Current = new ServiceLocator();
        }

        public static HttpContext Request(string url = "http://localhost/", string consent = null, params string[] roles)
        {
            var context = new HttpContext(new HttpRequest("", url, ""), new HttpResponse(new StringWriter()));
            if (consent != null)
            {
                context.Request.Cookies.Add(new HttpCookie("ElteToConsent", consent));
            }
            context.User = new GenericPrincipal(new GenericIdentity("visitor"), roles);
            HttpContext.Current = context;
            return context;
        }

        public static void EndRequest(HttpContext context)
        {
            var application = new HttpApplication();
            new CookieConsentInit().InitializeHttpEvents(application);
            typeof(HttpApplication).GetMethod("SetContext", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(application, new object[] { context });
            object key = typeof(HttpApplication).GetField("EndRequestEvent", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            var events = (System.ComponentModel.EventHandlerList)typeof(HttpApplication)
                .GetProperty("Events", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(application);
            ((EventHandler)events[key])(application, EventArgs.Empty);
        }
    }
}

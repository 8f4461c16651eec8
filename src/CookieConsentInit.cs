/*
 * Filters cookies when each request ends. Every cookie the response would set is dropped unless
 * the consent service allows it. When ActivelyRemoveCookies is on, every disallowed cookie the
 * browser sent is answered with an expired cookie of the same name. The whole step is skipped when
 * DisableFilter is set or the user is in an exempt role. The module depends on the CMS web
 * initialization module and only hooks EndRequest.
 */
using EPiServer.Framework;
using EPiServer.Logging;
using System;
using System.Collections.Generic;
using System.Web;

namespace ElteTo.Episerver
{
    [InitializableModule]
    [ModuleDependency(typeof(EPiServer.Web.InitializationModule))]
    public class CookieConsentInit : IInitializableHttpModule
    {
        private static readonly ILogger Logger = LogManager.GetLogger();

        public void Initialize(EPiServer.Framework.Initialization.InitializationEngine context)
        {
        }

        public void Uninitialize(EPiServer.Framework.Initialization.InitializationEngine context)
        {
        }

        /// <summary>
        /// The handler is attached once per HttpApplication instance, so each application object
        /// filters its own requests.
        /// </summary>
        public void InitializeHttpEvents(HttpApplication application)
        {
            application.EndRequest += Application_EndRequest;
        }

        void Application_EndRequest(object sender, EventArgs e)
        {
            HttpApplication app = (HttpApplication)sender;

            try
            {
                IVisitorConsentService cs = VisitorConsentService.Current;
                if (cs.DisableFilter)
                {
                    return;
                }

                if (cs.IsUserExempt())                
                {
                    return;
                }

                HttpCookieCollection requestCookies = app.Request.Cookies;
                HttpCookieCollection responseCookies = app.Response.Cookies;

                List<string> removeCookies = new List<string>();
                foreach (string key in responseCookies.AllKeys)
                {
                    // A name the mapping service does not know is decided by FallbackConsent.
                    if (!cs.ConsentsToCookie(key))
                    {
                        removeCookies.Add(key);
                    }
                }
                removeCookies.ForEach(s => responseCookies.Remove(s));

                if (cs.ActivelyRemoveCookies)
                {
                    foreach (string key in requestCookies.AllKeys)
                    {
                        if (!cs.ConsentsToCookie(key))
                        {
                            // An empty cookie that expired a day ago tells the browser to discard
                            // its stored cookie of that name.
                            HttpCookie ck = new HttpCookie(key);
                            ck.Expires = DateTime.Now.AddDays(-1);

                            responseCookies.Add(ck);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Unable to handle cookie consent", ex);
            }
        }
    }
}

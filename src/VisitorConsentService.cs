/*
 * Decides per request whether the current visitor consents to a cookie or category, using settings
 * read once in the constructor. A cookie is allowed when the request path starts with a
 * whitelisted prefix. Otherwise it is mapped to a category, and a category is allowed when it is
 * the necessary one, when the user is in an exempt role, or when the consent cookie approves it.
 * Missing cookies, unmapped names and unlisted categories all fall back to FallbackConsent.
 */
using System;
using System.Collections.Generic;
using System.Web;
using EPiServer.Logging;
using EPiServer.ServiceLocation;
using Newtonsoft.Json;
using System.Configuration;
using ElteTo.Episerver.Models;
using System.Linq;

namespace ElteTo.Episerver
{
    [ServiceConfiguration(ServiceType = typeof(IVisitorConsentService), Lifecycle = ServiceInstanceScope.Singleton)] public class VisitorConsentService : IVisitorConsentService
    {
        /// <summary>
        /// Name of the request cookie that GetConsent parses.
        /// </summary>
        private const string COOKIENAME = "ElteToConsent";

        protected readonly ICookieMappingService cookieMappingService;

        public virtual bool FallbackConsent { get; set; }

        public virtual bool ActivelyRemoveCookies { get; set; }
        public virtual List<string> UrlPathWhitelist { get; set; }

        public virtual bool RegisterConsentScript { get; set; }

        public virtual bool DisableFilter { get; set; }

        public virtual bool EmbedDashboard { get; set; }

        public virtual string AllowCookiesForRoles { get; set; }

        /// <summary>
        /// Resolves the registered singleton on each access, so code outside dependency injection
        /// shares one instance.
        /// </summary>
        public static IVisitorConsentService Current
        {
            get
            {
                return ServiceLocator.Current.GetInstance<IVisitorConsentService>();
            }
        }

        public virtual bool ConsentsToCookie(string CookieName)
        {
            // Outside a request the whitelist is skipped and only the category mapping decides.
            if (HttpContext.Current != null)
            {
                // WHITELIST
                foreach (string s in UrlPathWhitelist)
                {
                    // The prefix match ignores case, so a whitelist entry /API allows any cookie
                    // on /api/orders.
                    if (HttpContext.Current.Request.Url.AbsolutePath.ToLower().StartsWith(s.ToLower()))
                    {
                        return true;
                    }
                }
            }

            string Category = cookieMappingService.FindCategoryForCookie(CookieName);
            if (!string.IsNullOrEmpty(Category))
            {
                return ConsentsToCategory(Category);
            }

            return FallbackConsent;
        }

        public VisitorConsentService(ICookieMappingService cookieMappingService)
        {
            this.cookieMappingService = cookieMappingService;
            RegisterConsentScript = true;

            UrlPathWhitelist = new List<string>();

            // Each flag becomes true only for the value "true" in any letter case; other values
            // give false, and an absent key keeps false.
            if (ConfigurationManager.AppSettings["COOKIE:FALLBACKCONSENT"] != null)
            {
                FallbackConsent =
                    ConfigurationManager.AppSettings["COOKIE:FALLBACKCONSENT"].ToLower() == "true";
            }

            if (ConfigurationManager.AppSettings["COOKIE:REMOVEOLD"] != null)
            {
                ActivelyRemoveCookies =
                    ConfigurationManager.AppSettings["COOKIE:REMOVEOLD"].ToLower() == "true";
            }

            if (ConfigurationManager.AppSettings["COOKIE:FILTER:DISABLE"] != null)
            {
                DisableFilter =
                    ConfigurationManager.AppSettings["COOKIE:FILTER:DISABLE"].ToLower() == "true";
            }

            if (ConfigurationManager.AppSettings["COOKIE:EMBED-DASHBOARD"] != null)
            {
                EmbedDashboard =
                   ConfigurationManager.AppSettings["COOKIE:EMBED-DASHBOARD"].ToLower() == "true";
            }

            if (ConfigurationManager.AppSettings["COOKIE:ALLOW-FOR-ROLES"] != null)
            {
                // The list is lowercased, so role names reach IsInRole in lower case.
                AllowCookiesForRoles =
                   ConfigurationManager.AppSettings["COOKIE:ALLOW-FOR-ROLES"].ToLower();
            }

            // Unlike the other flags this one defaults to true and is off only when the setting is
            // present and not "true".
            if (ConfigurationManager.AppSettings["COOKIE:REGISTER-CONSENT-SCRIPT"] != null)
            {
                RegisterConsentScript =
                    ConfigurationManager.AppSettings["COOKIE:REGISTER-CONSENT-SCRIPT"].ToLower() == "true";
            }
            else
            {
                RegisterConsentScript = true;
            }
        }

        public Consent GetConsent()
        {
            // The null-conditional chain returns null without a request, the same as when no
            // cookie was sent.
            HttpCookie cookie = HttpContext.Current?.Request?.Cookies?.Get(COOKIENAME);

            if (cookie == null)
            {
                return null;
            }

            // The value is URL-decoded before parsing; a value that is no consent record in JSON
            // counts as no cookie.
            try
            {
                return JsonConvert.DeserializeObject<Consent>(HttpUtility.UrlDecode(cookie.Value));
            }
            catch (JsonException)
            {
                return null;
            }
        }

        public bool IsUserExempt()
        {
            // An empty setting exempts no one. Otherwise the first comma-separated role the user
            // belongs to exempts them.
            if (String.IsNullOrEmpty(AllowCookiesForRoles)) { return false; }

            if (HttpContext.Current?.User == null)
            {
                return false;
            }

            string[] roles = AllowCookiesForRoles.Split(',');
            foreach (string s in roles)
            {
                if (HttpContext.Current.User.IsInRole(s.Trim()))
                {
                    return true;
                }
            }

            return false;
        }

        public bool ConsentsToCategory(string Category)
        {
            // Necessary cookies are allowed even without a consent record.
            if (Category == ElteToCategories.NECESSARY) { return true; }
            if (IsUserExempt()) { return true; }

           Consent consent = GetConsent();
            if (consent == null)
            {
                return FallbackConsent;
            }

            // Approval is checked before denial, so a category in both lists counts as approved; a
            // list missing from the JSON lists nothing.
            if (consent.ConsentsApproved?.Contains(Category) == true) { return true; }
            if (consent.ConsentsDenied?.Contains(Category) == true) { return false; }

            return FallbackConsent;
        }
    }
}

/*
 * The rules that the jobs rest on, grouped by part.
 */
using System;
using System.IO;
using System.Linq;
using System.Web;
using ElteTo.Episerver.Models;
using ElteTo.Episerver.UI;
using EPiServer.Editor;
using EPiServer.ServiceLocation;
using Xunit;

namespace ElteTo.Episerver.Tests
{
    public class MappingRules
    {
        [Fact]
        public void NamesPatternsAndRemoval()
        {
            // "session" appears under both necessary and misc, and "SESSION" is expected to give
            // misc, so name lookups ignore case. The "^_ga" pattern must also match "_GA_1"
            // regardless of case.
            Site.Settings("COOKIE:CONSENT:NECESSARY", "Session,^_ga", "COOKIE:CONSENT:MISC", "session");
            var mapping = ServiceLocator.Current.GetInstance<ICookieMappingService>();

            Assert.Equal(ElteToCategories.MISC, mapping.FindCategoryForCookie("SESSION"));
            Assert.Null(mapping.FindCategoryForCookie("unknown"));
            Assert.Equal(ElteToCategories.NECESSARY, mapping.FindCategoryForCookie("_GA_1"));

            // These steps fix the removal rules. "^_GA" does not remove the pattern "^_ga", but
            // "^_ga" does. A name already matched through the pattern ("_ga_1") keeps its category
            // after that, while a name never looked up ("_ga_3") gets null. Removing "_Ga_1" then
            // drops that name in any case.
            mapping.RemoveCookie("^_GA");
            Assert.Equal(ElteToCategories.NECESSARY, mapping.FindCategoryForCookie("_ga_2"));
            mapping.RemoveCookie("^_ga");
            Assert.Equal(ElteToCategories.NECESSARY, mapping.FindCategoryForCookie("_ga_1"));
            Assert.Null(mapping.FindCategoryForCookie("_ga_3"));

            mapping.RemoveCookie("_Ga_1");
            Assert.Null(mapping.FindCategoryForCookie("_ga_1"));
        }
    }

    public class ConsentRules
    {
        /// <summary>
        /// Misc is both approved and denied, necessary is denied, and functional is not listed at
        /// all.
        /// </summary>
        const string Mixed = "{\"consents_approved\":[\"cookie_cat_statistic\",\"cookie_cat_misc\"],"
            + "\"consents_denied\":[\"cookie_cat_necessary\",\"cookie_cat_marketing\",\"cookie_cat_misc\"]}";

        [Fact]
        public void CategoriesFollowTheListsElseTheFallback()
        {
            Site.Settings();
            Site.Request(consent: Mixed);
            IVisitorConsentService consent = VisitorConsentService.Current;

            Assert.True(consent.ConsentsToCategory(ElteToCategories.NECESSARY));
            Assert.True(consent.ConsentsToCategory(ElteToCategories.STATISTIC));
            Assert.False(consent.ConsentsToCategory(ElteToCategories.MARKETING));
            Assert.True(consent.ConsentsToCategory(ElteToCategories.MISC));
            Assert.False(consent.ConsentsToCategory(ElteToCategories.FUNCTIONAL));
        }

        [Fact]
        public void NoConsentCookieOrUnmappedNameTakesTheFallback()
        {
            // With fallback true, no consent cookie lets "_fbp" through. Under Mixed, an unmapped
            // name follows the fallback, while denied marketing still refuses "_fbp".
            Site.Settings("COOKIE:FALLBACKCONSENT", "true", "COOKIE:CONSENT:MARKETING", "_fbp");
            Site.Request();

            Assert.True(VisitorConsentService.Current.ConsentsToCookie("_fbp"));
            Site.Request(consent: Mixed);
            Assert.True(VisitorConsentService.Current.ConsentsToCookie("unmapped"));
            Assert.False(VisitorConsentService.Current.ConsentsToCookie("_fbp"));
        }

        [Fact]
        public void WhitelistedPathPrefixAllowsAnyCookie()
        {
            Site.Settings("COOKIE:CONSENT:MARKETING", "_fbp");
            Site.Request("http://localhost/api/orders", Mixed);
            // "/API" must match the path "/api/orders" as a prefix regardless of case, and the
            // entry must still be in effect on the next call.
            VisitorConsentService.Current.UrlPathWhitelist.Add("/API");

            Assert.True(VisitorConsentService.Current.ConsentsToCookie("_fbp"));
        }

        [Fact]
        public void ExemptRolesAllowEverything()
        {
            // Roles come from one comma-separated setting. A Reviewers member is exempt even
            // though Mixed denies marketing. The empty setting checked with an empty role must not
            // count as a match.
            Site.Settings("COOKIE:ALLOW-FOR-ROLES", "WebEditors,Reviewers");
            Site.Request(consent: Mixed, roles: "Reviewers");
            Assert.True(VisitorConsentService.Current.IsUserExempt());
            Assert.True(VisitorConsentService.Current.ConsentsToCategory(ElteToCategories.MARKETING));

            Site.Request(roles: "Visitors");
            Assert.False(VisitorConsentService.Current.IsUserExempt());

            Site.Settings("COOKIE:ALLOW-FOR-ROLES", "");
            Site.Request(roles: "");
            Assert.False(VisitorConsentService.Current.IsUserExempt());
        }
    }

    public class SettingsRules
    {
        [Fact]
        public void TrueInAnyCaseElseFalseAndDefaults()
        {
            // Any casing of "true" reads as true, and every other value, "yes" included, reads as
            // false. When a setting is absent, all flags are false except RegisterConsentScript,
            // which defaults to true.
            Site.Settings("COOKIE:FALLBACKCONSENT", "TRUE", "COOKIE:REMOVEOLD", "True", "COOKIE:FILTER:DISABLE", "yes",
                "COOKIE:EMBED-DASHBOARD", "tRUE", "COOKIE:REGISTER-CONSENT-SCRIPT", "no");
            IVisitorConsentService set = VisitorConsentService.Current;
            Assert.Equal(new[] { true, true, false, true, false },
                new[] { set.FallbackConsent, set.ActivelyRemoveCookies, set.DisableFilter, set.EmbedDashboard, set.RegisterConsentScript });

            Site.Settings();
            IVisitorConsentService absent = VisitorConsentService.Current;
            Assert.Equal(new[] { false, false, false, false, true },
                new[] { absent.FallbackConsent, absent.ActivelyRemoveCookies, absent.DisableFilter, absent.EmbedDashboard, absent.RegisterConsentScript });
        }
    }

    public class CookieFilterRules
    {
        /// <summary>
        /// The request carries the given cookie, and the response already sets "_ga", so each test
        /// can see whether the filter removes the one or expires the other.
        /// </summary>
        static HttpContext RequestSending(string cookie, params string[] roles)
        {
            HttpContext context = Site.Request(roles: roles);
            context.Request.Cookies.Add(new HttpCookie(cookie, "1"));
            context.Response.Cookies.Add(new HttpCookie("_ga", "1"));
            return context;
        }

        [Fact]
        public void RemoveOldAnswersDisallowedRequestCookiesWithExpiredOnes()
        {
            // "_ga" is unmapped, so under the default fallback it is dropped from the response.
            // The request's "_fbp" is refused and answered with an expired cookie, while the
            // necessary "session" is neither expired nor added.
            Site.Settings("COOKIE:REMOVEOLD", "true", "COOKIE:CONSENT:MARKETING", "_fbp", "COOKIE:CONSENT:NECESSARY", "session");
            HttpContext context = RequestSending("_fbp");
            context.Request.Cookies.Add(new HttpCookie("session", "1"));

            Site.EndRequest(context);

            Assert.Equal(new[] { "_fbp" }, context.Response.Cookies.AllKeys);
            Assert.True(context.Response.Cookies["_fbp"].Expires < DateTime.Now);
        }

        /// <summary>
        /// Both cases keep "_ga" and add no expired "_fbp" even though REMOVEOLD is true: disabling
        /// the filter and an exempt role each stop all handling.
        /// </summary>
        [Fact]
        public void DisabledFilterAndExemptUserLeaveTheResponseAlone()
        {
            Site.Settings("COOKIE:FILTER:DISABLE", "true", "COOKIE:REMOVEOLD", "true");
            HttpContext context = RequestSending("_fbp");
            Site.EndRequest(context);
            Assert.Equal(new[] { "_ga" }, context.Response.Cookies.AllKeys);

            Site.Settings("COOKIE:ALLOW-FOR-ROLES", "WebEditors", "COOKIE:REMOVEOLD", "true");
            context = RequestSending("_fbp", "WebEditors");
            Site.EndRequest(context);
            Assert.Equal(new[] { "_ga" }, context.Response.Cookies.AllKeys);
        }

        [Fact]
        public void FailureIsLoggedNotThrown()
        {
            // "^_ga(" has an unclosed group. EndRequest must not throw; the error must be written
            // to standard error, which is swapped for a StringWriter and restored in finally.
            Site.Settings("COOKIE:CONSENT:STATISTIC", "^_ga(");
            HttpContext context = RequestSending("_fbp");
            TextWriter error = Console.Error;
            var log = new StringWriter();
            Console.SetError(log);
            try
            {
                Site.EndRequest(context);
            }
            finally
            {
                Console.SetError(error);
            }

            Assert.Contains("Unable to handle cookie consent", log.ToString());
        }
    }

    public class BannerRules
    {
        [Fact]
        public void NoneInEditModeOrWithTheSettingOff()
        {
            Site.Settings();
            Site.Request();
            // The static edit flag is reset in finally so a failing assertion cannot leave later
            // tests in edit mode.
            PageEditing.PageIsInEditMode = true;
            try
            {
                Assert.Equal("", JobTests.Banner("sv-SE"));
            }
            finally
            {
                PageEditing.PageIsInEditMode = false;
            }

            // Any value other than "true" turns the banner off, so "off" yields no header HTML.
            Site.Settings("COOKIE:REGISTER-CONSENT-SCRIPT", "off");
            Assert.Equal("", JobTests.Banner("sv-SE"));
        }
    }

    public class ConditionalScriptRules
    {
        [Fact]
        public void ListenerWithoutConsentWrittenOnce()
        {
            Site.Settings();
            Site.Request();

            // Without consent, the helper writes a listener that runs the init code when the
            // ElteToConsentGiven event fires and statistic has consent. Two disposals still
            // produce this script only once.
            Assert.Equal("<script>window.addEventListener('ElteToConsentGiven', function (event) { if (ElteTo.getConsentGivenFor('cookie_cat_statistic')) { initMaps();} }, false);</script>",
                JobTests.ConditionalScript(2));
        }
    }

    public class MenuRules
    {
        [Fact]
        public void ExternalDashboardInNewTabForAdministratorsOnly()
        {
            Site.Settings();
            Site.Request(roles: "Administrators");
            // With EMBED-DASHBOARD absent, the item points at the external dashboard and opens in
            // a new tab. IsAvailable reads the user at call time, so the same item turns false
            // after a WebEditors request.
            var item = new ElteToMenuProvider().GetMenuItems().Single();

            Assert.Equal("https://app.elteto.com/", item.Url);
            Assert.Equal("_blank", item.Target);
            Assert.True(item.IsAvailable(null));
            Site.Request(roles: "WebEditors");
            Assert.False(item.IsAvailable(null));
        }
    }
}

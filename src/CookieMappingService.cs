/*
 * Maps cookie names to consent categories. Exact names are stored lowercased in one dictionary.
 * Names starting with ^ are kept as case-insensitive regex patterns in another. The constructor
 * sets up the five category keys and loads comma-separated cookie lists from app settings for
 * each. A lookup checks exact names first, then patterns, and caches a pattern hit as an exact
 * entry so later lookups skip the regex scan.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Text.RegularExpressions;
using ElteTo.Episerver.Models;
using EPiServer.ServiceLocation;

namespace ElteTo.Episerver
{
    [ServiceConfiguration(ServiceType = typeof(ICookieMappingService), Lifecycle = ServiceInstanceScope.Singleton)]
    public class CookieMappingService : ICookieMappingService
    {
        protected Dictionary<string, string> CookieToCategories { get; set; }
        protected Dictionary<string, string> CookieRegexToCategories { get; set; }

        // Request threads share this singleton, so every read and write of the two maps holds it.
        private readonly object mappingLock = new object();

        public virtual List<string> CookieCategories { get; set; }

        protected virtual void RegisterCookiesFromConfiguration(string configname, string categoryname)
        {
            // An absent setting registers nothing for that category; for example, a value of
            // "a, ^b_," registers one exact name and one pattern; names are trimmed and empty ones skipped.
            if (ConfigurationManager.AppSettings[configname] != null)
            {
                foreach (string cookie in ConfigurationManager.AppSettings[configname].Split(',').Select(c => c.Trim()).Where(c => c != ""))
                {
                    RegisterCookieInCategory(cookie, categoryname);
                }
            }
        }

        /// <summary>
        /// With ^_ga registered as cookie_cat_marketing, looking up _GA_XYZ misses the exact map,
        /// matches the pattern, caches _ga_xyz and returns the category; an unknown name returns
        /// null.
        /// </summary>
        public string FindCategoryForCookie(string CookieName)
        {
            lock (mappingLock)
            {
                if (CookieToCategories.ContainsKey(CookieName.ToLower()))
                {
                    return CookieToCategories[CookieName.ToLower()];
                }

                foreach (var kv in CookieRegexToCategories)
                {
                    // The first matching pattern in the dictionary's enumeration wins.
                    if (Regex.IsMatch(CookieName, kv.Key, RegexOptions.IgnoreCase))
                    {
                        CookieToCategories[CookieName.ToLower()] = kv.Value;

                        return kv.Value;
                    }
                }

                return null;
            }
        }

        public void RegisterCookieInCategory(string CookieName, string Category)
        {
            lock (mappingLock)
            {
                // Patterns keep their case as written, since matching ignores case anyway.
                if (CookieName.StartsWith("^"))
                {
                    CookieRegexToCategories[CookieName] = Category;
                }
                else
                {
                    CookieToCategories[CookieName.ToLower()] = Category;
                }
            }
        }

        /// <summary>
        /// Exact names, including cached pattern hits, are removed by lowercased name; a pattern is
        /// removed only by its exact text.
        /// </summary>
        public void RemoveCookie(string Name)
        {
            lock (mappingLock)
            {
                if (CookieToCategories.ContainsKey(Name.ToLower()))
                {
                    CookieToCategories.Remove(Name.ToLower());
                }
                else if (CookieRegexToCategories.ContainsKey(Name))
                {
                    CookieRegexToCategories.Remove(Name);
                }
            }
        }

        public CookieMappingService()
        {
            CookieToCategories = new Dictionary<string, string>();
            CookieRegexToCategories = new Dictionary<string, string>();
            CookieCategories = new List<string>();

            CookieCategories.Add(ElteToCategories.NECESSARY);
            CookieCategories.Add(ElteToCategories.FUNCTIONAL);
            CookieCategories.Add(ElteToCategories.MARKETING);
            CookieCategories.Add(ElteToCategories.STATISTIC);
            CookieCategories.Add(ElteToCategories.MISC);

            // Later registrations overwrite earlier ones, so a name listed under both NECESSARY
            // and MISC ends up in cookie_cat_misc.
            RegisterCookiesFromConfiguration("COOKIE:CONSENT:NECESSARY", ElteToCategories.NECESSARY);
            RegisterCookiesFromConfiguration("COOKIE:CONSENT:FUNCTIONAL", ElteToCategories.FUNCTIONAL);
            RegisterCookiesFromConfiguration("COOKIE:CONSENT:MARKETING", ElteToCategories.MARKETING);
            RegisterCookiesFromConfiguration("COOKIE:CONSENT:STATISTIC", ElteToCategories.STATISTIC);
            RegisterCookiesFromConfiguration("COOKIE:CONSENT:MISC", ElteToCategories.MISC);
        }
    }
}

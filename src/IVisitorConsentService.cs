/*
 * Contract for the consent service: configuration flags read across the module, plus checks on
 * whether the current visitor consents to a category or cookie, or is exempt.
 */
using System.Collections.Generic;

namespace ElteTo.Episerver
{
    public interface IVisitorConsentService
    {
        bool ActivelyRemoveCookies { get; set; }

        bool DisableFilter { get; set; }

        bool EmbedDashboard { get; set; }

        bool FallbackConsent { get; set; }

        bool RegisterConsentScript { get; set; }

        string AllowCookiesForRoles { get; set; }

        List<string> UrlPathWhitelist { get; set; }


        bool IsUserExempt();

        bool ConsentsToCategory(string Category);

        bool ConsentsToCookie(string CookieName);
    }
}

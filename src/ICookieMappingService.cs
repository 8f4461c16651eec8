/*
 * Contract for mapping cookie names to consent category keys and listing the known categories.
 */
using System.Collections.Generic;

namespace ElteTo.Episerver
{
    public interface ICookieMappingService
    {
        List<string> CookieCategories { get; set; }
        string FindCategoryForCookie(string CookieName);
        void RegisterCookieInCategory(string CookieName, string Category);
        void RemoveCookie(string Name);
    }
}

/*
 * Adds the consent banner script tag to the page header whenever the CMS collects client
 * resources, but not in edit mode and not when the consent service's RegisterConsentScript setting
 * is off. The tag carries the current UI culture as an upper-case two-letter language code.
 */
using EPiServer.Editor;
using EPiServer.Framework;
using EPiServer.Framework.Web.Resources;
using EPiServer.ServiceLocation;
using EPiServer.Shell;
using System;
using System.Globalization;
using System.Threading;
using System.Web;

namespace ElteTo.Episerver
{
    [ClientResourceRegistrator]
    public class ConsentBoxScriptRegister : IClientResourceRegistrator
    {
        public void RegisterResources(IRequiredClientResourceList requiredResources)
        {
            // For example, a UI culture of sv-SE gives data-culture="SV".
            CultureInfo ci = Thread.CurrentThread.CurrentUICulture;
            IVisitorConsentService cs = VisitorConsentService.Current;
            if (!PageEditing.PageIsInEditMode && cs.RegisterConsentScript)
            {
                requiredResources.RequireHtmlInline($"<script id=\"CookieConsent\" src=\"https://policy.app.elteto.com/uc.js\" data-culture=\"{ci.TwoLetterISOLanguageName.ToUpper()}\" type=\"text/javascript\"></script>")
                 .AtHeader();
            }
        }
    }
}

/*
 * Adds one top-menu entry for the consent service. When EmbedDashboard is on, the entry opens a
 * view inside the CMS shell through a module resource path. Otherwise it opens the external
 * dashboard in a new browser tab. Both variants use the same menu path and sort index.
 */
using EPiServer.Security;
using EPiServer.Shell;
using EPiServer.Shell.Navigation;
using EPiServer.ServiceLocation;
using System.Collections.Generic;
using System.Web.Routing;
using EPiServer.Web.Routing;

namespace ElteTo.Episerver.UI
{
    [MenuProvider]
    public class ElteToMenuProvider : IMenuProvider
    {
        public Injected<IVisitorConsentService> _consentService { get; set; }
        public IEnumerable<MenuItem> GetMenuItems()
        {
            if (_consentService.Service.EmbedDashboard)
            {
                return new MenuItem[]
                {
                     new UrlMenuItem("ElteTo", "/global/cms/ElteTo", Paths.ToResource("ElteTo", "ElteTo"))
                     {
                         SortIndex = 1030,
                         IsAvailable = (RequestContext request) => { return PrincipalInfo.HasAdminAccess; }
                     }
                };
            }
            else
            {
                return new MenuItem[]
                {
                    new UrlMenuItem("ElteTo", "/global/cms/ElteTo","https://app.elteto.com/")
                    {
                        SortIndex = 1030,
                        IsAvailable = (RequestContext request) => { return PrincipalInfo.HasAdminAccess; },
                        Target ="_blank"
                    }
                };

            }


        }
    }
}

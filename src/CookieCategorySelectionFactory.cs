/*
 * Supplies the dropdown options for picking a cookie category in the visitor group criterion
 * editor. There is one item per category held by the mapping service; its value is the category
 * key and its label is a localized string.
 */
using EPiServer.Framework.Localization;
using EPiServer.ServiceLocation;
using EPiServer.Personalization.VisitorGroups;
using System.Collections.Generic;
using System.Web.Mvc;
using System;
using System.Linq;

namespace ElteTo.Episerver
{
    public class CookieCategorySelectionFactory : EPiServer.Personalization.VisitorGroups.ISelectionFactory
    {
        readonly ICookieMappingService cookieMappingService;

        public IEnumerable<SelectListItem> GetSelectListItems(Type propertyType)
        {
            // For key cookie_cat_marketing the label is looked up at
            // /cookieconsent/categories/cookie_cat_marketing, and the key itself is shown when no
            // translation exists.
            return cookieMappingService.CookieCategories.Select(cc => new SelectListItem()
            {
                Value = cc,
                Text = LocalizationService.Current.GetString("/cookieconsent/categories/" + cc, cc)
            });
        }

        public CookieCategorySelectionFactory()
        {
            cookieMappingService = ServiceLocator.Current.GetInstance<ICookieMappingService>();
        }
    }
}

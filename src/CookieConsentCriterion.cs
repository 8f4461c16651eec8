/*
 * Defines a visitor group criterion that matches visitors by their consent to one cookie category.
 * With ConsentStatus Consent it matches when the consent service reports consent for the selected
 * category. With NoConsent it matches the opposite.
 */
using System.Security.Principal;
using System.Web;
using EPiServer.Personalization.VisitorGroups;

namespace ElteTo.Episerver
{
    [VisitorGroupCriterion(
        DisplayName = "Cookie Consent",
        Description = "Personalize based on which cookie categories the visitor have given their consent to",
        Category = "Site Criteria")]
    public class CookieConsentCriterion : CriterionBase<CookieConsentCriterionModel>
    {

        public override bool IsMatch(IPrincipal principal, HttpContextBase httpContext)
        {
            if (Model.ConsentStatus == ConsentStatus.Consent)
            {
                return VisitorConsentService.Current.ConsentsToCategory(Model.SelectedCategory);
            }
            else
            {
                // A visitor with no consent cookie matches NoConsent only when FallbackConsent is
                // false, because the service returns the fallback in that case.
                return !VisitorConsentService.Current.ConsentsToCategory(Model.SelectedCategory);
            }
        }
    }
}

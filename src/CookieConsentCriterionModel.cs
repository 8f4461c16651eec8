/*
 * Holds the two editor settings of the cookie consent criterion: whether to match consent or its
 * absence, and for which category. Both are required and shown as Dojo selects, and the category
 * options come from CookieCategorySelectionFactory.
 */
using System.ComponentModel.DataAnnotations;
using EPiServer.Personalization.VisitorGroups;
using EPiServer.Security;
using Newtonsoft.Json;
using EPiServer.Web.Mvc.VisitorGroups;

namespace ElteTo.Episerver
{
    /// <summary>
    /// Consent is the enum's zero value, so an unset status matches consenting visitors.
    /// </summary>
    public enum ConsentStatus
    {
        Consent,
        NoConsent
    }

    public class CookieConsentCriterionModel : CriterionModelBase
    {

        [Required]
        [DojoWidget(
            SelectionFactoryType = typeof(EnumSelectionFactory),
            LabelTranslationKey = "/cookieconsent/criteria/consentstatus",
            AdditionalOptions = "{ selectOnClick: true }")]
        public ConsentStatus ConsentStatus { get; set; }

        [Required]
        [DojoWidget(
            SelectionFactoryType = typeof(CookieCategorySelectionFactory),
            LabelTranslationKey = "/cookieconsent/criteria/for",
            AdditionalOptions = "{ selectOnClick: true }")]
        public string SelectedCategory { get; set; }

        /// <summary>
        /// Both properties are an enum and an immutable string, so a shallow copy cannot share
        /// edits between copies.
        /// </summary>
        public override ICriterionModel Copy()
        {
            return ShallowCopy();
        }
    }
}

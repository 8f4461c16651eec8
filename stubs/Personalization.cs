/*
 * Stand-in for the CMS: the visitor group criterion API and the editor attributes that the add-on
 * uses. The host sets a criterion's Model and calls IsMatch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using System.Web;
using System.Web.Mvc;

namespace EPiServer.Personalization.VisitorGroups
{
    public interface ISelectionFactory
    {
        IEnumerable<SelectListItem> GetSelectListItems(Type propertyType);
    }

    /// <summary>One option per name of the enum.</summary>
    public class EnumSelectionFactory : ISelectionFactory
    {
        public IEnumerable<SelectListItem> GetSelectListItems(Type propertyType)
        {
            return Enum.GetNames(propertyType).Select(n => new SelectListItem { Value = n, Text = n });
        }
    }

    public interface ICriterionModel
    {
        ICriterionModel Copy();
    }

    public abstract class CriterionModelBase : ICriterionModel
    {
        public abstract ICriterionModel Copy();

        protected ICriterionModel ShallowCopy()
        {
            return (ICriterionModel)MemberwiseClone();
        }
    }

    public abstract class CriterionBase<T> where T : class, ICriterionModel, new()
    {
        public T Model { get; set; }

        public abstract bool IsMatch(IPrincipal principal, HttpContextBase httpContext);
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class VisitorGroupCriterionAttribute : Attribute
    {
        public string DisplayName { get; set; }

        public string Description { get; set; }

        public string Category { get; set; }
    }
}

namespace EPiServer.Web.Mvc.VisitorGroups
{
    [AttributeUsage(AttributeTargets.Property)]
    public class DojoWidgetAttribute : Attribute
    {
        public Type SelectionFactoryType { get; set; }

        public string LabelTranslationKey { get; set; }

        public string AdditionalOptions { get; set; }
    }
}

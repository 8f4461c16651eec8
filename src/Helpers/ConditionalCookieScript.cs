/*
 * Lets a view run a script's init call only with consent for one cookie category, through a using
 * block created by the HtmlHelper extension. Consent is checked once at construction. Disposal
 * writes one script tag to the view's writer. If consent was already given, the tag calls the init
 * function directly. Otherwise it adds a listener that calls the function when a consent event
 * reports consent for that category.
 */
using System;
using System.IO;
using System.Web;
using System.Web.Mvc;
using System.Web.WebPages;

namespace ElteTo.Episerver.Helpers
{
    public class ConditionalCookieScript : IDisposable
    {
        private bool _disposed;
        string _cookieCategory;
        string _initFunction;
        private readonly ViewContext _viewContext;
        private readonly TextWriter _writer;

        bool _alreadyConsent;
        public ConditionalCookieScript(ViewContext viewContext, string cookieCategory, string initFunction)
        {

            if (VisitorConsentService.Current.ConsentsToCategory(cookieCategory))
            {
                _alreadyConsent = true;
            }
            if (viewContext == null)
            {
                throw new ArgumentNullException("viewContext");
            }
            _cookieCategory = cookieCategory;
            _initFunction = initFunction;
            _viewContext = viewContext;
            _writer = viewContext.Writer;
            Begin();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        public void Begin()
        {
        }
        void End()
        {
            if (_alreadyConsent)
            {
                // The init text is inserted as raw script, so "initMaps()" becomes
                // <script>initMaps();</script>.
                _writer.Write($"<script>{_initFunction};</script>");
            }
            else
            {
                // The category lands inside single quotes and the init text runs as written, so
                // both must be valid at those positions.
                _writer.Write($"<script>window.addEventListener('ElteToConsentGiven', function (event) {{ if (ElteTo.getConsentGivenFor('{_cookieCategory}')) {{ {_initFunction};}} }}, false);</script>");
            }
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                // The flag is set before writing, so a second Dispose writes nothing.
                _disposed = true;
                End();
                if (_viewContext != null)
                {
                    _viewContext.OutputClientValidation();
                }
            }
        }
    }

    public static class HtmlHelperExtensions
    {
        public static ConditionalCookieScript CreateConditionalCookieScript(this HtmlHelper htmlHelper,string cookieCategory,string initFunction)
        {
            return new ConditionalCookieScript(htmlHelper.ViewContext, cookieCategory, initFunction);
        }
    }
}

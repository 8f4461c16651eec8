/*
 * Renders the default Index view without a model.
 */
using System;
using System.Web.Mvc;
using EPiServer.PlugIn;

namespace ElteTo.Episerver.UI
{
    public class ElteToController : Controller
    {
        public ActionResult Index()
        {
            return View();
        }
    }
}

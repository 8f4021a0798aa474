/*
 * Runs once at startup: adds HandleErrorAttribute for all controllers, ignores .axd requests, maps
 * controller/action/id defaulting to Home/Index, and copies HostURL and DBConnection from
 * appSettings into GlobalVars statics.
 */
using System.Configuration;
using System.Web.Mvc;
using System.Web.Routing;
using Fab2ApprovalSystem.Misc;

namespace Fab2ApprovalSystem
{
    public class MvcApplication : System.Web.HttpApplication
    {
        protected void Application_Start()
        {
            GlobalFilters.Filters.Add(new HandleErrorAttribute());

            RouteTable.Routes.IgnoreRoute("{resource}.axd/{*pathInfo}");
            RouteTable.Routes.MapRoute("Default", "{controller}/{action}/{id}",
                new { controller = "Home", action = "Index", id = UrlParameter.Optional });

            GlobalVars.hostURL = ConfigurationManager.AppSettings["HostURL"];
            GlobalVars.DBConnection = ConfigurationManager.AppSettings["DBConnection"];
        }
    }
}

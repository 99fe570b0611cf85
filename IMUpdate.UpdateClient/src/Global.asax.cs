using IMUpdate.UpdateClient.Formatters;
using System.Web;
using System.Web.Http;
using System.Web.Mvc;
using System.Web.Routing;

namespace IMUpdate.UpdateClient
{
    public class MvcApplication : HttpApplication
    {
        /// <summary>
        /// Routes api/{controller}/{action} to the Web API controllers and {controller}/{action}
        /// to the pages, Environment/Index being the start page.
        /// </summary>
        protected void Application_Start()
        {
            // Web API reads and writes JSON with Newtonsoft.Json 13, which knows the models'
            // converters.
            GlobalConfiguration.Configuration.Formatters.Insert(0, new NewtonsoftJsonMediaTypeFormatter());

            RouteTable.Routes.MapHttpRoute("DefaultApi", "api/{controller}/{action}");
            RouteTable.Routes.MapRoute("Default", "{controller}/{action}", new { controller = "Environment", action = "Index" });
        }
    }
}

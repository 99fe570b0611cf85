/*
 * Relays update checks and Windows service operations to a remote service whose address each
 * request supplies as a separate parameter. IsAlive probes that address directly through an
 * ApiConnectionManager and reports true or false as a one-item collection. Every other action
 * passes its request body and its own action name to one of two base-class helpers: PostSearch for
 * the path and web application lookups, or PostToService with a type argument for the database,
 * account and service operations. Each action wraps that call in a try block that turns any
 * exception into a Response_Exception with "Internal Server Error" and "500".
 */
using VALRITO.Libraries.Service;
using VALRITO.Models.Generic.Api.Collection_Json;
using VALRITO.Models.Update;
using System;
using System.Net.Http;
using System.Web.Http;

namespace IMUpdate.UpdateClient.ApiControllers
{
    public class UpdateServiceController : BaseApiController
    {
        /// <summary>
        /// Returns true if service is alive
        /// </summary>
        /// <returns></returns>
        [HttpGet]
        [ActionName("IsAlive")]
        public HttpResponseMessage IsAlive(string address)
        {
            // The collection is created before the try so both the early success return and the
            // fallback after the catch fill the same object.
            var collection = new Collection();

            // Any failure while building the connection or probing it lands in the empty catch and
            // falls through to the false result below.
            try
            {
                // A new connection manager is built on every call from the caller-supplied
                // address; nothing here is kept between requests.
                var client = new VALRITO.Libraries.Api.ApiConnectionManager(address, "00000000-0000-0000-0000-000000000000");

                // Only a true result returns early; a false result skips this block and reaches
                // the same fallback as an exception does.
                if (client.IsAlive())
                {
                    // The answer travels as the Data of a single Item, so callers read the first
                    // item's Data rather than a bare boolean.
                    collection.Items = new System.Collections.Generic.List<Item>
                    {
                        new Item
                        {
                            Data = true
                        }
                    };

                    return Response_Ok(Request, collection);
                }
            }
            catch
            {
                // do nothing just return false
            }

            // Reached when IsAlive returned false or threw. Both cases go through Response_Ok, not
            // Response_Exception, so they produce identical responses.
            collection.Items = new System.Collections.Generic.List<Item>
                    {
                        new Item
                        {
                            Data = false
                        }
                    };

            return Response_Ok(Request, collection);
        }

        /// <summary>
        /// Checks to see if file exists/is valid
        /// </summary>
        /// <param name="application"></param>
        /// <param name="address"></param>
        /// <returns></returns>
        [HttpPost]
        [ActionName("WebApplicationSearchSite")]
        public HttpResponseMessage WebApplicationSearchSite([FromBody]VALRITO.Models.Update.Types.WebApplication application, string address)
        {
            try
            {
                // The action name string and the ActionName attribute are separate literals with
                // the same text, so renaming one leaves the other unchanged.
                return PostSearch(address, "WebApplicationSearchSite", application);
            }
            catch (Exception ex)
            {
                // Every exception type gets the same Response_Exception with a fixed message and
                // code "500"; the exception object itself is also passed along.
                return Response_Exception(Request, ex, "Internal Server Error", "500");
            }
        }

        /// <summary>
        /// Checks to see if file exists/is valid
        /// </summary>
        /// <param name="application"></param>
        /// <param name="address"></param>
        /// <returns></returns>
        [HttpPost]
        [ActionName("WebApplicationSearchVirtualPath")]
        public HttpResponseMessage WebApplicationSearchVirtualPath([FromBody]VALRITO.Models.Update.Types.WebApplication application, string address)
        {
            try
            {
                // Same pattern as WebApplicationSearchSite with a different action name; the same
                // WebApplication body is passed straight through.
                return PostSearch(address, "WebApplicationSearchVirtualPath", application);
            }
            catch (Exception ex)
            {
                return Response_Exception(Request, ex, "Internal Server Error", "500");
            }
        }

        /// <summary>
        /// Checks to see if file exists/is valid
        /// </summary>
        /// <param name="application"></param>
        /// <param name="address"></param>
        /// <returns></returns>
        [HttpPost]
        [ActionName("WebApplicationSearchApplicationPool")]
        public HttpResponseMessage WebApplicationSearchApplicationPool([FromBody]VALRITO.Models.Update.Types.WebApplication application, string address)
        {
            try
            {
                // Third web application lookup; only the action name differs, so one body shape
                // serves all three searches.
                return PostSearch(address, "WebApplicationSearchApplicationPool", application);
            }
            catch (Exception ex)
            {
                return Response_Exception(Request, ex, "Internal Server Error", "500");
            }
        }

        /// <summary>
        /// Checks to see if file exists/is valid
        /// </summary>
        /// <param name="serverPath"></param>
        /// <param name="address"></param>
        /// <returns></returns>
        [HttpPost]
        [ActionName("ServerPath")]
        public HttpResponseMessage ServerPath([FromBody]VALRITO.Models.Update.ServerPath serverPath, string address)
        {
            try
            {
                // ServerPath also goes through PostSearch, like the web application lookups, but
                // takes a ServerPath body instead of a WebApplication.
                return PostSearch(address, "ServerPath", serverPath);
            }
            catch (Exception ex)
            {
                return Response_Exception(Request, ex, "Internal Server Error", "500");
            }
        }

        /// <summary>
        /// Tests a database connection
        /// </summary>
        /// <param name="database"></param>
        /// <param name="address"></param>
        /// <returns></returns>
        [HttpPost]
        [ActionName("DatabaseTestConnection")]
        public HttpResponseMessage DatabaseTestConnection([FromBody]VALRITO.Models.Update.Types.Database database, string address)
        {
            try
            {
                // Unlike the search actions, this calls PostToService with bool as its type
                // argument, the form this controller uses for yes or no checks.
                return PostToService<bool>(address, "DatabaseTestConnection", database);
            }
            catch (Exception ex)
            {
                return Response_Exception(Request, ex, "Internal Server Error", "500");
            }
        }

        /// <summary>
        /// Gets database default data path
        /// </summary>
        /// <param name="database"></param>
        /// <param name="address"></param>
        /// <returns></returns>
        [HttpPost]
        [ActionName("DatabaseDefaultDataPath")]
        public HttpResponseMessage DatabaseDefaultDataPath([FromBody]VALRITO.Models.Update.Types.Database database, string address)
        {
            try
            {
                // Here the type argument is string, because the result is a path value rather than
                // a flag.
                return PostToService<string>(address, "DatabaseDefaultDataPath", database);
            }
            catch (Exception ex)
            {
                return Response_Exception(Request, ex, "Internal Server Error", "500");
            }
        }

        /// <summary>
        /// Gets database default log path
        /// </summary>
        /// <param name="database"></param>
        /// <param name="address"></param>
        /// <returns></returns>
        [HttpPost]
        [ActionName("DatabaseDefaultLogPath")]
        public HttpResponseMessage DatabaseDefaultLogPath([FromBody]VALRITO.Models.Update.Types.Database database, string address)
        {
            try
            {
                // Mirrors DatabaseDefaultDataPath under the log path action name, with the same
                // Database body and string type argument.
                return PostToService<string>(address, "DatabaseDefaultLogPath", database);
            }
            catch (Exception ex)
            {
                return Response_Exception(Request, ex, "Internal Server Error", "500");
            }
        }

        /// <summary>
        /// Tests account
        /// </summary>
        /// <param name="account"></param>
        /// <param name="address"></param>
        /// <returns></returns>
        [HttpPost]
        [ActionName("TestAccount")]
        public HttpResponseMessage TestAccount([FromBody]VALRITO.Models.Update.Account account, string address)
        {
            try
            {
                // Logged before the call is made, so this entry is written even when the call then
                // throws. TestAccount is the only action here that writes to Log.
                Log.LogDebug("Start Test Account");

                // Takes an Account body, unlike the other actions, which take a Database,
                // WindowsService, ServerPath or WebApplication.
                return PostToService<bool>(address, "TestAccount", account);
            }
            catch (Exception ex)
            {
                // The exception is logged and still returned through Response_Exception, so the
                // caller gets the same 500 response as from the other actions.
                Log.LogError("Start Test Account failed", ex);

                return Response_Exception(Request, ex, "Internal Server Error", "500");
            }
        }

        /// <summary>
        /// Determine if the database exists
        /// </summary>
        /// <param name="database"></param>
        /// <param name="address"></param>
        /// <returns></returns>
        [HttpPost]
        [ActionName("DatabaseExists")]
        public HttpResponseMessage DatabaseExists([FromBody]VALRITO.Models.Update.Types.Database database, string address)
        {
            try
            {
                // A bool-typed check on the same Database body used by the connection test and the
                // two path actions.
                return PostToService<bool>(address, "DatabaseExists", database);
            }
            catch (Exception ex)
            {
                return Response_Exception(Request, ex, "Internal Server Error", "500");
            }
        }

        /// <summary>
        /// Determine if the database path exists
        /// </summary>
        /// <param name="database"></param>
        /// <param name="address"></param>
        /// <returns></returns>
        [HttpPost]
        [ActionName("DatabaseDefaultPathExists")]
        public HttpResponseMessage DatabaseDefaultPathExists([FromBody]VALRITO.Models.Update.Types.Database database, string address)
        {
            try
            {
                // Same Database body again, so one object can drive all five database actions.
                return PostToService<bool>(address, "DatabaseDefaultPathExists", database);
            }
            catch (Exception ex)
            {
                return Response_Exception(Request, ex, "Internal Server Error", "500");
            }
        }

        /// <summary>
        /// Checks to see if file exists/is valid
        /// </summary>
        /// <param name="serverPath"></param>
        /// <param name="address"></param>
        /// <returns></returns>
        [HttpPost]
        [ActionName("SqlServerPath")]
        public HttpResponseMessage SqlServerPath([FromBody]VALRITO.Models.Update.ServerPath serverPath, string address)
        {
            try
            {
                // Takes the same ServerPath body as the ServerPath action and passes it to
                // PostSearch under its own action name.
                return PostSearch(address, "SqlServerPath", serverPath);
            }
            catch (Exception ex)
            {
                return Response_Exception(Request, ex, "Internal Server Error", "500");
            }
        }
        /// <summary>
        /// Checks to service can be connected to
        /// </summary>
        /// <param name="service"></param>
        /// <param name="address"></param>
        /// <returns></returns>
        [HttpPost]
        [ActionName("ServiceServerConnection")]
        public HttpResponseMessage ServiceServerConnection([FromBody]VALRITO.Models.Update.Types.WindowsService service, string address)
        {
            try
            {
                // First of the WindowsService actions; all seven pass the same body type and
                // differ only in action name and type argument.
                return PostToService<bool>(address, "ServiceServerConnection", service);
            }
            catch (Exception ex)
            {
                return Response_Exception(Request, ex, "Internal Server Error", "500");
            }
        }

        /// <summary>
        /// Checks to service path is valid
        /// </summary>
        /// <param name="service"></param>
        /// <returns></returns>
        [HttpPost]
        [ActionName("ServicePathAvailable")]
        public HttpResponseMessage ServicePathAvailable([FromBody]VALRITO.Models.Update.Types.WindowsService service, string address)
        {
            try
            {
                // The WindowsService comes from the request body, while address, a simple type
                // with no attribute, is bound from the URI by Web API's default rules.
                return PostToService<bool>(address, "ServicePathAvailable", service);
            }
            catch (Exception ex)
            {
                return Response_Exception(Request, ex, "Internal Server Error", "500");
            }
        }

        /// <summary>
        /// Determine if service exists
        /// </summary>
        /// <param name="service"></param>
        /// <returns></returns>
        [HttpPost]
        [ActionName("ServiceExists")]
        public HttpResponseMessage ServiceExists([FromBody]VALRITO.Models.Update.Types.WindowsService service, string address)
        {
            try
            {
                return PostToService<bool>(address, "ServiceExists", service);
            }
            catch (Exception ex)
            {
                return Response_Exception(Request, ex, "Internal Server Error", "500");
            }
        }

        /// <summary>
        /// Determine service status
        /// </summary>
        /// <param name="service"></param>
        /// <returns></returns>
        [HttpPost]
        [ActionName("ServiceStatus")]
        public HttpResponseMessage ServiceStatus([FromBody]VALRITO.Models.Update.Types.WindowsService service, string address)
        {
            try
            {
                // The type argument is ServiceControllerStatus, the standard enum for a Windows
                // service state such as Running or Stopped, rather than a bool.
                return PostToService<System.ServiceProcess.ServiceControllerStatus>(address, "ServiceStatus", service);
            }
            catch (Exception ex)
            {
                return Response_Exception(Request, ex, "Internal Server Error", "500");
            }
        }

        /// <summary>
        /// Start a service
        /// </summary>
        /// <param name="service"></param>
        /// <returns></returns>
        [HttpPost]
        [ActionName("ServiceStart")]
        public HttpResponseMessage ServiceStart([FromBody]VALRITO.Models.Update.Types.WindowsService service, string address)
        {
            try
            {
                // ServiceStart and ServiceStop both use RequestStatus as the type argument instead
                // of a bool.
                return PostToService<VALRITO.Models.Update.Artifacts.RequestStatus>(address, "ServiceStart", service);
            }
            catch (Exception ex)
            {
                return Response_Exception(Request, ex, "Internal Server Error", "500");
            }
        }

        /// <summary>
        /// Stops a service
        /// </summary>
        /// <param name="service"></param>
        /// <returns></returns>
        [HttpPost]
        [ActionName("ServiceStop")]
        public HttpResponseMessage ServiceStop([FromBody]VALRITO.Models.Update.Types.WindowsService service, string address)
        {
            try
            {
                // Identical to ServiceStart apart from the action name.
                return PostToService<VALRITO.Models.Update.Artifacts.RequestStatus>(address, "ServiceStop", service);
            }
            catch (Exception ex)
            {
                return Response_Exception(Request, ex, "Internal Server Error", "500");
            }
        }

        /// <summary>
        /// Updates service account
        /// </summary>
        /// <param name="service"></param>
        /// <returns></returns>
        [HttpPost]
        [ActionName("ServiceAccount")]
        public HttpResponseMessage ServiceAccount([FromBody]VALRITO.Models.Update.Types.WindowsService service, string address)
        {
            try
            {
                // The last WindowsService action, passed with bool as the type argument like
                // ServiceExists.
                return PostToService<bool>(address, "ServiceAccount", service);
            }
            catch (Exception ex)
            {
                return Response_Exception(Request, ex, "Internal Server Error", "500");
            }
        }
    }
}

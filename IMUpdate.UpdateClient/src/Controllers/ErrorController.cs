using System.Web;
using System.Web.Mvc;

namespace IMUpdate.UpdateClient.Controllers
{
    /// <summary>
    /// Shows the error that another page redirected with.
    /// </summary>
    public class ErrorController : Controller
    {
        public ActionResult Index(string errorCode, string message, string helpText)
        {
            ViewBag.ErrorCode = errorCode;
            ViewBag.Message = message;
            // The redirecting pages encode the help text once more than the query string does.
            ViewBag.HelpText = HttpUtility.UrlDecode(helpText);

            return View();
        }
    }
}

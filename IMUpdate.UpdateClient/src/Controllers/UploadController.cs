using System.Web.Mvc;

namespace IMUpdate.UpdateClient.Controllers
{
    /// <summary>
    /// The page that asks for the installation files to be uploaded.
    /// </summary>
    public class UploadController : Controller
    {
        public ActionResult Index(string message)
        {
            ViewBag.Message = message;

            return View();
        }
    }
}

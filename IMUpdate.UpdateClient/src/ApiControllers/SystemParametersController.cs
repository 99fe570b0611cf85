using IMUpdate.UpdateClient.Models;
using VALRITO.Libraries.Service;
using System.Net.Http;
using System.Web.Http;

namespace IMUpdate.UpdateClient.ApiControllers
{
    /// <summary>
    /// Controller class for all System Parameters/Application specific tasks
    /// </summary>
    public class SystemParametersController : BaseApiController
    {
    }
}

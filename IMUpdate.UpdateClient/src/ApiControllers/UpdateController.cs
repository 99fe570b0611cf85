/*
 * Web API controller deriving from BaseApiController that declares no members of its own, adding
 * nothing beyond that base class.
 */
using System.Net.Http;
using System.Web.Http;
using VALRITO.Libraries.Service;
using VALRITO.Models.Generic.Api.Collection_Json;
using IMUpdate.UpdateClient.Models;
using IMUpdate.UpdateClient.Models.ViewModels;
using VALRITO.Models.Generic;

namespace IMUpdate.UpdateClient.ApiControllers
{
    public class UpdateController : BaseApiController
    {
    }
}

/*
 * Declares three GET operations, each answering a JSON ApiCollection. Under
 * NewtonsoftJsonBehavior, their WebGet attribute keeps the standard query-string request
 * formatter, while their replies still go through the Newtonsoft reply formatter.
 */
namespace IM.Libraries.Contracts.ServiceContracts
{
    using System.ServiceModel;
    using System.ServiceModel.Web;
    using VALRITO.Models.Generic.Api.Collection_Json;

    /// <summary>
    /// The operations that every service API answers.
    /// </summary>
    [ServiceContract]
    public interface IBaseContract
    {
        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        ApiCollection IsAlive();

        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        ApiCollection Information();

        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        ApiCollection DiagnosticsDownload();
    }
}

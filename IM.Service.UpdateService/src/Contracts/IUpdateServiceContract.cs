/*
 * Declares the HTTP operations of the update service as a WCF service contract that also inherits
 * the members of IBaseContract. Each operation takes one model object and answers with an
 * ApiCollection, so callers handle one response shape for accounts, uploads, artifacts, databases,
 * Windows services, system parameters, log agent sources and web applications. Only FindSqlPackage
 * is a GET and only DatabaseUpdate is a PUT; every other operation is a POST whose JSON body is
 * the parameter object. No UriTemplate is set anywhere, so each operation's address is its method
 * name. No ResponseFormat is set on the WebInvoke operations, so their reply format comes from the
 * endpoint's defaults.
 */
using IM.Libraries.Contracts.ServiceContracts;
using VALRITO.Models.Generic.Api.Collection_Json;
using VALRITO.Models.Update.Upload;
using System.ServiceModel;
using System.ServiceModel.Web;
using VALRITO.Models.Update.IM.Config;
using VALRITO.Models.Update.Types;
using VALRITO.Models.Update;
using VALRITO.Models.Generic.Artifacts;

namespace IM.Service.UpdateService.Contracts
{
    /// <summary>
    /// The inteface for the update service
    /// </summary>
    [ServiceContract]
    public interface IUpdateServiceContract : IBaseContract
    {
        #region Account
        /// <summary>
        /// Takes the Account as the POST body; with the default bare body style, the JSON is the
        /// Account object itself and is not wrapped in a property named after the parameter, and
        /// the same holds for every POST here.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json)]
        ApiCollection TestAccount(Account account);
        #endregion

        #region Uploading
        /// <summary>
        /// The only GET: with no UriTemplate, the server argument is read from the query string, as
        /// in FindSqlPackage?server=name, and the reply is set to JSON, unlike the POST operations.
        /// </summary>
        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        ApiCollection FindSqlPackage(string server);

        /// <summary>
        /// Receives the zip content as a serialized ZipFile model in the JSON body rather than as a
        /// Stream parameter.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json)]
        ApiCollection Upload(ZipFile zipFile);

        #endregion

        #region ServicePath
        /// <summary>
        /// Shares the ServerPath input type with SqlServerPath in the BizTalk region, but the two
        /// are separate operations with separate addresses.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json)]
        ApiCollection ServerPath(ServerPath serverPath);
        #endregion

        #region Artifacts

        /// <summary>
        /// Is a POST even though its name says Get, which lets the Artifact object travel in the
        /// JSON body; a GET would need its values in the query string.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json)]
        ApiCollection ArtifactInformationGet(Artifact artifact);

        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json)]
        ApiCollection DiagnosticsDownloadGet(Artifact artifact);
        #endregion

        #region Database

        /// <summary>
        /// From here to DatabaseCreate, every operation except DatabaseUpload takes the same
        /// Database body, so one client-side Database object can be sent to each of these checks
        /// and actions.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json)]
        ApiCollection DatabaseAllInformations(Database database);

        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json)]
        ApiCollection DatabaseTestConnection(Database database);

        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json)]
        ApiCollection DatabaseDefaultDataPath(Database database);

        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json)]
        ApiCollection DatabaseDefaultLogPath(Database database);

        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json)]
        ApiCollection DatabaseDefaultPathExists(Database database);

        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json)]
        ApiCollection DatabaseExists(Database database);

        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json)]
        ApiCollection DatabaseCheckRequirements(Database database);

        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json)]
        ApiCollection DatabaseSetLinkedServerLocalhost(Database database);

        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json)]
        ApiCollection DatabaseServerVersion(Database database);

        /// <summary>
        /// The one database operation whose body is a DacPacFile rather than a Database.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json)]
        ApiCollection DatabaseUpload(DacPacFile dacPacFile);

        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json)]
        ApiCollection DatabaseCreate(Database database);

        /// <summary>
        /// The only PUT in the contract; a client that posts to this address gets a
        /// method-not-allowed reply instead of reaching the operation.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "PUT", RequestFormat = WebMessageFormat.Json)]
        ApiCollection DatabaseUpdate(Database database);

        #endregion

        #region DatabaseBizTalk
        /// <summary>
        /// BizTalk variants of requirement checking and linked-server setup, taking the same
        /// Database body as their counterparts in the Database region.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json)]
        ApiCollection DatabaseCheckRequirementsBizTalk(Database database);

        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json)]
        ApiCollection DatabaseSetLinkedServerBizTalk(Database database);

        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json)]
        ApiCollection SqlServerPath(ServerPath serverPath);
        #endregion

        #region WindowsService

        /// <summary>
        /// Every Windows service operation, including ServiceStop and ServiceStatus, is a POST with
        /// a WindowsService body.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json)]
        ApiCollection ServiceStart(WindowsService service);

        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json)]
        ApiCollection ServiceStop(WindowsService service);

        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json)]
        ApiCollection ServiceServerConnection(WindowsService service);

        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json)]
        ApiCollection ServicePathAvailable(WindowsService service);

        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json)]
        ApiCollection ServiceStatus(WindowsService service);

        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json)]
        ApiCollection ServiceExists(WindowsService service);

        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json)]
        ApiCollection ServiceInstall(WindowsService service);

        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json)]
        ApiCollection ServiceUpdate(WindowsService service);
        #endregion

        #region SystemParameters

        /// <summary>
        /// Reading all parameters takes a Database, while reading or writing one parameter takes a
        /// SystemParameter; the LogAgent region below follows the same split.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json)]
        ApiCollection SystemParametersGetAll(Database database);

        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json)]
        ApiCollection SystemParametersGet(SystemParameter systemParameter);

        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json)]
        ApiCollection SystemParametersSet(SystemParameter systemParameter);
        #endregion

        #region LogAgent

        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json)]
        ApiCollection LogAgentSourcesGetAll(Database database);

        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json)]
        ApiCollection LogAgentSourceGet(LogAgentSource logAgentSource);

        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json)]
        ApiCollection LogAgentSourceSet(LogAgentSource logAgentSource);
        #endregion

        #region WebApplication

        /// <summary>
        /// All web application operations take a WebApplication body, including the search
        /// operations and WebApplicationGetUrl.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json)]
        ApiCollection IISTestConnection(WebApplication application);

        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json)]
        ApiCollection WebApplicationSearchSite(WebApplication application);

        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json)]
        ApiCollection WebApplicationSearchVirtualPath(WebApplication application);

        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json)]
        ApiCollection WebApplicationSearchApplicationPool(WebApplication application);

        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json)]
        ApiCollection WebApplicationInstall(WebApplication application);

        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json)]
        ApiCollection WebApplicationUpdate(WebApplication application);

        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json)]
        ApiCollection WebApplicationGetUrl(WebApplication application);
        #endregion
    }
}

/*
 * Each IBaseContract operation first checks the X-ApiKey header, then builds a Collection and
 * passes it to a Response_ helper. That helper sets the HTTP status, and for success an ETag, on
 * the current WebOperationContext's outgoing response, then wraps the result in an ApiCollection.
 * NewtonsoftJsonBehavior's reply formatter copies that status and ETag onto the reply. Every
 * helper reads WebOperationContext.Current, so they must run inside a web operation call.
 * Subclasses reuse the protected helpers for their own operations and log through a Log4NetLogger
 * built from the settings.
 */
namespace IM.Libraries.ServiceApi
{
    using Contracts.ServiceContracts;
    using Newtonsoft.Json;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Security.Cryptography;
    using System.ServiceModel.Web;
    using System.Text;
    using log4net;
    using log4net.Appender;
    using VALRITO.Libraries.Api;
    using VALRITO.Libraries.Common.Generic;
    using VALRITO.Libraries.Service.Contracts;
    using VALRITO.Libraries.Service.Loggers;
    using VALRITO.Models.Generic.Api.Collection_Json;
    using VALRITO.Models.Generic.Artifacts;
    using VALRITO.Models.Generic.File;

    /// <summary>
    /// The base of a service API: the API key check, the answers with their HTTP status, the log
    /// and the operations of IBaseContract.
    /// </summary>
    public abstract class ServiceApiBase : IBaseContract
    {
        #region Variables

        /// <summary>
        /// Header lookup in WebHeaderCollection ignores case, so "x-apikey" is found too.
        /// </summary>
        private const string API_KEY_HEADER = "X-ApiKey";
        private readonly string _version;
        private readonly string _currentUser;
        private readonly ApiConnection _apiConnection;
        private readonly IServiceSettings _serviceSettings;
        private readonly Log4NetLogger _logger;

        #endregion

        #region Constructor

        protected ServiceApiBase(string version, ref ApiConnection apiConnection, string currentUser, ref IServiceSettings settings, Type type)
        {
            _version = version;
            _apiConnection = apiConnection;
            _currentUser = currentUser;
            _serviceSettings = settings;
            _logger = new Log4NetLogger(ref settings);
        }

        #endregion

        #region IBaseContract

        public ApiCollection IsAlive()
        {
            if (!IsAuthenticated())
            {
                return Response_Unauthorized();
            }

            // On success the reply holds one item whose Data is true.
            return Response_Ok_WithEtag(CreateCollection_SingleOk(true));
        }

        public ApiCollection Information()
        {
            if (!IsAuthenticated())
            {
                return Response_Unauthorized();
            }

            // Machine name is that of the process hosting the service, not of the caller.
            var information = new Information
            {
                Type = ArtifactType.Service,
                Version = _version,
                Properties = new Dictionary<string, string>
                {
                    { "Service name", _serviceSettings.ServiceName },
                    { "Current user", _currentUser },
                    { "Machine name", System.Environment.MachineName }
                }
            };

            return Response_Ok_WithEtag(CreateCollection_SingleOk(information));
        }

        /// <summary>
        /// The diagnostic log that log4net writes, compressed with gzip.
        /// </summary>
        public ApiCollection DiagnosticsDownload()
        {
            // The try covers the key check as well. Any failure finding the appender or reading
            // the file becomes a 500 carrying the exception's message, after it is logged.
            try
            {
                if (!IsAuthenticated())
                {
                    return Response_Unauthorized();
                }

                // Only the first FileAppender of the default repository is sent.
                // RollingFileAppender derives from FileAppender, so it also counts.
                FileAppender appender = LogManager.GetRepository().GetAppenders().OfType<FileAppender>().FirstOrDefault();
                if (appender == null || !File.Exists(appender.File))
                {
                    return Response_NotFound("404", "No diagnostic log", "The service writes no diagnostic log file");
                }

                var transfer = new Transfer { Name = Path.GetFileName(appender.File), ContentType = "application/json" };
                // ReadWrite and Delete sharing let the file be read while log4net still holds it
                // open for writing and may roll it.
                using (var stream = new FileStream(appender.File, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    transfer.Content = Streams.Compress(stream);
                }

                return Response_Ok_WithEtag(CreateCollection_SingleOk(transfer));
            }
            catch (Exception ex)
            {
                LogError("DiagnosticsDownload Response_Exception", ex);
                // The arguments go title first, then code, matching Response_Exception's parameter
                // order.
                return Response_Exception(ex, "Internal Server Error", "500");
            }
        }

        #endregion

        #region Authentication

        /// <summary>
        /// True when the request's X-ApiKey header holds the key of the API connection.
        /// </summary>
        protected bool IsAuthenticated()
        {
            // A missing header yields null, which fails the check below.
            string apiKey = WebOperationContext.Current.IncomingRequest.Headers[API_KEY_HEADER];
            // Ordinal comparison, so the key must match exactly, including case.
            return !String.IsNullOrEmpty(apiKey) && apiKey == _apiConnection.ApiKey;
        }

        #endregion

        #region Responses

        /// <summary>
        /// Wraps any object as the Data of a single item. Callers pass true, an Information or a
        /// Transfer.
        /// </summary>
        protected Collection CreateCollection_SingleOk(object data)
        {
            return new Collection { Items = new List<Item> { new Item { Data = data } } };
        }

        /// <summary>
        /// 200 OK with the collection, tagged with a hash of its content.
        /// </summary>
        protected ApiCollection Response_Ok_WithEtag(Collection collection)
        {
            var response = WebOperationContext.Current.OutgoingResponse;
            response.StatusCode = HttpStatusCode.OK;
            using (var sha = SHA1.Create())
            {
                // The hash covers the Newtonsoft JSON of the collection only, not the
                // ApiCollection wrapper, so equal content gives the same tag.
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(collection)));
                // BitConverter yields "0A-1B-…"; dropping the dashes and quoting gives a
                // 40-character uppercase hex string inside quotes.
                response.ETag = "\"" + BitConverter.ToString(hash).Replace("-", String.Empty) + "\"";
            }

            return new ApiCollection { Collection = collection };
        }

        protected ApiCollection Response_BadRequest(string code, string title, string message)
        {
            return Response_Error(HttpStatusCode.BadRequest, code, title, message);
        }

        protected ApiCollection Response_NotFound(string code, string title, string message)
        {
            return Response_Error(HttpStatusCode.NotFound, code, title, message);
        }

        protected ApiCollection Response_InternalServerError(string code, string title, string message)
        {
            return Response_Error(HttpStatusCode.InternalServerError, code, title, message);
        }

        protected ApiCollection Response_Unauthorized()
        {
            return Response_Error(HttpStatusCode.Unauthorized, "401", "Unauthorized", "A valid X-ApiKey header is required");
        }

        protected ApiCollection Response_Exception(Exception ex, string title, string code)
        {
            return Response_Error(HttpStatusCode.InternalServerError, code, title, ex.Message);
        }

        private ApiCollection Response_Error(HttpStatusCode status, string code, string title, string message)
        {
            // Error replies set no ETag, and their Collection carries only Error, with no Items.
            WebOperationContext.Current.OutgoingResponse.StatusCode = status;
            return new ApiCollection { Collection = new Collection { Error = new Error { Code = code, Title = title, Message = message } } };
        }

        #endregion

        #region Logging

        protected void LogDebug(string message)
        {
            _logger.LogDebug(message);
        }

        protected void LogInformation(string message)
        {
            _logger.LogInformation(message);
        }

        protected void LogError(string message)
        {
            // Logs the message with no exception attached.
            _logger.LogError(message, null);
        }

        protected void LogError(string message, Exception ex)
        {
            _logger.LogError(message, ex);
        }

        #endregion
    }
}

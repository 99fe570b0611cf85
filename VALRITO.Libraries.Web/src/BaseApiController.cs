namespace VALRITO.Libraries.Service
{
    using Api;
    using Contracts;
    using Loggers;
    using Models;
    using Newtonsoft.Json;
    using System;
    using System.Collections.Generic;
    using System.Net;
    using System.Net.Http;
    using System.Text;
    using System.Web;
    using System.Web.Http;
    using VALRITO.Models.Generic.Api.Collection_Json;

    /// <summary>
    /// The base of the web application's Web API controllers: its log, its answers in the
    /// Collection+JSON shape and its calls to the update service.
    /// </summary>
    public abstract class BaseApiController : ApiController
    {
        #region Variables

        /// <summary>
        /// The key the web client sends to the update service.
        /// </summary>
        private const string ApiKey = "00000000-0000-0000-0000-000000000000";

        #endregion

        #region Properties

        protected Log4NetLogger Log { get; private set; }

        #endregion

        #region Constructor

        protected BaseApiController()
        {
            // Debug messages are written when the application compiles in debug mode.
            IServiceSettings settings = new ServiceSettings
            {
                ServiceName = GetType().FullName,
                EnableDebugOutput = HttpContext.Current != null && HttpContext.Current.IsDebuggingEnabled
            };
            Log = new Log4NetLogger(ref settings);
        }

        #endregion

        #region Responses

        /// <summary>
        /// Answers 200 with the collection.
        /// </summary>
        protected HttpResponseMessage Response_Ok(HttpRequestMessage request, Collection collection)
        {
            return CreateResponse(request, HttpStatusCode.OK, JsonConvert.SerializeObject(new ApiCollection { Collection = collection }));
        }

        /// <summary>
        /// Answers with the status of the code (an HTTP status such as "500") and an error that
        /// carries the title and the exception's message.
        /// </summary>
        protected HttpResponseMessage Response_Exception(HttpRequestMessage request, Exception ex, string title, string code)
        {
            Log.LogError(title, ex);

            Collection collection = new Collection
            {
                Error = new Error { Code = code, Title = title, Message = ex.Message }
            };

            return CreateResponse(request, (HttpStatusCode)Int32.Parse(code), JsonConvert.SerializeObject(new ApiCollection { Collection = collection }));
        }

        #endregion

        #region Update service

        /// <summary>
        /// Calls the update service's operation and hands on its answer as it came.
        /// </summary>
        protected HttpResponseMessage PostSearch(string address, string operation, object value)
        {
            ApiResponse response = PostAction(address, operation, value);

            return CreateResponse(Request, response.StatusCode, response.Body);
        }

        /// <summary>
        /// Calls the update service's operation and answers with its data read as T; an error
        /// answer of the service is handed on as it came.
        /// </summary>
        protected HttpResponseMessage PostToService<T>(string address, string operation, object value)
        {
            ApiResponse response = PostAction(address, operation, value);

            if (response.Exception != null)
            {
                return CreateResponse(Request, response.StatusCode, response.Body);
            }

            T data = JsonConvert.DeserializeObject<ApiCollection>(response.Body).ToObject<T>();

            return Response_Ok(Request, new Collection { Items = new List<Item> { new Item { Data = data } } });
        }

        /// <summary>
        /// Posts to the operation; throws when the service gave no answer at all.
        /// </summary>
        private ApiResponse PostAction(string address, string operation, object value)
        {
            ApiResponse response = new ApiConnectionManager(address, ApiKey).PostAction(operation, value);

            if (String.IsNullOrEmpty(response.Body))
            {
                throw new InvalidOperationException(String.Format("No answer from '{0}' at '{1}'", operation, address), response.Exception);
            }

            return response;
        }

        private static HttpResponseMessage CreateResponse(HttpRequestMessage request, HttpStatusCode statusCode, string json)
        {
            HttpResponseMessage response = new HttpResponseMessage(statusCode);
            response.RequestMessage = request;
            response.Content = new StringContent(json, Encoding.UTF8, "application/json");
            return response;
        }

        #endregion
    }
}

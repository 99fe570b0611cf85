/*
 * Sends GET, POST and PUT calls to operations under a service address and records each call's
 * status, body and exception in an ApiResponse instead of throwing. The address and key are given
 * directly or taken from an artifact, whose Uri may be a connection string that ApiConnection
 * parses. Send builds the request, writes any body as JSON and reads the answer through Read.
 * Error answers are read as well, so callers see their body. IsAlive and Information read the
 * Collection+JSON body through ApiCollection.ToObject.
 */
namespace VALRITO.Libraries.Api
{
    using Newtonsoft.Json;
    using System;
    using System.IO;
    using System.Net;
    using System.Text;
    using VALRITO.Models.Generic.Api.Collection_Json;
    using VALRITO.Models.Generic.Artifacts;

    /// <summary>
    /// Calls the operations of a service API, sending its key in the X-ApiKey header.
    /// </summary>
    public class ApiConnectionManager
    {
        #region Variables

        private const string API_KEY_HEADER = "X-ApiKey";
        private readonly string _address;
        private readonly string _apiKey;

        #endregion

        #region Properties

        /// <summary>
        /// Sends the credentials of the user the caller runs as.
        /// </summary>
        public bool UseDefaultCredentials { get; set; }

        #endregion

        #region Constructors

        public ApiConnectionManager(string address, string apiKey)
        {
            _address = address;
            _apiKey = apiKey;
        }

        /// <summary>
        /// The artifact's Uri is either "URI=...;X-ApiKey=..." or a plain address.
        /// </summary>
        public ApiConnectionManager(Artifact artifact)
        {
            // A Uri containing "URI=" anywhere is parsed as a connection string; otherwise the
            // whole Uri is the address and no key is sent.
            if (artifact.Uri.IndexOf("URI=", StringComparison.OrdinalIgnoreCase) != -1)
            {
                var connection = new ApiConnection(artifact.Uri);
                _address = connection.Uri;
                _apiKey = connection.ApiKey;
            }
            else
            {
                _address = artifact.Uri;
            }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// True when the service answers its IsAlive operation with true.
        /// </summary>
        public bool IsAlive()
        {
            ApiResponse response = GetAction("IsAlive");
            if (response.Exception != null)
            {
                // Any failure, whether an error status or no connection at all, counts as not
                // alive.
                return false;
            }

            return JsonConvert.DeserializeObject<ApiCollection>(response.Body).ToObject<bool>();
        }

        public Information Information()
        {
            ApiResponse response = GetAction("Information");
            if (response.Exception != null)
            {
                // Unlike IsAlive, a failure reaches the caller as the exception the call recorded.
                throw response.Exception;
            }

            return JsonConvert.DeserializeObject<ApiCollection>(response.Body).ToObject<Information>();
        }

        public ApiResponse GetAction(string operation)
        {
            return Send("GET", operation, null);
        }

        public ApiResponse PostAction(string operation, object body)
        {
            return Send("POST", operation, body);
        }

        public ApiResponse PutAction(string operation, object body)
        {
            return Send("PUT", operation, body);
        }

        #endregion

        #region Private Methods

        private ApiResponse Send(string method, string operation, object body)
        {
            var response = new ApiResponse();
            try
            {
                var request = (HttpWebRequest)WebRequest.Create(_address.TrimEnd('/') + "/" + operation);
                request.Method = method;
                request.Accept = "application/json";
                request.UseDefaultCredentials = UseDefaultCredentials;
                // The X-ApiKey header is left out when no key is known, as for an artifact with a
                // plain address.
                if (_apiKey != null)
                {
                    request.Headers.Add(API_KEY_HEADER, _apiKey);
                }

                // Only a non-null body sends content, and ContentLength must be set before the
                // request stream is opened.
                if (body != null)
                {
                    byte[] content = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(body));
                    request.ContentType = "application/json";
                    request.ContentLength = content.Length;
                    using (Stream stream = request.GetRequestStream())
                    {
                        stream.Write(content, 0, content.Length);
                    }
                }

                using (var webResponse = (HttpWebResponse)request.GetResponse())
                {
                    Read(webResponse, response);
                }
            }
            catch (WebException ex)
            {
                // GetResponse throws WebException for error statuses such as 404 or 500; the
                // service's answer is still read, so its status and error body reach the caller.
                response.Exception = ex;
                if (ex.Response != null)
                {
                    Read((HttpWebResponse)ex.Response, response);
                }
            }
            catch (Exception ex)
            {
                // Other failures, such as a malformed address, leave StatusCode at 0 and Body
                // null.
                response.Exception = ex;
            }

            return response;
        }

        private static void Read(HttpWebResponse webResponse, ApiResponse response)
        {
            // The body is always decoded as UTF-8, whatever charset the answer declares.
            response.StatusCode = webResponse.StatusCode;
            using (var reader = new StreamReader(webResponse.GetResponseStream(), Encoding.UTF8))
            {
                response.Body = reader.ReadToEnd();
            }
        }

        #endregion
    }
}

namespace VALRITO.Libraries.Api
{
    using System;
    using System.Net;

    /// <summary>
    /// The answer of a call: its status and body, and the exception when it failed.
    /// </summary>
    public class ApiResponse
    {
        public HttpStatusCode StatusCode { get; set; }
        public string Body { get; set; }
        /// <summary>
        /// Set when the call could not be made or answered a status other than success.
        /// </summary>
        public Exception Exception { get; set; }
    }
}

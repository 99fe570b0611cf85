/*
 * The error of a failed call: its status code, title and message.
 */
namespace VALRITO.Models.Generic.Api.Collection_Json
{
    using System;

    [Serializable]
    public class Error
    {
        public string Code { get; set; }
        public string Title { get; set; }
        public string Message { get; set; }
    }
}

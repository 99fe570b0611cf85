extern alias fmt;

using fmt::System.Net.Http.Formatting;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;

namespace IMUpdate.UpdateClient.Formatters
{
    /// <summary>
    /// Reads and writes Web API's JSON with Newtonsoft.Json 13; the default formatter uses an older
    /// copy of Newtonsoft.Json that does not see the models' converters.
    /// </summary>
    public class NewtonsoftJsonMediaTypeFormatter : MediaTypeFormatter
    {
        public NewtonsoftJsonMediaTypeFormatter()
        {
            SupportedMediaTypes.Add(new MediaTypeHeaderValue("application/json"));
            SupportedMediaTypes.Add(new MediaTypeHeaderValue("text/json"));
        }

        /// <summary>
        /// Claims every type, so once inserted first it takes all JSON reads and writes from the
        /// default formatter.
        /// </summary>
        public override bool CanReadType(Type type)
        {
            return true;
        }

        public override bool CanWriteType(Type type)
        {
            return true;
        }

        public override Task<object> ReadFromStreamAsync(Type type, Stream stream, HttpContentHeaders contentHeaders, IFormatterLogger formatterLogger)
        {
            // Disposing the reader also closes the request stream; the whole body is read at once,
            // and an empty body gives null.
            using (StreamReader reader = new StreamReader(stream))
            {
                return Task.FromResult(JsonConvert.DeserializeObject(reader.ReadToEnd(), type));
            }
        }

        public override Task WriteToStreamAsync(Type type, object value, Stream stream, HttpContentHeaders contentHeaders, TransportContext transportContext)
        {
            // UTF-8 without a byte order mark, so the body starts with the JSON itself; null
            // settings mean JsonConvert's defaults.
            byte[] json = new UTF8Encoding(false).GetBytes(JsonConvert.SerializeObject(value, type, null));
            stream.Write(json, 0, json.Length);
            return Task.FromResult(0);
        }
    }
}

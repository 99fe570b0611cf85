namespace IM.Libraries.Contracts.Formatters
{
    using Newtonsoft.Json;
    using System;
    using System.IO;
    using System.Net;
    using System.Runtime.Serialization.Json;
    using System.ServiceModel.Channels;
    using System.ServiceModel.Description;
    using System.ServiceModel.Dispatcher;
    using System.ServiceModel.Web;
    using System.Text;
    using System.Xml;

    /// <summary>
    /// Reads request bodies and writes replies with Newtonsoft.Json, so the [JsonConverter]
    /// attributes of the models apply. GET operations keep the query string formatter.
    /// </summary>
    public class NewtonsoftJsonBehavior : WebHttpBehavior
    {
        protected override IDispatchMessageFormatter GetRequestDispatchFormatter(OperationDescription operationDescription, ServiceEndpoint endpoint)
        {
            if (operationDescription.Behaviors.Find<WebGetAttribute>() != null || operationDescription.Messages[0].Body.Parts.Count == 0)
            {
                return base.GetRequestDispatchFormatter(operationDescription, endpoint);
            }

            return new NewtonsoftJsonDispatchFormatter(operationDescription);
        }

        protected override IDispatchMessageFormatter GetReplyDispatchFormatter(OperationDescription operationDescription, ServiceEndpoint endpoint)
        {
            return new NewtonsoftJsonDispatchFormatter(operationDescription);
        }

        private class NewtonsoftJsonDispatchFormatter : IDispatchMessageFormatter
        {
            private readonly OperationDescription _operation;

            public NewtonsoftJsonDispatchFormatter(OperationDescription operation)
            {
                _operation = operation;
            }

            /// <summary>
            /// The web encoder read the JSON body into its XML form; it is written back as JSON
            /// text and read by Newtonsoft.
            /// </summary>
            public void DeserializeRequest(Message message, object[] parameters)
            {
                // The operations read the request's address from the match that the web formatter
                // records; this formatter takes its place, so it records the address.
                WebOperationContext.Current.IncomingRequest.UriTemplateMatch = new UriTemplateMatch { RequestUri = message.Headers.To };
                using (var stream = new MemoryStream())
                {
                    using (XmlDictionaryReader reader = message.GetReaderAtBodyContents())
                    using (XmlDictionaryWriter writer = JsonReaderWriterFactory.CreateJsonWriter(stream, Encoding.UTF8, false))
                    {
                        writer.WriteNode(reader, false);
                    }

                    Type type = _operation.Messages[0].Body.Parts[0].Type;
                    parameters[0] = JsonConvert.DeserializeObject(Encoding.UTF8.GetString(stream.ToArray()), type);
                }
            }

            public Message SerializeReply(MessageVersion messageVersion, object[] parameters, object result)
            {
                byte[] body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(result));
                Message reply = Message.CreateMessage(messageVersion, _operation.Messages[1].Action, new JsonBodyWriter(body));
                reply.Properties.Add(WebBodyFormatMessageProperty.Name, new WebBodyFormatMessageProperty(WebContentFormat.Json));

                // The status and ETag that the operation set go with the reply.
                OutgoingWebResponseContext outgoing = WebOperationContext.Current.OutgoingResponse;
                var httpResponse = new HttpResponseMessageProperty { StatusCode = outgoing.StatusCode };
                httpResponse.Headers[HttpResponseHeader.ContentType] = "application/json; charset=utf-8";
                if (outgoing.ETag != null)
                {
                    httpResponse.Headers[HttpResponseHeader.ETag] = outgoing.ETag;
                }

                reply.Properties.Add(HttpResponseMessageProperty.Name, httpResponse);

                return reply;
            }
        }

        /// <summary>
        /// Hands the JSON that Newtonsoft wrote to the web encoder's JSON writer, node by node.
        /// </summary>
        private class JsonBodyWriter : BodyWriter
        {
            private readonly byte[] _content;

            public JsonBodyWriter(byte[] content)
                : base(true)
            {
                _content = content;
            }

            protected override void OnWriteBodyContents(XmlDictionaryWriter writer)
            {
                using (XmlDictionaryReader reader = JsonReaderWriterFactory.CreateJsonReader(_content, XmlDictionaryReaderQuotas.Max))
                {
                    writer.WriteNode(reader, false);
                }
            }
        }
    }
}

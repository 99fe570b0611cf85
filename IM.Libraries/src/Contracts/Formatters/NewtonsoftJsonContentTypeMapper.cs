namespace IM.Libraries.Contracts.Formatters
{
    using System.ServiceModel.Channels;

    /// <summary>
    /// Reads every message body as JSON, which NewtonsoftJsonBehavior hands to Newtonsoft.
    /// </summary>
    public class NewtonsoftJsonContentTypeMapper : WebContentTypeMapper
    {
        public override WebContentFormat GetMessageFormatForContentType(string contentType)
        {
            return WebContentFormat.Json;
        }
    }
}

namespace VALRITO.Libraries.Service.Loggers
{
    using log4net.Core;
    using log4net.Layout;
    using Newtonsoft.Json;
    using System.IO;

    /// <summary>
    /// Writes each log event as one line of JSON, the format of the diagnostic log file.
    /// </summary>
    public class JsonLayout : LayoutSkeleton
    {
        public JsonLayout()
        {
            IgnoresException = false;
        }

        public override void ActivateOptions()
        {
        }

        public override void Format(TextWriter writer, LoggingEvent loggingEvent)
        {
            writer.WriteLine(JsonConvert.SerializeObject(new
            {
                Date = loggingEvent.TimeStamp,
                Level = loggingEvent.Level.Name,
                Logger = loggingEvent.LoggerName,
                Message = loggingEvent.RenderedMessage,
                Exception = loggingEvent.GetExceptionString()
            }));
        }
    }
}

/*
 * Names shared across the updater: configuration and database package files, and for each
 * deployable service or web application its zip, folder, config file, endpoint template and
 * artifact name.
 */
namespace IMUpdate.UpdateClient.Models
{
    public static class UpdaterConstants
    {
        public const string AppConfigurationFile = "app.im.json";
        public const string ConfigurationDacPac = "IMConfig.dacpac";
        public const string LogDacPac = "IMLog.dacpac";

        public const string LoggingServiceZip = "loggingservice.zip";
        public const string LoggingServiceFolder = "IM Logging Service";
        public const string LoggingServiceExecutable = "IM.Service.LoggingServiceHost.exe";
        public const string LoggingServiceExecutableConfig = "IM.Service.LoggingServiceHost.exe.config";
        public const string LoggingServiceEndPointName = "LoggingServiceEndPoint";
        public const string LoggingServiceEndPoint = "http://{0}:8000/IM/{1}/Service/Logging/";
        public const string LoggingServiceArtifactName = "LoggingService";

        public const string MonitoringServiceZip = "monitoringservice.zip";
        public const string MonitoringServiceFolder = "IM Monitoring Service";
        public const string MonitoringServiceExecutable = "IM.Service.MonitoringServiceHost.exe";
        public const string MonitoringServiceExecutableConfig = "IM.Service.MonitoringServiceHost.exe.config";
        public const string MonitoringServiceEndPointName = "MonitoringServiceEndPoint";
        /// <summary>
        /// Uses the same port 8000 as the logging endpoint; only the last path segment differs.
        /// </summary>
        public const string MonitoringServiceEndPoint = "http://{0}:8000/IM/{1}/Service/Monitoring/";
        public const string MonitoringServiceArtifactName = "MonitoringService";

        public const string LogApiApplicationName = "LogAPI";
        public const string LogApiZip = "logapi.zip";
        public const string LogApiFolder = "LogAPI";
        public const string LogApiWebConfig = "web.config";
        /// <summary>
        /// Defined from LogApiApplicationName, so renaming the application renames the artifact
        /// too, while LogApiFolder is a separate literal and would not follow.
        /// </summary>
        public const string LogApiArtifactName = LogApiApplicationName;

        public const string WebClientApplicationName = "WebClient";
        public const string WebClientZip = "webclient.zip";
        /// <summary>
        /// Both the folder and the artifact name follow WebClientApplicationName.
        /// </summary>
        public const string WebClientFolder = WebClientApplicationName;
        public const string WebClientWebConfig = "web.config";
        public const string WebClientArtifactName = WebClientApplicationName;

        public const string WebApiApplicationName = "WebAPI";
        public const string WebApiZip = "webapi.zip";
        public const string WebApiFolder = WebApiApplicationName;
        /// <summary>
        /// All three web applications use "web.config", but as separate constants that can be
        /// changed independently.
        /// </summary>
        public const string WebApiWebConfig = "web.config";
        public const string WebApiArtifactName = WebApiApplicationName;

        public const string PluginsFolder = "plugins";
    }
}

/*
 * Wraps a log4net logger named after the service. Information, warning and error messages are
 * always written, while debug messages are written only when the settings enable debug output.
 */
namespace VALRITO.Libraries.Service.Loggers
{
    using Contracts;
    using log4net;
    using log4net.Config;
    using System;

    /// <summary>
    /// Writes the service's diagnostic log through log4net, configured by the log4net section of
    /// the application's config file.
    /// </summary>
    public class Log4NetLogger
    {
        #region Variables

        private static readonly object _configureLock = new object();
        private static bool _configured;
        private readonly IServiceSettings _settings;
        private readonly ILog _log;

        #endregion

        #region Constructor

        public Log4NetLogger(ref IServiceSettings settings)
        {
            // The lock and flag make XmlConfigurator.Configure run once per process, even when
            // loggers are built on several threads at once.
            lock (_configureLock)
            {
                if (!_configured)
                {
                    XmlConfigurator.Configure();
                    _configured = true;
                }
            }

            _settings = settings;
            // A null ServiceName falls back to the logger name "Service".
            _log = LogManager.GetLogger(settings.ServiceName ?? "Service");
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Written only when the settings enable debug output.
        /// </summary>
        public void LogDebug(string message, Exception ex = null)
        {
            // The flag is read on each call, so later changes to the same settings object take
            // effect.
            if (_settings.EnableDebugOutput)
            {
                _log.Debug(message, ex);
            }
        }

        public void LogInformation(string message)
        {
            _log.Info(message);
        }

        public void LogWarning(string message)
        {
            _log.Warn(message);
        }

        public void LogError(string message, Exception ex)
        {
            _log.Error(message, ex);
        }

        #endregion
    }
}

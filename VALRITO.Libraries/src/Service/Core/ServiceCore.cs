/*
 * Holds what a hosted service shares with its subclasses: the version of the given type's
 * assembly, the Windows account the process runs as, its settings and a logger built from them.
 * The logging methods pass messages to that logger at their levels.
 */
namespace VALRITO.Libraries.Service.Core
{
    using Contracts;
    using Loggers;
    using System;
    using System.Security.Principal;

    /// <summary>
    /// The work of a hosted service: its version, the user it runs as, its settings and its log.
    /// </summary>
    public abstract class ServiceCore
    {
        #region Variables

        protected string _version;
        protected string _currentUser;
        protected IServiceSettings _settings;
        private readonly Log4NetLogger _logger;

        #endregion

        #region Constructor

        protected ServiceCore(Type type, ref IServiceSettings settings)
        {
            _settings = settings;
            _version = type.Assembly.GetName().Version.ToString();
            // The account name is read once, when the object is built.
            _currentUser = WindowsIdentity.GetCurrent().Name;
            _logger = new Log4NetLogger(ref settings);
        }

        #endregion

        #region Logging

        protected void Log(string message)
        {
            _logger.LogInformation(message);
        }

        protected void LogWarning(string message)
        {
            _logger.LogWarning(message);
        }

        protected void LogError(string message, Exception ex)
        {
            _logger.LogError(message, ex);
        }

        #endregion
    }
}

namespace VALRITO.Libraries.Service
{
    using Contracts;
    using Loggers;
    using Models;
    using System.IO;
    using System.Web.Configuration;
    using System.Web.Hosting;
    using System.Web.Mvc;

    /// <summary>
    /// The base of the web application's page controllers: its log, its data folders and its
    /// application configuration file.
    /// </summary>
    public abstract class BaseController : Controller
    {
        #region Properties

        protected Log4NetLogger Log { get; private set; }

        /// <summary>
        /// The folder that holds one subfolder for each uploaded version.
        /// </summary>
        protected string UpdatesFolder
        {
            get { return GetPath("versions"); }
        }

        #endregion

        #region Constructor

        protected BaseController()
        {
            // Debug messages are written when the application compiles in debug mode.
            IServiceSettings settings = new ServiceSettings
            {
                ServiceName = GetType().FullName,
                EnableDebugOutput = System.Web.HttpContext.Current != null && System.Web.HttpContext.Current.IsDebuggingEnabled
            };
            Log = new Log4NetLogger(ref settings);
        }

        #endregion

        #region Methods

        /// <summary>
        /// The folder of the given name under the application's data folder (App_Data), created
        /// when missing.
        /// </summary>
        protected string GetPath(string name)
        {
            string path = Path.Combine(HostingEnvironment.MapPath("~/App_Data"), name);

            Directory.CreateDirectory(path);

            return path;
        }

        /// <summary>
        /// The path of the application configuration file, from the AppConfigurationFile
        /// appSetting.
        /// </summary>
        protected string GetAppConfigurationFile()
        {
            return WebConfigurationManager.AppSettings["AppConfigurationFile"];
        }

        #endregion
    }
}

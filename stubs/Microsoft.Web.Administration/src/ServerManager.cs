// Stand-in for Microsoft.Web.Administration (IIS's administration library), which no registry
// serves and no IIS backs here. ServerManager keeps sites, applications and application pools
// in one XML file shaped like IIS's applicationHost.config, named by the environment variable
// IIS_APPLICATIONHOST_CONFIG (default: applicationHost.config in the application's folder).
namespace Microsoft.Web.Administration
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.NetworkInformation;
    using System.Runtime.InteropServices;
    using System.Xml;
    using System.Xml.Linq;

    /// <summary>
    /// Reads and writes the IIS configuration of one server.
    /// </summary>
    public sealed class ServerManager : IDisposable
    {
        #region Variables

        /// <summary>
        /// The environment variable that names the configuration file.
        /// </summary>
        public const string ConfigurationPathVariable = "IIS_APPLICATIONHOST_CONFIG";

        private readonly string _configurationPath;
        private XDocument _document;

        #endregion

        #region Constructor

        /// <summary>
        /// Opens the configuration of this machine.
        /// </summary>
        public ServerManager()
        {
            _configurationPath = Environment.GetEnvironmentVariable(ConfigurationPathVariable);
            if (string.IsNullOrWhiteSpace(_configurationPath))
            {
                _configurationPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "applicationHost.config");
            }
        }

        #endregion

        #region Properties

        /// <summary>
        /// The web sites of the server.
        /// </summary>
        public SiteCollection Sites
        {
            get { return new SiteCollection(GetSection("sites")); }
        }

        /// <summary>
        /// The application pools of the server.
        /// </summary>
        public ApplicationPoolCollection ApplicationPools
        {
            get { return new ApplicationPoolCollection(GetSection("applicationPools")); }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Opens the configuration of the named server. Only this machine's own names can be
        /// opened; any other server cannot be reached from here.
        /// </summary>
        public static ServerManager OpenRemote(string serverName)
        {
            IPAddress[] localAddresses = NetworkInterface.GetAllNetworkInterfaces()
                .SelectMany(networkInterface => networkInterface.GetIPProperties().UnicastAddresses)
                .Select(unicastAddress => unicastAddress.Address)
                .ToArray();

            if (!Dns.GetHostAddresses(serverName).Any(address => IPAddress.IsLoopback(address) || localAddresses.Contains(address)))
            {
                throw new COMException(string.Format("Retrieving the COM class factory for remote component on '{0}' failed: the RPC server is unavailable.", serverName));
            }

            return new ServerManager();
        }

        /// <summary>
        /// The configuration that applicationHost.config holds, for sections such as authentication.
        /// </summary>
        public Configuration GetApplicationHostConfiguration()
        {
            return new Configuration(Document.Root);
        }

        /// <summary>
        /// Writes every change back to the configuration file.
        /// </summary>
        public void CommitChanges()
        {
            var settings = new XmlWriterSettings { Indent = true, OmitXmlDeclaration = Document.Declaration == null };
            using (XmlWriter writer = XmlWriter.Create(_configurationPath, settings))
            {
                Document.Save(writer);
            }
        }

        /// <summary>
        /// Drops the loaded configuration; uncommitted changes are lost.
        /// </summary>
        public void Dispose()
        {
            _document = null;
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Loads the configuration file on first use; a missing file means IIS is not installed.
        /// </summary>
        private XDocument Document
        {
            get
            {
                if (_document == null)
                {
                    if (!File.Exists(_configurationPath))
                    {
                        throw new FileNotFoundException(string.Format("Cannot read configuration file '{0}'.", _configurationPath), _configurationPath);
                    }

                    _document = XDocument.Load(_configurationPath);
                }

                return _document;
            }
        }

        /// <summary>
        /// Finds (or creates) configuration/system.applicationHost/name.
        /// </summary>
        private XElement GetSection(string name)
        {
            return ConfigurationElement.GetOrAddPath(Document.Root, "system.applicationHost/" + name);
        }

        #endregion
    }
}

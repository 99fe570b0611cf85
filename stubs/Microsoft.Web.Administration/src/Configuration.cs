// Stand-in for Microsoft.Web.Administration (IIS's administration library): the sections of
// the applicationHost.config file, at server level or in a <location path="Site/Path"> element.
namespace Microsoft.Web.Administration
{
    using System.Linq;
    using System.Xml.Linq;

    /// <summary>
    /// The configuration held in one file.
    /// </summary>
    public sealed class Configuration
    {
        #region Variables

        private readonly XElement _root;

        #endregion

        #region Constructor

        internal Configuration(XElement root)
        {
            _root = root;
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// The section at sectionPath (e.g. "system.webServer/security/authentication/windowsAuthentication")
        /// for the location "Site/Path"; missing elements are added.
        /// </summary>
        public ConfigurationSection GetSection(string sectionPath, string locationPath)
        {
            XElement location = _root.Elements("location").FirstOrDefault(element => (string)element.Attribute("path") == locationPath);
            if (location == null)
            {
                location = new XElement("location", new XAttribute("path", locationPath), new XAttribute("overrideMode", "Allow"));
                _root.Add(location);
            }

            return new ConfigurationSection(ConfigurationElement.GetOrAddPath(location, sectionPath));
        }

        #endregion
    }

    /// <summary>
    /// One configuration section.
    /// </summary>
    public sealed class ConfigurationSection : ConfigurationElement
    {
        #region Constructor

        internal ConfigurationSection(XElement element)
            : base(element)
        {
        }

        #endregion
    }
}

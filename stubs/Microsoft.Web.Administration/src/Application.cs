// Stand-in for Microsoft.Web.Administration (IIS's administration library): an application of
// a site, kept as an <application> element of its <site> in the applicationHost.config file.
namespace Microsoft.Web.Administration
{
    using System;
    using System.Xml.Linq;

    /// <summary>
    /// An application of a site, with the pool it runs in and its virtual directories.
    /// </summary>
    public sealed class Application : ConfigurationElement
    {
        #region Constructor

        internal Application(XElement element)
            : base(element)
        {
        }

        #endregion

        #region Properties

        /// <summary>
        /// The path of the application within its site, e.g. "/" or "/App".
        /// </summary>
        public string Path
        {
            get { return GetAttribute("path", null); }
        }

        /// <summary>
        /// The application pool the application runs in.
        /// </summary>
        public string ApplicationPoolName
        {
            get { return GetAttribute("applicationPool", null); }
            set { this["applicationPool"] = value; }
        }

        /// <summary>
        /// The virtual directories of the application.
        /// </summary>
        public VirtualDirectoryCollection VirtualDirectories
        {
            get { return new VirtualDirectoryCollection(Element); }
        }

        #endregion
    }

    /// <summary>
    /// The applications of a site.
    /// </summary>
    public sealed class ApplicationCollection : ConfigurationElementCollectionBase<Application>
    {
        #region Constructor

        internal ApplicationCollection(XElement element)
            : base(element, "application", child => new Application(child))
        {
        }

        #endregion

        #region Properties

        /// <summary>
        /// The application at the given path (case-insensitive), or null.
        /// </summary>
        public Application this[string path]
        {
            get { return Find("path", path, StringComparison.OrdinalIgnoreCase); }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Adds an application whose root virtual directory points to physicalPath.
        /// </summary>
        public Application Add(string path, string physicalPath)
        {
            Application added = AddElement(new XAttribute("path", path));
            added.VirtualDirectories.Add("/", physicalPath);
            return added;
        }

        #endregion
    }

    /// <summary>
    /// A virtual directory of an application: a path mapped to a folder.
    /// </summary>
    public sealed class VirtualDirectory : ConfigurationElement
    {
        #region Constructor

        internal VirtualDirectory(XElement element)
            : base(element)
        {
        }

        #endregion

        #region Properties

        /// <summary>
        /// The path within the application, e.g. "/" or "/Files".
        /// </summary>
        public string Path
        {
            get { return GetAttribute("path", null); }
        }

        /// <summary>
        /// The folder the path is mapped to.
        /// </summary>
        public string PhysicalPath
        {
            get { return GetAttribute("physicalPath", null); }
            set { this["physicalPath"] = value; }
        }

        #endregion
    }

    /// <summary>
    /// The virtual directories of an application.
    /// </summary>
    public sealed class VirtualDirectoryCollection : ConfigurationElementCollectionBase<VirtualDirectory>
    {
        #region Constructor

        internal VirtualDirectoryCollection(XElement element)
            : base(element, "virtualDirectory", child => new VirtualDirectory(child))
        {
        }

        #endregion

        #region Properties

        /// <summary>
        /// The virtual directory at the given path (case-insensitive), or null.
        /// </summary>
        public VirtualDirectory this[string path]
        {
            get { return Find("path", path, StringComparison.OrdinalIgnoreCase); }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Adds a virtual directory.
        /// </summary>
        public VirtualDirectory Add(string path, string physicalPath)
        {
            return AddElement(new XAttribute("path", path), new XAttribute("physicalPath", physicalPath));
        }

        #endregion
    }
}

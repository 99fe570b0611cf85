// Stand-in for Microsoft.Web.Administration (IIS's administration library): a web site, kept
// as a <site> element under system.applicationHost/sites of the applicationHost.config file.
namespace Microsoft.Web.Administration
{
    using System.Xml.Linq;

    /// <summary>
    /// A web site with its bindings and applications.
    /// </summary>
    public sealed class Site : ConfigurationElement
    {
        #region Constructor

        internal Site(XElement element)
            : base(element)
        {
        }

        #endregion

        #region Properties

        /// <summary>
        /// The site name.
        /// </summary>
        public string Name
        {
            get { return GetAttribute("name", null); }
            set { this["name"] = value; }
        }

        /// <summary>
        /// The site id.
        /// </summary>
        public long Id
        {
            get { return long.Parse(GetAttribute("id", "0")); }
            set { this["id"] = value; }
        }

        /// <summary>
        /// The bindings the site answers on.
        /// </summary>
        public BindingCollection Bindings
        {
            get { return new BindingCollection(GetOrAddPath(Element, "bindings")); }
        }

        /// <summary>
        /// The applications of the site.
        /// </summary>
        public ApplicationCollection Applications
        {
            get { return new ApplicationCollection(Element); }
        }

        #endregion
    }

    /// <summary>
    /// The web sites of a server.
    /// </summary>
    public sealed class SiteCollection : ConfigurationElementCollectionBase<Site>
    {
        #region Constructor

        internal SiteCollection(XElement element)
            : base(element, "site", child => new Site(child))
        {
        }

        #endregion

        #region Properties

        /// <summary>
        /// The site of the given name (case-insensitive, as IIS compares them), or null.
        /// </summary>
        public Site this[string name]
        {
            get { return Find("name", name, System.StringComparison.OrdinalIgnoreCase); }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Adds a site with the next free id, one binding and a root application whose root
        /// virtual directory points to physicalPath.
        /// </summary>
        public Site Add(string name, string bindingProtocol, string bindingInformation, string physicalPath)
        {
            long id = 1;
            foreach (Site site in this)
            {
                id = System.Math.Max(id, site.Id + 1);
            }

            Site added = AddElement(new XAttribute("name", name), new XAttribute("id", id));
            added.Applications.Add("/", physicalPath);
            added.Bindings.Add(bindingInformation, bindingProtocol);
            return added;
        }

        #endregion
    }

    /// <summary>
    /// A protocol and the "address:port:host" the site answers on.
    /// </summary>
    public sealed class Binding : ConfigurationElement
    {
        #region Constructor

        internal Binding(XElement element)
            : base(element)
        {
        }

        #endregion

        #region Properties

        /// <summary>
        /// The protocol, e.g. http or https.
        /// </summary>
        public string Protocol
        {
            get { return GetAttribute("protocol", null); }
        }

        /// <summary>
        /// The binding as "address:port:host".
        /// </summary>
        public string BindingInformation
        {
            get { return GetAttribute("bindingInformation", null); }
        }

        #endregion
    }

    /// <summary>
    /// The bindings of a site.
    /// </summary>
    public sealed class BindingCollection : ConfigurationElementCollectionBase<Binding>
    {
        #region Constructor

        internal BindingCollection(XElement element)
            : base(element, "binding", child => new Binding(child))
        {
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Adds a binding.
        /// </summary>
        public Binding Add(string bindingInformation, string bindingProtocol)
        {
            return AddElement(new XAttribute("protocol", bindingProtocol), new XAttribute("bindingInformation", bindingInformation));
        }

        #endregion
    }
}

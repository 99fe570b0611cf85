// Stand-in for Microsoft.Web.Administration (IIS's administration library): the element base
// class over one XML element of the applicationHost.config file.
namespace Microsoft.Web.Administration
{
    using System;
    using System.Linq;
    using System.Xml.Linq;

    /// <summary>
    /// One element of the configuration, with its attributes reachable by name.
    /// </summary>
    public class ConfigurationElement
    {
        #region Constructor

        internal ConfigurationElement(XElement element)
        {
            Element = element;
        }

        #endregion

        #region Properties

        /// <summary>
        /// The XML element this configuration element is kept in.
        /// </summary>
        internal XElement Element { get; private set; }

        /// <summary>
        /// Gets or sets an attribute; a missing attribute reads as null, a boolean is written as
        /// "true" or "false".
        /// </summary>
        public object this[string attributeName]
        {
            get { return (string)Element.Attribute(attributeName); }
            set { Element.SetAttributeValue(attributeName, value is bool ? value.ToString().ToLowerInvariant() : value); }
        }

        #endregion

        #region Internal Methods

        /// <summary>
        /// Reads an attribute, with a default when it is missing.
        /// </summary>
        internal string GetAttribute(string attributeName, string defaultValue)
        {
            return (string)Element.Attribute(attributeName) ?? defaultValue;
        }

        /// <summary>
        /// Walks a "/" separated element path below parent, adding the elements that are missing.
        /// </summary>
        internal static XElement GetOrAddPath(XElement parent, string path)
        {
            foreach (string name in path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
            {
                XElement child = parent.Element(name);
                if (child == null)
                {
                    child = new XElement(name);
                    parent.Add(child);
                }

                parent = child;
            }

            return parent;
        }

        #endregion
    }
}

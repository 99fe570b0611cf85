// Stand-in for Microsoft.Web.Administration (IIS's administration library): the collection base
// class over the child elements of one XML element of the applicationHost.config file.
namespace Microsoft.Web.Administration
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;
    using System.Xml.Linq;

    /// <summary>
    /// The child elements of one name below a parent element, as configuration elements.
    /// </summary>
    public abstract class ConfigurationElementCollectionBase<T> : ConfigurationElement, IEnumerable<T> where T : ConfigurationElement
    {
        #region Variables

        private readonly string _childName;
        private readonly Func<XElement, T> _create;

        #endregion

        #region Constructor

        internal ConfigurationElementCollectionBase(XElement element, string childName, Func<XElement, T> create)
            : base(element)
        {
            _childName = childName;
            _create = create;
        }

        #endregion

        #region Properties

        /// <summary>
        /// The number of elements.
        /// </summary>
        public int Count
        {
            get { return Element.Elements(_childName).Count(); }
        }

        /// <summary>
        /// The element at index.
        /// </summary>
        public T this[int index]
        {
            get { return this.ElementAt(index); }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Enumerates the elements in file order.
        /// </summary>
        public IEnumerator<T> GetEnumerator()
        {
            return Element.Elements(_childName).Select(_create).ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        #endregion

        #region Internal Methods

        /// <summary>
        /// Finds the element whose attribute has the value, or null.
        /// </summary>
        internal T Find(string attributeName, string value, StringComparison comparison)
        {
            return this.FirstOrDefault(item => string.Equals(item.GetAttribute(attributeName, null), value, comparison));
        }

        /// <summary>
        /// Adds a new child element with the given attributes after the last one of its kind.
        /// </summary>
        internal T AddElement(params object[] attributes)
        {
            var child = new XElement(_childName, attributes);
            XElement last = Element.Elements(_childName).LastOrDefault();
            if (last == null)
            {
                Element.Add(child);
            }
            else
            {
                last.AddAfterSelf(child);
            }
            return _create(child);
        }

        #endregion
    }
}

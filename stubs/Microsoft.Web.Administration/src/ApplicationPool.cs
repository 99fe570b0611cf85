// Stand-in for Microsoft.Web.Administration (IIS's administration library): an application
// pool, kept as an <add> element under system.applicationHost/applicationPools of the
// applicationHost.config file. With no worker process here, a pool counts as started when
// its autoStart attribute is not "false".
namespace Microsoft.Web.Administration
{
    using System;
    using System.Xml.Linq;

    /// <summary>
    /// The run state of a pool.
    /// </summary>
    public enum ObjectState
    {
        Starting = 0,
        Started = 1,
        Stopping = 2,
        Stopped = 3,
        Unknown = 4
    }

    /// <summary>
    /// How a pool runs managed requests.
    /// </summary>
    public enum ManagedPipelineMode
    {
        Integrated = 0,
        Classic = 1
    }

    /// <summary>
    /// An application pool.
    /// </summary>
    public sealed class ApplicationPool : ConfigurationElement
    {
        #region Constructor

        internal ApplicationPool(XElement element)
            : base(element)
        {
        }

        #endregion

        #region Properties

        /// <summary>
        /// The pool name.
        /// </summary>
        public string Name
        {
            get { return GetAttribute("name", null); }
        }

        /// <summary>
        /// Started unless the pool is set not to start.
        /// </summary>
        public ObjectState State
        {
            get { return bool.Parse(GetAttribute("autoStart", "true")) ? ObjectState.Started : ObjectState.Stopped; }
        }

        /// <summary>
        /// The pipeline mode, Integrated when not set.
        /// </summary>
        public ManagedPipelineMode ManagedPipelineMode
        {
            get { return (ManagedPipelineMode)Enum.Parse(typeof(ManagedPipelineMode), GetAttribute("managedPipelineMode", "Integrated"), true); }
            set { this["managedPipelineMode"] = value.ToString(); }
        }

        /// <summary>
        /// Whether 32-bit applications run on a 64-bit host, false when not set.
        /// </summary>
        public bool Enable32BitAppOnWin64
        {
            get { return bool.Parse(GetAttribute("enable32BitAppOnWin64", "false")); }
            set { this["enable32BitAppOnWin64"] = value; }
        }

        #endregion
    }

    /// <summary>
    /// The application pools of a server.
    /// </summary>
    public sealed class ApplicationPoolCollection : ConfigurationElementCollectionBase<ApplicationPool>
    {
        #region Constructor

        internal ApplicationPoolCollection(XElement element)
            : base(element, "add", child => new ApplicationPool(child))
        {
        }

        #endregion

        #region Properties

        /// <summary>
        /// The pool of the given name (case-insensitive), or null.
        /// </summary>
        public ApplicationPool this[string name]
        {
            get { return Find("name", name, StringComparison.OrdinalIgnoreCase); }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Adds a pool with the default settings.
        /// </summary>
        public ApplicationPool Add(string name)
        {
            return AddElement(new XAttribute("name", name));
        }

        #endregion
    }
}

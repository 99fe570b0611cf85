namespace VALRITO.Libraries.Service
{
    using System.ServiceProcess;

    /// <summary>
    /// A Windows service with a name, whose work is set up in Init.
    /// </summary>
    public abstract class SimpleServiceBase : ServiceBase
    {
        protected SimpleServiceBase(string name)
        {
            ServiceName = name;
        }

        /// <summary>
        /// Sets up what the service runs; called when the service starts.
        /// </summary>
        public abstract void Init();
    }
}

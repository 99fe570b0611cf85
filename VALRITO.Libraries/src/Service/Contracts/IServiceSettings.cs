namespace VALRITO.Libraries.Service.Contracts
{
    /// <summary>
    /// Settings that a hosted service and its logging share.
    /// </summary>
    public interface IServiceSettings
    {
        string ServiceName { get; set; }
        /// <summary>
        /// When false, debug messages are not written to the log.
        /// </summary>
        bool EnableDebugOutput { get; set; }
    }
}

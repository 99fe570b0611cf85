/*
 * Holds a service's log name and whether its debug messages are written.
 */
namespace VALRITO.Libraries.Service.Models
{
    using Contracts;

    public class ServiceSettings : IServiceSettings
    {
        public string ServiceName { get; set; }
        public bool EnableDebugOutput { get; set; }
    }
}

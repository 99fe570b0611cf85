/*
 * Wraps host name resolution and Windows service control for the update service. The service
 * methods take a WindowsService model holding a service name and a server. Start and Stop first
 * check that the service exists through WindowsServiceAdministration. They then turn its boolean
 * result into an ExecutedActionMessage with a status flag and a readable message.
 * IsServerLocalhost decides whether a host name refers to this machine by comparing its DNS
 * addresses with the local adapters' IPv4 addresses.
 */
namespace IM.Service.UpdateService.Helpers
{
    using IM.Libraries.ServiceApi.Models;
    using IM.Libraries.Utils;
    using System.Linq;
    using System.Net;
    using System.Net.NetworkInformation;
    using System.Net.Sockets;
    using System.ServiceProcess;

    /// <summary>
    /// Service Helper
    /// </summary>
    public static class ServiceHelper
    {
        #region Private Static Methods

        private static IPHostEntry DNSLookup(string hostNameOrAddress)
        {
            // Dns.GetHostEntry throws when the name cannot be resolved, so callers see an
            // exception rather than an empty result.
            return Dns.GetHostEntry(hostNameOrAddress);
        }

        #endregion

        #region Public Static Methods

        public static bool ServerConnection(VALRITO.Models.Update.Types.WindowsService service)
        {
            IPHostEntry host = ServiceHelper.DNSLookup(service.Server);

            // True when DNS gives at least one address; a name that cannot be resolved throws in
            // the lookup instead of returning false.
            return host.AddressList.Count() > 0;
        }

        /// <summary>
        /// Determines if a .NET Windows Service is installed
        /// </summary>
        /// <param name="service">Service holding the service name and the machine name</param>
        /// <returns></returns>
        public static bool Exists(VALRITO.Models.Update.Types.WindowsService service)
        {
            IPHostEntry host = ServiceHelper.DNSLookup(service.Server);
            var services = ServiceController.GetServices(service.Server);

            // The result comes only from WindowsServiceAdministration.ServiceExists for the given
            // service name and server.
            return WindowsServiceAdministration.ServiceExists(service.ServiceName, service.Server);
        }

        public static bool IsServerLocalhost(string server)
        {
            IPHostEntry serverHost = Dns.GetHostEntry(server);
            IPAddress serverIp = serverHost.AddressList[0];

            bool isLocalHost = false;
            // Only IPv4 unicast addresses of local adapters are compared, so a server that matches
            // this machine only by an IPv6 address yields false.
            foreach (NetworkInterface nif in NetworkInterface.GetAllNetworkInterfaces())
            {
                foreach (UnicastIPAddressInformation ip in nif.GetIPProperties().UnicastAddresses)
                {
                    if (ip.Address.AddressFamily == AddressFamily.InterNetwork)
                    {
                        // Any of the server's resolved addresses may match; the first match ends
                        // the inner loop, and the check below ends the outer one.
                        if (serverHost.AddressList.Any(ipa => Equals(ipa, ip.Address)))
                        {
                            isLocalHost = true;
                            break;
                        }
                    }
                }
                if (isLocalHost)
                    break;
            }

            return isLocalHost;
        }

        #endregion

        #region Internal Static Methods

        internal static ExecutedActionMessage Start(VALRITO.Models.Update.Types.WindowsService service)
        {
            var result = new ExecutedActionMessage();

            // There are three outcomes: started, failed to start, or not installed. Only the first
            // sets StatusOk to true.
            if (WindowsServiceAdministration.ServiceExists(service.ServiceName, service.Server))
            {
                if (WindowsServiceAdministration.StartService(service.ServiceName, service.Server))
                {
                    result.StatusOk = true;
                    result.Message = string.Format("Service '{0}' on machine '{1}' has been started.", service.ServiceName, service.Server);
                }
                else
                {
                    result.StatusOk = false;
                    result.Message = string.Format("Service '{0}' on machine '{1}' could not be started.", service.ServiceName, service.Server);
                }
            }
            else
            {
                result.StatusOk = false;
                result.Message = string.Format("Service '{0}' on machine '{1}' does not exist.", service.ServiceName, service.Server);
            }

            return result;
        }

        internal static ExecutedActionMessage Stop(VALRITO.Models.Update.Types.WindowsService service)
        {
            var result = new ExecutedActionMessage();

            // The same three-way result as Start: stopped, failed to stop, or not installed.
            if (WindowsServiceAdministration.ServiceExists(service.ServiceName, service.Server))
            {
                if (WindowsServiceAdministration.StopService(service.ServiceName, service.Server))
                {
                    result.StatusOk = true;
                    result.Message = string.Format("Service '{0}' on machine '{1}' has been stopped.", service.ServiceName, service.Server);
                }
                else
                {
                    result.StatusOk = false;
                    result.Message = string.Format("Service '{0}' on machine '{1}' could not be stopped.", service.ServiceName, service.Server);
                }
            }
            else
            {
                result.StatusOk = false;
                result.Message = string.Format("Service '{0}' on machine '{1}' does not exist.", service.ServiceName, service.Server);
            }

            return result;
        }

        internal static ServiceControllerStatus Status(VALRITO.Models.Update.Types.WindowsService service)
        {
            // The status is returned as reported, with no existence check first.
            return WindowsServiceAdministration.GetServiceStatus(service.ServiceName, service.Server);
        }

        #endregion
    }
}

// Stand-in for sc.exe, the command line of the Windows service control manager: it keeps the services
// it is told of (name, binary path, start type, account) and their state in a file (env SC_DATA_FILE,
// default <temp>/sc.services) and answers `sc \\server query|start|stop|create ...` in sc's own format.
namespace ServiceControl
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.NetworkInformation;

    /// <summary>
    /// A service the stand-in has been told of, one tab separated line of the data file.
    /// </summary>
    internal sealed class Service
    {
        #region Properties

        public string Name { get; set; }
        public int State { get; set; }
        public string StartType { get; set; }
        public string Account { get; set; }
        public string BinaryPath { get; set; }

        #endregion
    }

    /// <summary>
    /// sc [\\server] query|start|stop|create name [option= value ...]; the exit code is the Win32 error (0 on success).
    /// </summary>
    internal static class Program
    {
        #region Constants

        private const int SERVICE_STOPPED = 1;
        private const int SERVICE_RUNNING = 4;

        private const int ERROR_FILE_NOT_FOUND = 2;
        private const int ERROR_SERVICE_ALREADY_RUNNING = 1056;
        private const int ERROR_SERVICE_DOES_NOT_EXIST = 1060;
        private const int ERROR_SERVICE_NOT_ACTIVE = 1062;
        private const int ERROR_SERVICE_EXISTS = 1073;
        private const int ERROR_INVALID_COMMAND_LINE = 1639;
        private const int RPC_S_SERVER_UNAVAILABLE = 1722;

        private static readonly Dictionary<int, string> Messages = new Dictionary<int, string>
        {
            { ERROR_FILE_NOT_FOUND, "The system cannot find the file specified." },
            { ERROR_SERVICE_ALREADY_RUNNING, "An instance of the service is already running." },
            { ERROR_SERVICE_DOES_NOT_EXIST, "The specified service does not exist as an installed service." },
            { ERROR_SERVICE_NOT_ACTIVE, "The service has not been started." },
            { ERROR_SERVICE_EXISTS, "The specified service already exists." },
            { RPC_S_SERVER_UNAVAILABLE, "The RPC server is unavailable." },
        };

        #endregion

        #region Main

        private static int Main(string[] args)
        {
            // sc takes "\\server" first; Mono's argument parsing hands it over as "\server".
            var server = args.Length > 0 && args[0].StartsWith(@"\") ? args[0].TrimStart('\\') : null;
            var arguments = server == null ? args : args.Skip(1).ToArray();

            // With fewer than two arguments this stub prints usage and fails with 1639. Real sc
            // runs `sc query` with no service name and lists the services.
            if (arguments.Length < 2)
            {
                Console.WriteLine("DESCRIPTION:");
                Console.WriteLine("        SC is a command line program used for communicating with the");
                Console.WriteLine("        Service Control Manager and services.");
                Console.WriteLine("USAGE:");
                Console.WriteLine("        sc <server> [command] [service name] <option1> <option2>...");
                return ERROR_INVALID_COMMAND_LINE;
            }

            // Any server that does not resolve to this machine fails with 1722 here, and so does
            // one that does not resolve at all. Real sc connects to that machine's service control
            // manager.
            if (server != null && !IsThisMachine(server))
            {
                return Fail("OpenSCManager", RPC_S_SERVER_UNAVAILABLE);
            }

            var command = arguments[0].ToLowerInvariant();
            var name = arguments[1];
            var services = Load();
            var service = services.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));

            switch (command)
            {
                case "create":
                    return Create(services, service, name, arguments.Skip(2).ToArray());
                case "query":
                    return service == null ? Fail("EnumQueryServicesStatus:OpenService", ERROR_SERVICE_DOES_NOT_EXIST) : Query(service);
                case "start":
                    return Start(services, service);
                case "stop":
                    return Stop(services, service);
                default:
                    Console.WriteLine("[SC] Unknown command '{0}'", arguments[0]);
                    return ERROR_INVALID_COMMAND_LINE;
            }
        }

        #endregion

        #region Commands

        private static int Create(List<Service> services, Service service, string name, string[] options)
        {
            if (service != null)
            {
                return Fail("CreateService", ERROR_SERVICE_EXISTS);
            }

            // Options come as "binPath=" "value" pairs; the password is not kept.
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i + 1 < options.Length; i += 2)
            {
                values[options[i].TrimEnd('=')] = options[i + 1];
            }

            string binaryPath, startType, account;
            if (!values.TryGetValue("binPath", out binaryPath))
            {
                Console.WriteLine("[SC] CreateService: binPath= must be given");
                return ERROR_INVALID_COMMAND_LINE;
            }

            services.Add(new Service
            {
                Name = name,
                State = SERVICE_STOPPED,
                StartType = values.TryGetValue("start", out startType) ? startType : "demand",
                Account = values.TryGetValue("obj", out account) ? account : "LocalSystem",
                BinaryPath = binaryPath
            });
            Save(services);

            Console.WriteLine("[SC] CreateService SUCCESS");
            return 0;
        }

        private static int Start(List<Service> services, Service service)
        {
            if (service == null)
            {
                return Fail("StartService: OpenService", ERROR_SERVICE_DOES_NOT_EXIST);
            }

            if (service.State != SERVICE_STOPPED)
            {
                return Fail("StartService", ERROR_SERVICE_ALREADY_RUNNING);
            }

            if (!File.Exists(service.BinaryPath.Trim('"')))
            {
                return Fail("StartService", ERROR_FILE_NOT_FOUND);
            }

            // The binary is only checked for and never run, and the state goes straight to
            // RUNNING. Real sc launches the service and usually reports START_PENDING along with a
            // process ID.
            service.State = SERVICE_RUNNING;
            Save(services);
            return Query(service);
        }

        private static int Stop(List<Service> services, Service service)
        {
            if (service == null)
            {
                return Fail("OpenService", ERROR_SERVICE_DOES_NOT_EXIST);
            }

            if (service.State == SERVICE_STOPPED)
            {
                return Fail("ControlService", ERROR_SERVICE_NOT_ACTIVE);
            }

            // Stop likewise goes straight to STOPPED, where real sc typically reports STOP_PENDING
            // first.
            service.State = SERVICE_STOPPED;
            Save(services);
            return Query(service);
        }

        private static int Query(Service service)
        {
            bool running = service.State == SERVICE_RUNNING;

            Console.WriteLine();
            Console.WriteLine("SERVICE_NAME: {0} ", service.Name);
            // The type line here is fixed for every service, while real sc reports each service's
            // own type.
            Console.WriteLine("        TYPE               : 10  WIN32_OWN_PROCESS  ");
            Console.WriteLine("        STATE              : {0}  {1} ", service.State, running ? "RUNNING" : "STOPPED");
            Console.WriteLine("                                ({0})", running ? "STOPPABLE, NOT_PAUSABLE, ACCEPTS_SHUTDOWN" : "NOT_STOPPABLE, NOT_PAUSABLE, IGNORES_SHUTDOWN");
            Console.WriteLine("        WIN32_EXIT_CODE    : 0  (0x0)");
            Console.WriteLine("        SERVICE_EXIT_CODE  : 0  (0x0)");
            Console.WriteLine("        CHECKPOINT         : 0x0");
            Console.WriteLine("        WAIT_HINT          : 0x0");
            return 0;
        }

        private static int Fail(string function, int error)
        {
            Console.WriteLine("[SC] {0} FAILED {1}:", function, error);
            Console.WriteLine();
            Console.WriteLine(Messages[error]);
            Console.WriteLine();
            return error;
        }

        #endregion

        #region Server and data file

        /// <summary>
        /// The stand-in is this machine's service control manager: another machine's is not to be reached.
        /// </summary>
        private static bool IsThisMachine(string server)
        {
            IPAddress[] addresses;
            try
            {
                addresses = Dns.GetHostAddresses(server);
            }
            catch (System.Net.Sockets.SocketException)
            {
                return false;
            }

            var local = NetworkInterface.GetAllNetworkInterfaces()
                .SelectMany(networkInterface => networkInterface.GetIPProperties().UnicastAddresses)
                .Select(unicast => unicast.Address)
                .ToList();

            return addresses.Any(address => IPAddress.IsLoopback(address) || local.Contains(address));
        }

        private static string DataFile
        {
            get { return Environment.GetEnvironmentVariable("SC_DATA_FILE") ?? Path.Combine(Path.GetTempPath(), "sc.services"); }
        }

        private static List<Service> Load()
        {
            if (!File.Exists(DataFile))
            {
                return new List<Service>();
            }

            return File.ReadAllLines(DataFile)
                .Where(line => line.Length > 0)
                .Select(line => line.Split('\t'))
                .Select(fields => new Service { Name = fields[0], State = int.Parse(fields[1]), StartType = fields[2], Account = fields[3], BinaryPath = fields[4] })
                .ToList();
        }

        private static void Save(List<Service> services)
        {
            File.WriteAllLines(DataFile, services.Select(s => string.Join("\t", s.Name, s.State, s.StartType, s.Account, s.BinaryPath)));
        }

        #endregion
    }
}

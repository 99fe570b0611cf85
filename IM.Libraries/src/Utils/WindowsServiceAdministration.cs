namespace IM.Libraries.Utils
{
    using System;
    using System.Diagnostics;
    using System.ServiceProcess;
    using System.Text.RegularExpressions;
    using System.Threading;

    /// <summary>
    /// Windows services of a machine, handled through its service control manager with sc.exe
    /// (`sc \\server query|start|stop|create ...`), whose output is parsed.
    /// </summary>
    public static class WindowsServiceAdministration
    {
        #region Enums

        /// <summary>
        /// Start type of a service, as the service control manager names it.
        /// </summary>
        public enum StartType
        {
            SERVICE_AUTO_START = 0x00000002
        }

        #endregion

        #region Constants

        private const string SC_EXECUTABLE = "sc.exe";
        private const int ERROR_SERVICE_DOES_NOT_EXIST = 1060;
        private static readonly TimeSpan StatusTimeout = TimeSpan.FromSeconds(30);

        #endregion

        #region Public Static Methods

        /// <summary>
        /// True when the service is installed on the server, false when sc answers that it does not exist.
        /// </summary>
        public static bool ServiceExists(string name, string server)
        {
            string output;
            int error = RunSc(server, out output, "query", Quote(name));
            if (error == ERROR_SERVICE_DOES_NOT_EXIST)
            {
                return false;
            }
            if (error != 0)
            {
                throw new InvalidOperationException(output.Trim());
            }
            return true;
        }

        /// <summary>
        /// Starts the service and waits until it runs; false when sc refuses to start it.
        /// </summary>
        public static bool StartService(string name, string server)
        {
            string output;
            if (RunSc(server, out output, "start", Quote(name)) != 0)
            {
                return false;
            }
            return WaitForStatus(name, server, ServiceControllerStatus.Running);
        }

        /// <summary>
        /// Stops the service and waits until it has stopped; false when sc refuses to stop it.
        /// </summary>
        public static bool StopService(string name, string server)
        {
            string output;
            if (RunSc(server, out output, "stop", Quote(name)) != 0)
            {
                return false;
            }
            return WaitForStatus(name, server, ServiceControllerStatus.Stopped);
        }

        /// <summary>
        /// The state sc query answers for the service.
        /// </summary>
        public static ServiceControllerStatus GetServiceStatus(string name, string server)
        {
            string output;
            Match state = Regex.Match(RunSc(server, out output, "query", Quote(name)) == 0 ? output : string.Empty, @"STATE\s*:\s*(\d+)");
            if (!state.Success)
            {
                throw new InvalidOperationException(output.Trim());
            }
            return (ServiceControllerStatus)int.Parse(state.Groups[1].Value);
        }

        /// <summary>
        /// Registers the service (sc create) to run exePath under account; log is sc's output.
        /// </summary>
        public static bool InstallService(string name, string exePath, StartType startType, string account, string password, string server, out string log)
        {
            // SERVICE_AUTO_START is given to sc as "start= auto".
            string start = startType.ToString().Replace("SERVICE_", string.Empty).Replace("_START", string.Empty).ToLowerInvariant();

            return RunSc(server, out log, "create", Quote(name), "binPath=", Quote(exePath), "start=", start, "obj=", Quote(account), "password=", Quote(password)) == 0;
        }

        #endregion

        #region Private Static Methods

        /// <summary>
        /// Runs sc.exe against the server and answers the Win32 error its output reports (0 when none).
        /// The error is read from the output, as "FAILED 1060:", since an exit code may not carry it whole.
        /// </summary>
        private static int RunSc(string server, out string output, params string[] arguments)
        {
            var startInfo = new ProcessStartInfo(SC_EXECUTABLE, string.Format(@"\\{0} {1}", server, string.Join(" ", arguments)))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                CreateNoWindow = true
            };

            using (var process = Process.Start(startInfo))
            {
                var error = process.StandardError.ReadToEndAsync();
                output = process.StandardOutput.ReadToEnd() + error.Result;
                process.WaitForExit();

                Match failed = Regex.Match(output, @"FAILED (\d+)");
                if (failed.Success)
                {
                    return int.Parse(failed.Groups[1].Value);
                }
                return process.ExitCode;
            }
        }

        private static bool WaitForStatus(string name, string server, ServiceControllerStatus status)
        {
            var stopwatch = Stopwatch.StartNew();
            while (GetServiceStatus(name, server) != status)
            {
                if (stopwatch.Elapsed > StatusTimeout)
                {
                    return false;
                }
                Thread.Sleep(250);
            }
            return true;
        }

        private static string Quote(string value)
        {
            return string.Format("\"{0}\"", value);
        }

        #endregion
    }
}

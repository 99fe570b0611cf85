// A stand-in for Microsoft SQL Server: a small TDS server for Mono's System.Data.SqlClient that keeps its
// databases in a data folder (one SQLite file per database) and runs the T-SQL this project sends.
namespace SqlServer
{
    using System;
    using System.IO;
    using System.Net;
    using System.Net.Sockets;
    using System.Threading;

    /// <summary>
    /// Starts the listener. Settings: --address/SQLSERVER_ADDRESS (default 127.0.0.1),
    /// --port/SQLSERVER_PORT (default 1433), --data/SQLSERVER_DATA (default ./data beside the program).
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            var address = Setting(args, "--address", "SQLSERVER_ADDRESS", "127.0.0.1");
            var port = int.Parse(Setting(args, "--port", "SQLSERVER_PORT", "1433"));
            var dataFolder = Path.GetFullPath(Setting(args, "--data", "SQLSERVER_DATA", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data")));

            var storage = new Storage(dataFolder);
            var listener = new TcpListener(IPAddress.Parse(address), port);
            listener.Start();
            Console.WriteLine("SQL Server stand-in listening on {0}:{1}, data folder {2}", address, port, dataFolder);

            while (true)
            {
                var client = listener.AcceptTcpClient();
                var thread = new Thread(() => new TdsSession(client, storage).Run());
                thread.IsBackground = true;
                thread.Start();
            }
        }

        private static string Setting(string[] args, string option, string environmentName, string defaultValue)
        {
            for (int i = 0; i + 1 < args.Length; i++)
            {
                if (string.Equals(args[i], option, StringComparison.OrdinalIgnoreCase))
                {
                    return args[i + 1];
                }
            }

            var value = Environment.GetEnvironmentVariable(environmentName);
            return string.IsNullOrWhiteSpace(value) ? defaultValue : value;
        }
    }
}
